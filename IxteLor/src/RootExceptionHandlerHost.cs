/*
 * Sends exceptions to one static handler that callers can replace. The default handler logs the
 * message under a logger for the caller's type and then rethrows, so ReportSafely does not swallow
 * errors unless RootHandler is replaced. Setting RootHandler to null makes ReportSafely do
 * nothing.
 */
using System;
using Common.Logging;

namespace IxteLor
{
    public interface IRootExceptionHandler
    {
        void HandleException(Exception exception, Type loggerType); 
    }

    public class BasicRootExceptionHandler : IRootExceptionHandler
    {
        public void HandleException(Exception exception, Type loggerType)
        {
            LogManager.GetLogger(loggerType).Error(exception.Message, exception);
            throw exception;
        }
    }

    public static class RootExceptionHandlerHost
    {
        private static IRootExceptionHandler rootHandler = new BasicRootExceptionHandler();
        public static IRootExceptionHandler RootHandler
        {
            get { return rootHandler; }
            set { rootHandler = value; }
        }

        public static void ReportSafely(Exception exception, Type loggerType)
        {
            if (rootHandler != null)
                rootHandler.HandleException(exception, loggerType);
        }
    }
}
