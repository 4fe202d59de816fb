// Stand-in for PostSharp's aspect classes (PostSharp.Aspects; PostSharp is not served here).
// Only the members IxteLor's aspects use. The weaving itself is done by AspectInjector through
// PostSharpBridge (Bridge.cs), injected through the aspect base classes with Inherited = true.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>How the woven method goes on after an advice returns.</summary>
    public enum FlowBehavior
    {
        Default,
        Return,
    }

    /// <summary>Stands in for PostSharp's AspectInfo (unused here beyond being passed).</summary>
    public class AspectInfo
    {
    }

    /// <summary>The arguments of an intercepted call; writes reach the call.</summary>
    public class Arguments
    {
        private readonly object[] values;

        public Arguments(object[] values)
        {
            this.values = values ?? new object[0];
        }

        public int Count
        {
            get { return values.Length; }
        }

        public object this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }

    /// <summary>Base of the method-level aspects: the build-time and load-time hooks.</summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor, AllowMultiple = true)]
    [AspectInjector.Broker.Injection(typeof(PostSharpBridge), Inherited = true)]
    public abstract class MethodLevelAspect : Attribute
    {
        /// <summary>The copy of this aspect that one target method keeps.</summary>
        internal MethodLevelAspect CopyForTarget()
        {
            return (MethodLevelAspect)MemberwiseClone();
        }

        public virtual bool CompileTimeValidate(MethodBase method)
        {
            return true;
        }

        public virtual void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo)
        {
        }

        public virtual void RuntimeInitialize(MethodBase method)
        {
        }
    }

    public class MethodExecutionArgs
    {
        public MethodExecutionArgs(object instance, MethodBase method, Arguments arguments)
        {
            Instance = instance;
            Method = method;
            Arguments = arguments;
        }

        public object Instance { get; set; }
        public MethodBase Method { get; set; }
        public Arguments Arguments { get; private set; }
        public object ReturnValue { get; set; }
        public FlowBehavior FlowBehavior { get; set; }
        public Exception Exception { get; set; }
    }

    public class MethodInterceptionArgs
    {
        private readonly Func<object> proceed;

        public MethodInterceptionArgs(object instance, MethodBase method, Arguments arguments, Func<object> proceed)
        {
            Instance = instance;
            Method = method;
            Arguments = arguments;
            this.proceed = proceed;
        }

        public object Instance { get; set; }
        public MethodBase Method { get; private set; }
        public Arguments Arguments { get; private set; }
        public object ReturnValue { get; set; }

        /// <summary>Runs the intercepted method (or the next aspect) and keeps its return value.</summary>
        public void Proceed()
        {
            ReturnValue = proceed();
        }
    }

    [Serializable]
    public abstract class OnMethodBoundaryAspect : MethodLevelAspect
    {
        public virtual void OnEntry(MethodExecutionArgs args)
        {
        }
    }

    [Serializable]
    public abstract class OnExceptionAspect : MethodLevelAspect
    {
        public virtual void OnException(MethodExecutionArgs args)
        {
        }
    }

    [Serializable]
    public abstract class MethodInterceptionAspect : MethodLevelAspect
    {
        public virtual void OnInvoke(MethodInterceptionArgs args)
        {
            args.Proceed();
        }
    }
}

namespace PostSharp.Aspects.Dependencies
{
    /// <summary>Stands in for PostSharp's aspect role marker; roles only order aspects in PostSharp.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAspectRoleAttribute : Attribute
    {
        public ProvideAspectRoleAttribute(string role)
        {
        }
    }
}

namespace PostSharp.Aspects.Serialization
{
    // An empty namespace is not emitted; this keeps `using PostSharp.Aspects.Serialization;` valid.
    internal static class NamespaceMarker
    {
    }
}

namespace PostSharp.Serialization
{
    internal static class NamespaceMarker
    {
    }
}

namespace PostSharp.Patterns.Diagnostics
{
    internal static class NamespaceMarker
    {
    }
}
