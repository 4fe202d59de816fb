using System;
using PostSharp.Aspects;

namespace IxteLor.WinForms
{
    /// <summary>
    /// A PostSharp aspect controls execution of an (event handler) method
    /// and reports unhandled exceptions to the global exception handler.
    /// 
    /// It also controls property setters and getters, however, in this case
    /// it also handles exceptions and properly returns values as if the exception
    /// had not occured.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GracefulExceptionWinFormsAttribute : ExceptionHandlingAspect
    {
        /// <summary>
        /// Creates a new graceful exception handler.
        /// </summary>
        public GracefulExceptionWinFormsAttribute() { }

        /// <summary>
        /// Creates a new graceful exception handler.
        /// </summary>
        /// <param name="errorMessage">The user-friendly error message to be displayed.</param>
        public GracefulExceptionWinFormsAttribute(string errorMessage)
        {
            ErrorMsg = errorMessage;
        }

        /// <summary>
        /// Invokes the method and handles exceptions.
        /// </summary>
        /// <param name="e">The specification of the method invocation interception.</param>
        public override void OnInvoke(MethodInterceptionArgs e)
        {
            try
            {
                // Any exception thrown here is swallowed after being reported. A getter that fails
                // therefore returns its type's default value.
                e.Proceed();
            }
            catch(Exception ex)
            {
                // Instance is null for static methods, which report under their declaring type.
                ReportException(ex, e.Instance != null ? e.Instance.GetType() : e.Method.DeclaringType);
            }
        }
    }
}
