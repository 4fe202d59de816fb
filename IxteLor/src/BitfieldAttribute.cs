/*
 * Turns property accessors into views onto bit ranges of a BitfieldStruct through a PostSharp
 * method-boundary aspect. At build time CompileTimeValidate rejects any annotated member whose
 * declaring type is not a BitfieldStruct. At run time OnEntry intercepts get_ and set_ methods,
 * reads or writes the bits at Offset and Length through GetULong and SetULong, and skips the
 * accessor's own body. A set also calls NotifyPropertyChanged with the property name.
 */
using System;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;

namespace IxteLor
{
    [MulticastAttributeUsage(MulticastTargets.Method, PersistMetaData = true)]
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    [Serializable]
    public class BitfieldAttribute : OnMethodBoundaryAspect
    {
        private readonly int offset;
        private readonly int length;

        // This method is called at build time.
        public override bool CompileTimeValidate(MethodBase method)
        {
            Type type = method.DeclaringType;

            // Throwing InvalidAnnotationException here fails the build instead of failing later at
            // run time.
            if (!typeof(BitfieldStruct).IsAssignableFrom(type))
            {
                throw new InvalidAnnotationException(
                    string.Format(
                        "Type {0} must implement BitfieldStruct when fields are annotated with the BitfieldAttribute.",
                        type));
            }

            return true;
        }

        public BitfieldAttribute(int offset, int length)
        {
            this.offset = offset;
            this.length = length;
        }

        /// <summary>
        /// A single bit at offset.
        /// </summary>
        public BitfieldAttribute(int offset) : this(offset, 1)
        {
        }

        public int Offset
        {
            get { return offset; }
        }

        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// Runs before the accessor body; the early returns below leave FlowBehavior unchanged, so
        /// the original method then runs as normal.
        /// </summary>
        public sealed override void OnEntry(MethodExecutionArgs args)
        {
            // do not permit direct access of bitsets; built for use inside BitfieldStruct-derived classes
            BitfieldStruct _this = args.Instance as BitfieldStruct;
            if (_this == null)
            {
                return;
            }

            MethodBase method = args.Method;
            MethodInfo methodInfo = method as MethodInfo;

            if (methodInfo == null)
            {
                return;
            }

            string methodName = methodInfo.Name;
            // Property accessors compile to methods named get_X and set_X, which is how getters
            // and setters are told apart from ordinary methods.
            bool isGettor = methodName.StartsWith("get_");
            bool isSettor = methodName.StartsWith("set_");

            if (!isGettor && !isSettor)
            {
                return; // not applicable... retain normal behavior
            }

            if (isGettor)
            {
                ulong value = _this.GetULong(offset, length);
                Type returnType = methodInfo.ReturnType;
                object converted;

                // Convert.ChangeType cannot produce an enum type, so enums are built from the raw
                // value with Enum.ToObject.
                if (returnType.IsEnum)
                {
                    converted = Enum.ToObject(returnType, value);
                }
                else
                {
                    converted = Convert.ChangeType(value, returnType);
                }

                args.ReturnValue = converted;
                // Return makes the converted bits the property's result and skips the getter body.
                args.FlowBehavior = FlowBehavior.Return;
            }
            else
            {
                // The value is widened to ulong before it is stored; a negative signed value makes
                // this conversion throw OverflowException.
                ulong value = (ulong) Convert.ChangeType(args.Arguments[0], typeof(ulong));
                _this.SetULong(offset, length, value);
                args.FlowBehavior = FlowBehavior.Return;

                // Strips the four characters of "set_", so "set_Mode" becomes "Mode".
                string propertyName = methodName.Substring(4);
                _this.NotifyPropertyChanged(propertyName);
            }
        }
    }
}
