using System;
using Common.Logging;

namespace IxteLor.WinForms
{
    /// <summary>
    /// Exception handler registry.
    /// </summary>
    public static class WinFormsExceptionHandlerHost
    {
        /// <summary>
        /// A single process-wide handler, stored without any locking.
        /// </summary>
        private static WinFormsExceptionHandler globalHandler;

        /// <summary>
        /// Returns or assigns the global exception handler.
        /// </summary>
        public static WinFormsExceptionHandler GlobalHandler
        {
            get { return globalHandler; }
            set { globalHandler = value; }
        }

        /// <summary>
        /// Handles the exception or does nothing if there is no global exception handler.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public static void ReportSafely(Exception exception, Type loggerType)
        {
            // With no handler assigned, the exception is dropped silently rather than rethrown.
            if (globalHandler == null)
            {
                return;
            }

            globalHandler(exception, loggerType);
        }


    }
}
