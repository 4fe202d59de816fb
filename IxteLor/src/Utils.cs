namespace IxteLor
{
    /// <summary>
    /// Constants shared by the bit-level code.
    /// </summary>
    public static class Utils
    {
        public const int BitsPerByte = 8;
    }
}
