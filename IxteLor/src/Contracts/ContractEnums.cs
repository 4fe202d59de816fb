using System;
using System.Diagnostics.CodeAnalysis;

namespace IxteLor.Contracts
{
    /// <summary>
    /// Kinds of conditions to check in <code>AssertionRequired</code>
    /// annotation
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// Condition to hold for an argument that is annotated with
        /// <see cref="JetBrains.Annotations.AssertionRequiredAttribute"/>
        /// for example <code>string str = Console.ReadLine();
        /// Assert.IsTrue(str.Length &gt; 0, "Zero length is not allowed");
        /// Console.WriteLine(str)</code>
        /// </summary>
        IS_TRUE = 0,

        /// <summary>
        /// Condition to hold for an argument that is annotated with
        /// <see cref="JetBrains.Annotations.AssertionRequiredAttribute"/>
        /// for example <code>
        /// string str = Console.ReadLine();
        /// Assert.IsFalse(str == "Hello", "Hello is not allowed");
        /// Console.WriteLine(str)</code>
        /// </summary>
        IS_FALSE = 1,

        /// <summary>
        /// An argument annotated with <see cref="JetBrains.Annotations.AssertionRequiredAttribute"/>
        /// must be null for example <code>SubscribeHandler(new PropertyChangedEventHandler(...))
        /// void SubscribeHandler(object sender, PropertyChangedEventHandler eventHandler) {
        /// Assert.IsNull(eventHandler, "Event handler already contains subscribers");
        /// PropertyChanged += eventHandler;
        /// }</code>
        /// </summary>
        IS_NULL = 2,

        /// <summary>
        /// Condition to hold for an argument <code>Assert.NotNull(entity.Parent, "Parent can't be null"); 
        /// Console.WriteLine(entity.Parent.ToString());</code>
        /// </summary>
        IS_NOT_NULL = 3
    }

    /// <summary>
    /// Specify the details of implicitly used symbol when it is marked
    /// with <see cref="JetBrains.Annotations.MeansImplicitUseAttribute"/> or <see cref="JetBrains.Annotations.UsedImplicitlyAttribute"/>
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Defined from the flags below it; the value is 7, covering access, assignment and
        /// instantiation.
        /// </summary>
        Default = Access | Assign | Instantiated,

        /// <summary>Mark symbol access as implicitly used</summary>
        Access = 1,

        /// <summary>
        /// Mark symbol assignment as implicitly used
        /// <example><code>[UsedImplicitlyAttribute(ImplicitUseKindFlags.Assign)]</code></example>
        /// </summary>
        Assign = 2,

        /// <summary>
        /// Mark symbol instantiation as implicitly used
        /// <example><code>[UsedImplicitlyAttribute(ImplicitUseKindFlags.Instantiated)]</code></example>
        /// </summary>
        /// <remarks>Apply when a type instance is created using <code>new</code> expression or is DI - created in ASP.Net MVC</remarks>
        Instantiated = 4
    }

    /// <summary>
    /// Specify what is considered to be used implicitly when marked with
    /// <see cref="JetBrains.Annotations.MeansImplicitUseAttribute"/> or <see cref="JetBrains.Annotations.UsedImplicitlyAttribute"/>
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default is the value 1, the same as Itself.
        /// </summary>
        Default = Itself,
        /// <summary>
        /// WithMembers sets both bits, giving the value 3.
        /// </summary>
        Itself = 1,

        /// <summary>Members of entity marked with attribute are considered used</summary>
        Members = 2,

        /// <summary>Entity marked with attribute and all its members considered used</summary>
        WithMembers = Itself | Members
    }
}
