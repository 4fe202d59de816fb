using System;
using PostSharp.Aspects;
using System.Reflection;

namespace IxteLor
{
	/// <summary>
	/// Apply to property setter to do validation or to getter to do conversion
	/// </summary>
	[Serializable]
	public abstract class OnPropertyBoundaryAspect : OnMethodBoundaryAspect
	{
		protected bool isGetter = false;
		protected bool isSetter = false;
		
		/// <summary>
		/// The type of the value being got or set
		/// </summary>
		protected Type propertyType;
		protected string methodName;
		
		/// <summary>
		/// Initializes member properties of this
		/// </summary>
		/// <param name="methodBase"></param>
		/// <param name="aspectInfo"></param>
		public override void CompileTimeInitialize(MethodBase methodBase, AspectInfo aspectInfo)
		{
			MethodInfo method = methodBase as MethodInfo;
			if(method == null) return;
			methodName = method.Name;
			isGetter = methodName.StartsWith("get_");
			isSetter = methodName.StartsWith("set_");
			
			if(isGetter) {
				propertyType = method.ReturnType;
			}
			else if(isSetter) {
				// A setter's value is its last parameter; for a simple property it is the only
				// one.
				propertyType = method.GetParameters()[0].ParameterType;
			}
		}
	}
}
