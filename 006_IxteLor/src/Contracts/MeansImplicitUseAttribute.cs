using System;

namespace IxteLor.Contracts
{
    /// <summary>
    /// Should be used on attributes and causes the symbols marked with such attributes
    /// to be considered used (see <see cref="ImplicitUseKindFlags"/> and <see cref="ImplicitUseTargetFlags"/>).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class MeansImplicitUseAttribute : Attribute
    {
        /// <summary>
        /// Marks the attribute's targets as used with the default kind and target flags.
        /// </summary>
        public MeansImplicitUseAttribute()
        {
            UseKindFlags = ImplicitUseKindFlags.Default;
            TargetFlags = ImplicitUseTargetFlags.Default;
        }

        /// <summary>How the marked symbols are used.</summary>
        public ImplicitUseKindFlags UseKindFlags { get; private set; }

        /// <summary>Which symbols count as used.</summary>
        public ImplicitUseTargetFlags TargetFlags { get; private set; }
    }
}
