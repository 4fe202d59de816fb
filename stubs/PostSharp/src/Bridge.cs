// Stands in for PostSharp's build-time weaver: AspectInjector (served package) weaves this
// bridge around every method, getter and setter that carries a PostSharp-style aspect, and the
// bridge runs those aspects the way PostSharp does: one aspect instance per target method,
// CompileTimeValidate/CompileTimeInitialize/RuntimeInitialize once before its first call, then
// OnEntry / OnException / OnInvoke on each call, honouring FlowBehavior and ReturnValue.
using System;
using System.Collections.Generic;
using System.Reflection;
using AspectInjector.Broker;

namespace PostSharp.Aspects
{
    [Aspect(Scope.Global)]
    public sealed class PostSharpBridge
    {
        private static readonly Dictionary<MethodBase, MethodLevelAspect[]> aspectsByTarget = new Dictionary<MethodBase, MethodLevelAspect[]>();

        [Advice(Kind.Around, Targets = Target.AnyAccess | Target.AnyScope | Target.Method | Target.Getter | Target.Setter)]
        public object Around([Argument(Source.Target)] Func<object[], object> target,
                             [Argument(Source.Arguments)] object[] arguments,
                             [Argument(Source.Instance)] object instance,
                             [Argument(Source.Metadata)] MethodBase method,
                             [Argument(Source.Triggers)] Attribute[] triggers)
        {
            MethodLevelAspect[] aspects = AspectsOf(method, triggers);
            object result = Invoke(aspects, 0, target, arguments, instance, method);

            // A value-type method whose aspect returned without a value returns the type's default.
            Type returnType = method is MethodInfo ? ((MethodInfo)method).ReturnType : typeof(void);
            if (result == null && returnType != typeof(void) && returnType.IsValueType)
                result = Activator.CreateInstance(returnType);
            return result;
        }

        private static MethodLevelAspect[] AspectsOf(MethodBase method, Attribute[] triggers)
        {
            lock (aspectsByTarget)
            {
                MethodLevelAspect[] aspects;
                if (aspectsByTarget.TryGetValue(method, out aspects))
                    return aspects;

                var list = new List<MethodLevelAspect>();
                foreach (Attribute trigger in triggers)
                {
                    var aspect = trigger as MethodLevelAspect;
                    if (aspect == null)
                        continue;
                    // PostSharp gives each target method its own copy of the aspect.
                    aspect = aspect.CopyForTarget();
                    // An exception thrown here, such as InvalidAnnotationException, reaches the
                    // caller of the target method on its first call, and nothing is cached, so
                    // each later call validates again; in PostSharp an exception from
                    // CompileTimeValidate fails the build instead.
                    if (!aspect.CompileTimeValidate(method))
                        continue;
                    aspect.CompileTimeInitialize(method, new AspectInfo());
                    aspect.RuntimeInitialize(method);
                    list.Add(aspect);
                }
                aspects = list.ToArray();
                aspectsByTarget[method] = aspects;
                return aspects;
            }
        }

        private static object Invoke(MethodLevelAspect[] aspects, int index, Func<object[], object> target,
                                     object[] arguments, object instance, MethodBase method)
        {
            if (index == aspects.Length)
                return target(arguments);

            MethodLevelAspect aspect = aspects[index];
            var interception = aspect as MethodInterceptionAspect;
            if (interception != null)
            {
                var interceptionArgs = new MethodInterceptionArgs(instance, method, new Arguments(arguments),
                    () => Invoke(aspects, index + 1, target, arguments, instance, method));
                interception.OnInvoke(interceptionArgs);
                return interceptionArgs.ReturnValue;
            }

            var args = new MethodExecutionArgs(instance, method, new Arguments(arguments));
            var boundary = aspect as OnMethodBoundaryAspect;
            if (boundary != null)
            {
                boundary.OnEntry(args);
                if (args.FlowBehavior == FlowBehavior.Return)
                    return args.ReturnValue;
            }

            try
            {
                return Invoke(aspects, index + 1, target, arguments, instance, method);
            }
            catch (Exception ex)
            {
                var handler = aspect as OnExceptionAspect;
                if (handler == null)
                    throw;
                args.Exception = ex;
                args.FlowBehavior = FlowBehavior.Default;
                handler.OnException(args);
                if (args.FlowBehavior == FlowBehavior.Return)
                    return args.ReturnValue;
                throw;
            }
        }
    }
}
