using System;
using System.Threading;
using Common.Logging;
using PostSharp.Aspects;

namespace IxteLor.WinForms
{
    /// <summary>
    /// An exception handling aspect that ensures execution on the user interface thread.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UIThreadWinFormsAttribute : ExceptionHandlingAspect
    {
        /// <summary>
        /// Invokes the method on the user interface thread.
        /// </summary>
        public override void OnInvoke(MethodInterceptionArgs eventArgs)
        {
            var uiThread = SynchronizationContextHelper.UIThread;
            if (uiThread == null)
            {
                LogManager.GetLogger(eventArgs.Method.DeclaringType).Error("Unable to user interface Thread for " + eventArgs.Method.Name);
                // The exception is logged first because it is thrown before SafeInvoke, so the
                // aspect does not report it.
                throw new InvalidOperationException("Unable to find user interface Thread");
            }

            //If not involved by the User interface Thread, post to the User interface Thread.
            if (uiThread != Thread.CurrentThread)
            {
                var uiSyncContext = SynchronizationContextHelper.UISyncContext;
                if (uiSyncContext == null)
                {
                    LogManager.GetLogger(eventArgs.Method.DeclaringType).Error("Unable to find user interface SynchronizationContext for " + eventArgs.Method.Name);
                    throw new InvalidOperationException("Unable to find user interface SynchronizationContext");
                }

                // Post is asynchronous. The caller returns immediately, a return value is never
                // delivered back, and exceptions reach only the global handler.
                uiSyncContext.Post(state =>
                                   SafeInvoke(eventArgs), 
                                   null);                   
            }
            else //Otherwise, invoke.
            {
                // On the UI thread the call runs synchronously, and its exceptions are also
                // reported rather than rethrown.
                SafeInvoke(eventArgs);
            }
        }
        
        /// <summary>
        /// Handles the exception.
        /// </summary>
        private void SafeInvoke(MethodInterceptionArgs e)
        {
            try
            {
                e.Proceed();
            }

            catch (Exception ex)
            {
                // Instance is null for static methods, which report under their declaring type.
                ReportException(ex, e.Instance != null ? e.Instance.GetType() : e.Method.DeclaringType);
            }
        }
    }
}
