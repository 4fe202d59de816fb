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
    }
}
