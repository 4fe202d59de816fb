// Stand-in for PostSharp.Extensibility (PostSharp is not served here): only the members IxteLor uses.
using System;

namespace PostSharp.Extensibility
{
    [Flags]
    public enum MulticastTargets
    {
        Default = 0,
        Method = 64,
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class MulticastAttributeUsageAttribute : Attribute
    {
        public MulticastAttributeUsageAttribute(MulticastTargets validOn)
        {
            ValidOn = validOn;
        }

        public MulticastTargets ValidOn { get; private set; }
        public bool PersistMetaData { get; set; }
    }

    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class HasInheritedAttributeAttribute : Attribute
    {
    }

    /// <summary>Thrown when an aspect is put where it does not apply.</summary>
    public class InvalidAnnotationException : Exception
    {
        public InvalidAnnotationException(string message) : base(message)
        {
        }
    }
}

namespace PostSharp
{
}
