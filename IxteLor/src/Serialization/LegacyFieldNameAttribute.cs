using System;

namespace IxteLor.Serialization
{
	/// <summary>
	/// This attribute is provided to help with backwards compatibility in serialization.
	/// It identifies the name of the field in case this field was previously identified by a different name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class LegacyFieldNameAttribute : Attribute
	{
		private readonly string legacyFieldName;

		/// <summary>
		/// Constructor for the <see cref="LegacyFieldNameAttribute"/>.
		/// </summary>
		/// <param name="legacyFieldName">The legacy, previously used identifier.</param>
		public LegacyFieldNameAttribute(string legacyFieldName)
		{
			// AllowMultiple lets one field carry several earlier names.
			this.legacyFieldName = legacyFieldName;
		}

		/// <summary>
		/// Gets the legacy, previously used identifier.
		/// </summary>
		public string LegacyFieldName
		{
			get { return legacyFieldName; }
		}
	}
}
