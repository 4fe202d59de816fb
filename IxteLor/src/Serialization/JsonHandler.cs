/*
 * Declares a format-neutral model of JSON-shaped data: strings, numbers, booleans, null, arrays
 * and objects. IDynamicValue lets a reader test a value's kind and then read it through the
 * matching Get method. IDynamicSerializer takes a stream of calls in which each Begin call pairs
 * with its End, and BeginMember names an object entry before its value is written.
 */
using System.Collections.Generic;

namespace IxteLor.Serialization
{
    public interface IDynamicValue
    {
        bool IsString();
        bool IsNull();
        bool IsNumber();
        bool IsBoolean();
        
        /// <summary>
        /// IsTrue and IsFalse test a boolean's value, while IsBoolean tests only its kind.
        /// </summary>
        bool IsTrue();
        bool IsFalse();
        
        bool IsArray();
        bool IsObject();

        string GetStringValue();
        double GetDoubleValue();
        ulong GetUInt64Value();
        long GetInt64Value();
        string GetNumberString();
        IList<IDynamicValue> GetArrayValue();
        IDictionary<string, IDynamicValue> GetObjectValue();
    }

    public interface IDynamicSerializer
    {
        void BeginObject();
        void BeginArray();
        void BeginMember(string name);
        void WriteNumber(double x);
        void WriteNumber(long x);
        void WriteNumber(ulong x);
        void WriteNumber(decimal x);
        void WriteNumber(string number); // Allow serializer to manage NaN, Infinity, and Precision details
        void WriteBoolean(bool x);
        void WriteString(string x);
        void WriteNull();
        void EndArray();
        void EndObject();
    }
}
