using System;
using PostSharp.Aspects;

namespace IxteLor
{
    /// <summary>
    /// Abstract base class for an aspect that handles or consumes exceptions.
    /// </summary>
    [Serializable]
    public abstract class ExceptionHandlingAspect : MethodInterceptionAspect
    {
        /// <summary>
        /// Gets or sets a user-friendly error message identifying the aspect's source
        /// (useful to identify the UI control that was interacting with the user).
        /// </summary>
        public string ErrorMsg { get; set; }

        /// <summary>
        /// Gets or sets whether the exception should be treated as minor.
        /// </summary>
        public bool IsMinor { get; set; }

        /// <summary>
        /// Invokes the global exception handler.
        /// </summary>
        /// <param name="ex">The exception.</param>
        protected void ReportException(Exception ex, Type declaringType)
        {
            // Add User Message to exception if exists
            if(!string.IsNullOrEmpty(this.ErrorMsg))
            {
                // Wrapping keeps the original exception as InnerException and carries IsMinor, so
                // the handler can show ErrorMsg to the user.
                ex = new UserMessageException(this.ErrorMsg, ex) { IsMinor = this.IsMinor };
            }

            // The exception is only reported, never rethrown, so callers of an aspected method
            // never see it.
            RootExceptionHandlerHost.ReportSafely(ex, declaringType);
        }
    }
}
