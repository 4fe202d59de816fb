/*
 * Exception that carries only a message text and no other data.
 */
using System;

namespace IxteLor.FPGA
{
    public class FpgaRegisterInitializationException : Exception
    {
        public FpgaRegisterInitializationException(string message) : base (message) { }
    }
}
