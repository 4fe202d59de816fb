namespace IxteLor.RFID.Capture
{
    /// <summary>
    /// Where the reader was placed when a capture was taken.
    /// </summary>
    public enum ReaderPosition
    {
        Unknown = 0
    }
}
