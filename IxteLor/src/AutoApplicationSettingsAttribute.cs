/*
 * Turns the property accessors of ApplicationSettingsBase subclasses into reads and writes of the
 * settings store, keyed by property name. At build time, CompileTimeValidate rejects any other
 * declaring class. CompileTimeInitialize then stores, for each woven method, its accessor kind,
 * whether it is static, and the property name. At run time OnEntry uses those fields and sets
 * FlowBehavior.Return, so the accessor's own body is skipped.
 */
using System;
using System.Configuration;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;

namespace IxteLor
{
    [Serializable, AttributeUsage(AttributeTargets.Class)]
    [HasInheritedAttribute]
    public class AutoApplicationSettingsAttribute : OnMethodBoundaryAspect
    {
        private bool isGetter;
        private bool isSetter;
        private string propName;
        private bool isStatic;

        public override bool CompileTimeValidate(MethodBase method)
        {
            var type = method.DeclaringType;
            if (!typeof(ApplicationSettingsBase).IsAssignableFrom(type))
                throw new InvalidAnnotationException(String.Format("Class of type {0} cannot be annotated with AutoApplicationSettingsAttribute.", type));

            return true;
        }

        public override void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo)
        {
            // Constructors are not MethodInfo, so their flags stay false and OnEntry lets them run
            // unchanged.
            if (method as MethodInfo == null) return;

            var name = method.Name;

            isGetter = name.StartsWith("get_");
            isSetter = name.StartsWith("set_");
            isStatic = method.IsStatic;

            // Strips the four-character prefix, so get_Volume yields Volume as the indexer key.
            if (isGetter || isSetter)
                propName = name.Substring(4);
        }

        [HasInheritedAttribute]
        public override void OnEntry(MethodExecutionArgs args)
        {
            if (isStatic) return;

            if (!isGetter && !isSetter) return;

            var settings = args.Instance as ApplicationSettingsBase;

            if (isGetter)
            {
                var value = settings[propName];
                args.ReturnValue = value;
                args.FlowBehavior = FlowBehavior.Return;
            }
            else
            {
                var value = args.Arguments[0];
                settings[propName] = value;
                // Save runs on every setter call, so each assignment is stored at once.
                settings.Save();
                args.FlowBehavior = FlowBehavior.Return;
            }
        }
    }
}
