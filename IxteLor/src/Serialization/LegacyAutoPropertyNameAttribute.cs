using System;

namespace IxteLor.Serialization
{
    /// <summary>
    /// This attribute is provided to help with backwards compatibility in serialization.
    /// It identifies the name of the auto-implemented property that this field represents in case this field was
    /// previously identified by a different name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class LegacyAutoPropertyNameAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets a field list several earlier names, one attribute per name.
        /// </summary>
        private readonly string legacyAutoPropertyName;

        /// <summary>
        /// Constructor for the <see cref="LegacyAutoPropertyNameAttribute"/>.
        /// </summary>
        /// <param name="legacyAutoPropertyName">The legacy, legacyAutoPropertyName identifier.</param>
        public LegacyAutoPropertyNameAttribute(string legacyAutoPropertyName)
        {
            // The name is stored as given; null and empty strings are not rejected.
            this.legacyAutoPropertyName = legacyAutoPropertyName;
        }

        /// <summary>
        /// Gets the legacy, legacyAutoPropertyName identifier.
        /// </summary>
        public string LegacyAutoPropertyName
        {
            get { return legacyAutoPropertyName; }
        }
    }
}
