using System;

namespace IxteLor.Serialization
{
    /// <summary>
    /// Class modifier attribute that marks the class where it should be serialized and deserialized as a <see cref="DataSource"/>.
    /// i.e. items are serialized into a .csv file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class SerializeAsDataSourceAttribute : Attribute
    {
    }
}
