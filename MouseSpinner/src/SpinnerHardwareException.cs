/*
 * Exception type carrying a message and, optionally, the exception that caused it.
 */
using System;

namespace MouseSpinner
{
    public class SpinnerHardwareException : Exception
    {
        /// <summary>
        /// Omitting innerException passes null as the cause to the base constructor.
        /// </summary>
        public SpinnerHardwareException(string message, Exception innerException = null) :
            base(message, innerException)
        {
        }
    }
}
