using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.CodeDom.Compiler;
using System.ComponentModel;

namespace IxteLor
{
	/// <summary>
	/// Formats objects and their browsable properties as strings.
	/// </summary>
	public class PropertyEnumerator
	{
		public static bool IsBrowsable(PropertyInfo property)
		{
			// everything is browsable by default
			bool browsable = true;
			// With inherit set to true, a [Browsable(false)] on an overridden base property also
			// hides the property.
			BrowsableAttribute[] ba = (BrowsableAttribute[])property.GetCustomAttributes(typeof(BrowsableAttribute), true);
			foreach(BrowsableAttribute att in ba) {
				if(att.Browsable == false) {
					browsable = false;
					break;
				}
			}
			return browsable;
		}
		
		/// <summary>
		/// Enumerates an object as a string, recursively (if any props are complex)
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="path">The objects being enumerated above this one; a property referring back to one prints only its name</param>
		/// <returns></returns>
		public static string Enumerate(object obj, Stack<object> path = null)
		{
			string s = "";
			Type type = obj.GetType();
			path = path ?? new Stack<object>();
			path.Push(obj);
			s += type.Name + "( ";
			bool first = true;
			
			foreach(PropertyInfo property in type.GetProperties()) {
				if((!IsBrowsable(property)))
					continue;
				if(!first) {
					s += ", ";
				}
				string pname = property.Name;
				s += pname;
				ParameterInfo[] para = property.GetIndexParameters();
				if(para.Length > 0) {
					s += "[]";
				}
				else {
					// A null property value prints as an empty string.
					object value = property.GetValue(obj, null) ?? "";
					Type ptype = value.GetType();
					// Value types that are not primitive, enum or DateTime, such as decimal or
					// other structs, print only the name and no value.
					if(ptype.IsPrimitive || value is string || ptype.IsEnum || value is DateTime) {
						s += "=" + value;
					}
					else if(ptype.IsClass && !path.Any(o => ReferenceEquals(o, value))) {
						s += "=";
						s += Enumerate(value, path);
					}
				}
				first = false;
			}
			path.Pop();
			s += " ) ";
			return s;
		}
	}
}
