using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using PostSharp.Aspects;
using PostSharp.Aspects.Serialization;
using PostSharp.Serialization;

namespace IxteLor {
	/// <summary>
	/// On the first get, this initializes the property with a new instance of its (default) type.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Property)]
	public class UserSettingAttribute : OnMethodBoundaryAspect {
		/// <summary>
		/// The aspect instance is shared by all objects of the class, so the properties already
		/// initialized or set are kept per object.
		/// </summary>
		private static readonly ConditionalWeakTable<object, HashSet<string>> initialized = new ConditionalWeakTable<object, HashSet<string>>();
		
		public Type DefaultType { get; set; }
		public string Key { get; set; }
		
		
		public override void OnEntry(MethodExecutionArgs args) {
			object obj = args.Instance;
			MethodBase method = args.Method;
			
			MethodInfo info = method as MethodInfo;
			if(info == null) return;
			
			string name = info.Name;
			bool isGetter = name.StartsWith("get_");
			bool isSetter = name.StartsWith("set_");

			if(!isGetter && !isSetter) return;
			
			if(isGetter) {
				if(initialized.GetOrCreateValue(obj).Contains(name.Substring("get_".Length))) return;
				
				var type = this.DefaultType;
				if(type == null)
					type = info.ReturnType;
				
				// Activator.CreateInstance needs a public parameterless constructor on the chosen
				// type; otherwise the getter throws here.
				var value = Activator.CreateInstance(type);
				var propertyName = name.Substring("get_".Length);
				// FlattenHierarchy together with NonPublic lets the lookup find a private or
				// inherited setter for the property.
				var property = obj.GetType().GetProperty(propertyName,
				                                         BindingFlags.Instance |
				                                         BindingFlags.Public |
				                                         BindingFlags.NonPublic |
				                                         BindingFlags.FlattenHierarchy
				);
				if(property == null)
					throw new InvalidOperationException(
						string.Format("Cannot find property {0} on type {1} for UserSettingAttribute", propertyName, obj.GetType()));
				
				// Calling SetValue passes through the property's own setter, so any aspects on the
				// setter also run.
				property.SetValue(obj, value, null);
				
				initialized.GetOrCreateValue(obj).Add(propertyName);
			}
			else {
				// A value set before the first get is kept.
				initialized.GetOrCreateValue(obj).Add(name.Substring("set_".Length));
				INotifyPropertyChanged notify = obj as INotifyPropertyChanged;
				if(notify != null) {
					// The setter branch computes the property name and then does nothing with it.
					string propertyName = name.Substring("set_".Length);
				}
			}
		}
	}
}
