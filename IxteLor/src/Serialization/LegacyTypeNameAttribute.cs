using System;

namespace IxteLor.Serialization
{
    /// <summary>
    /// This attribute is provided to help with backwards compatibility in serialization.
    /// It identifies the original name of the type in case the type was renamed.
    /// It can define the original name of a class, struct, enum or the fields of classes and structs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Field,
        AllowMultiple = true,
        Inherited = false)]
    public class LegacyTypeNameAttribute : Attribute
    {
        /// <summary>
        /// Inherited = false means a renamed base type's legacy name is not reported for its
        /// derived types.
        /// </summary>
        private readonly string legacyTypeName;

        /// <summary>
        /// Constructor for the <see cref="LegacyTypeNameAttribute"/>.
        /// </summary>
        /// <param name="legacyTypeName">The legacy type name identifier.</param>
        public LegacyTypeNameAttribute(string legacyTypeName)
        {
            // AllowMultiple lets a type record a whole chain of earlier names.
            this.legacyTypeName = legacyTypeName;
        }

        /// <summary>
        /// Gets the legacy type name identifier.
        /// </summary>
        public string LegacyTypeName
        {
            get { return legacyTypeName; }
        }
    }
}
