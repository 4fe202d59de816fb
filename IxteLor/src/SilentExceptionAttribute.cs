/*
 * Catches exceptions from the annotated method, logs them with a fixed message under the declaring
 * type's logger, and returns instead of rethrowing.
 */
using System;
using Common.Logging;
using PostSharp.Aspects;

namespace IxteLor
{
    [Serializable, AttributeUsage(AttributeTargets.Method)]
    public sealed class SilentExceptionAttribute : OnExceptionAspect
    {
        public SilentExceptionAttribute()
        {
            ErrorMsg = "An unknown error has occured";
        }

        public SilentExceptionAttribute(string errorMessage)
        {
            ErrorMsg = errorMessage;
        }

        private string ErrorMsg { get; set; }

        public sealed override void OnException(MethodExecutionArgs args)
        {
            var logger = LogManager.GetLogger(args.Method.DeclaringType);

            logger.Error(ErrorMsg, args.Exception);

            // ReturnValue is never set, so a non-void method returns its type's default.
            args.FlowBehavior = FlowBehavior.Return;
        }
    }
}
