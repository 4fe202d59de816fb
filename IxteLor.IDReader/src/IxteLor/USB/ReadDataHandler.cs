namespace IxteLor.USB
{
    /// <summary>
    /// Receives one buffer read from a USB input pipe. The buffer is valid only during the call.
    /// </summary>
    public unsafe delegate void ReadDataHandler(byte* data, uint length);
}
