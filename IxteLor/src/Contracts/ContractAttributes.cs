using System;
using System.Collections.Generic;

namespace IxteLor.Contracts
{
    /// <summary>
    /// Indicates that marked element should be localized or not.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// Constructor for LocalizationRequired.
        /// </summary>
        /// <param name="required">True if the element should be localized.</param>
        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        /// <summary>
        /// If true indicates that the marked element should be localized.
        /// </summary>
        public bool Required { get; set; }

        /// <summary>
        /// Checks whether the attribute are equal.
        /// </summary>
        /// <param name="obj">The second attribute.</param>
        public override bool Equals(object obj)
        {
            var attribute = obj as LocalizationRequiredAttribute;
            // Equality compares only Required. Two attributes with the same flag are equal
            // regardless of reference.
            return attribute != null && attribute.Required == Required;
        }

        /// <summary>
        /// Returns hash code for the attribute.
        /// </summary>
        public override int GetHashCode()
        {
            // Together with the value-based Equals above, this means equal attributes can have
            // different hash codes.
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Indicates that the marked method builds string by format pattern and (optional) arguments. Parameter, which contains format string, should be given in constructor. The format string should be in <see cref="string.Format(IFormatProvider,string,object[])"/>-like form.
    /// </summary>
    /// <remarks>
    /// This attribute is an implementation detail of the ReSharper framework. As such this code analysis attribute is subject to change in an upcoming release.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        private readonly string myFormatParameterName;

        /// <summary>
        /// Constructor for StringFormatMethodAttribute.
        /// </summary>
        /// <param name="formatParameterName">Specify which parameter of an annotated method should be treated as format-string.</param>
        public StringFormatMethodAttribute(string formatParameterName)
        {
            // The format parameter is identified by name only; it is never checked against the
            // annotated method's parameters.
            myFormatParameterName = formatParameterName;
        }

        /// <summary>
        /// Gets the format-string parameter name.
        /// </summary>
        public string FormatParameterName
        {
            get { return myFormatParameterName; }
        }
    }

    /// <summary>
    /// For a parameter that is expected to be one of the limited set of values. Specify fields of which type should be used as values for this parameter. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked method is assertion method, i.e. it halts the control flow if one of the conditions is satisfied. To set the condition, mark one of the parameters with <see cref="AssertionConditionAttribute"/> attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class AssertionMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates the condition parameter of an assertion method. The method itself should be marked by [AssertionMethod] attribute. The mandatory argument of the attribute is the assertion type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class AssertionConditionAttribute : Attribute
    {
        private readonly AssertionConditionType myConditionType;

        /// <summary>
        /// Constructor for assertion condition attribute.
        /// </summary>
        /// <param name="conditionType">Specifies assertion type.</param>
        public AssertionConditionAttribute(AssertionConditionType conditionType)
        {
            // The condition type is stored and read back unchanged; this attribute does not
            // interpret it.
            myConditionType = conditionType;
        }

        /// <summary>
        /// Gets the assertion type.
        /// </summary>
        public AssertionConditionType ConditionType
        {
            get { return myConditionType; }
        }
    }

    /// <summary>
    /// Indicates that the marked method unconditionally terminates control flow execution. Might be used to annotate HALT procedure. For example if such a method throws an exception, ReSharper will threat corresponding code fragment after method call as unreachable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class TerminatesProgramAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the value of marked element could be <c>null</c> sometimes, so checking for null is required.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the value of marked element could never be <c>null</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the function <c>equals</c> should not be applied to the marked element.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
    }

    /// <summary>
    /// When applied to a target attribute, specifies a requirement for any type which is marked with
    /// the target attribute to implement or inherit specific type or types.
    /// </summary>
    /// <example>
    /// <code>
    /// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
    /// [AttributeUsage(AttributeTargets.Class)]
    /// public class ComponentAttribute : Attribute {}
    /// 
    /// [Component] // ComponentAttribute requires implementing IComponent interface
    /// public class MyComponent : IComponent {}
    /// </code>
    /// </example>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    [BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        private readonly Type[] myBaseTypes;

        /// <summary>
        /// Constructor for BaseTypeRequiredAttribute.
        /// </summary>
        /// <param name="baseType">The required base type.</param>
        public BaseTypeRequiredAttribute(Type baseType)
        {
            // Each instance holds exactly one type. Several required types are expressed by
            // applying the attribute more than once, which AllowMultiple permits.
            myBaseTypes = new[] { baseType };
        }

        /// <summary>
        /// Gets a set of required base types.
        /// </summary>
        public IEnumerable<Type> BaseTypes
        {
            // The array itself is returned, so a caller could cast it back and modify it.
            get { return myBaseTypes; }
        }
    }

    /// <summary>
    /// Indicates that the marked element is part of the public API and should not be reported as unused.
    /// </summary>
    [MeansImplicitUse]
    public sealed class PublicAPIAttribute : Attribute
    {
        /// <summary>
        /// Constructor for PublicAPIAttribute.
        /// </summary>
        public PublicAPIAttribute()
        {
        }

        /// <summary>
        /// Constructor for PublicAPIAttribute with a comment.
        /// </summary>
        /// <param name="comment">A comment.</param>
        public PublicAPIAttribute(string comment)
        {
        }
    }

    /// <summary>
    /// Tells code analysis engine if the parameter is completely handled when the invoked method is on stack.
    /// If the parameter is a delegate, indicates that delegate is executed while the method is executed.
    /// If the parameter is an enumerable, indicates that it is enumerated while the method is executed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
    public sealed class InstantHandleAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that a method does not make any observable state changes.
    /// The same as <c>System.Diagnostics.Contracts.PureAttribute</c>.
    /// </summary>
    /// <example><code>
    /// [Pure] private int Multiply(int x, int y) { return x * y; }
    /// public void Foo() {
    ///   const int a = 2, b = 2;
    ///   Multiply(a, b); // Waring: Return value of pure method is not used
    /// }
    /// </code></example>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class PureAttribute : Attribute
    {
    }
}
