using System;
using Microsoft.Win32;
using PostSharp.Aspects;
using System.Reflection;
using System.Globalization;
using PostSharp.Extensibility;
using Common.Logging;

namespace IxteLor
{
    /// <summary>
    /// Define a property getter as a wrapper for a settings value stored in the registry.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RegistrySettingAttribute : OnMethodBoundaryAspect
    {
        private static ILog log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A fixed culture keeps numbers stored as strings parseable regardless of the user's
        /// locale settings.
        /// </summary>
        private static CultureInfo regCulture = new CultureInfo("en-US");
        private readonly RegistryValueKind valueKind;
        /// <summary>
        /// Not readonly, because CompileTimeInitialize fills it in when no name was given.
        /// </summary>
        private string valueName;
        private readonly object defaultValue;

        /// <summary>
        /// Pass default value when creating the attribute.
        /// </summary>
        /// <param name="valueKind"></param>
        /// <param name="defaultValue"></param>
        public RegistrySettingAttribute(RegistryValueKind valueKind, object defaultValue)
        {
            this.valueKind = valueKind;
            this.defaultValue = defaultValue;
        }

        // Set this to store the value in a sub-key below the application key
        // if this is null, the key named after the Company and Title of the entry assembly is used
        private string subKey = null;

        /// <summary>
        /// Specify a sub-key, relative to the root key path format, to store this value
        /// </summary>
        public string SubKey
        {
            get { return subKey; }
            set { subKey = value; }
        }

        /// <summary>
        /// RegistryKey cannot be serialized with the aspect, so it is reopened at runtime in
        /// RuntimeInitialize.
        /// </summary>
        [NonSerialized]
        private RegistryKey registryKey;

        /// <summary>
        /// Specify the name of the registry value, if different than the property name
        /// </summary>
        public string ValueName
        {
            get { return valueName; }
            set { valueName = value; }
        }

        /// <summary>
        /// These flags are set at compile time and serialized with the aspect, so they are
        /// available at runtime.
        /// </summary>
        bool isGetter = false;
        bool isSetter = false;

        private Type returnType = null;

        /// <summary>
        /// Determines the return type and value name if not set in constructor
        /// </summary>
        /// <param name="method"></param>
        /// <param name="aspectInfo"></param>
        public override void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo)
        {
            var methodInfo = method as MethodInfo;
            if (methodInfo == null) return;
            var name = method.Name;
            isGetter = name.StartsWith("get_");
            isSetter = name.StartsWith("set_");

            returnType = methodInfo.ReturnType;
            if (valueName == null)
            {
                // The "get_" length is also used for setters; this works because "set_" has the
                // same length.
                valueName = name.Substring("get_".Length);
            }
        }

        public override bool CompileTimeValidate(MethodBase method)
        {
            // The check uses state from CompileTimeInitialize. ReturnType is never null for a
            // MethodInfo, so this check does not fire in practice.
            if (isGetter && returnType == null)
            {
                throw new InvalidAnnotationException(string.Format("Method {0} annotated with RegistrySettingAttribute does not have a valid return type.", method.Name));
            }
            return true;
        }

        /// <summary>
        /// Access to the RegistryKey
        /// </summary>
        /// <returns></returns>
        public static RegistryKey OpenApplicationRegistryKey()
        {
            return OpenApplicationRegistryKey(null);
        }

        /// <summary>
        /// Access to the RegistryKey
        /// </summary>
        /// <returns></returns>
        public static RegistryKey OpenApplicationRegistryKey(string subkey)
        {
            var assembly = Assembly.GetEntryAssembly();
            string assemblyTitle = null;
            string assemblyCompany = null;
            foreach (Attribute attribute in Attribute.GetCustomAttributes(assembly))
            {
                if (attribute is AssemblyTitleAttribute)
                {
                    assemblyTitle = ((AssemblyTitleAttribute)attribute).Title;
                }
                else if (attribute is AssemblyCompanyAttribute)
                {
                    assemblyCompany = ((AssemblyCompanyAttribute)attribute).Company;
                }
            }

            // Without both assembly attributes, no registry path can be built, so null is
            // returned. RuntimeInitialize turns that null into an exception.
            if (assemblyTitle == null ||
                assemblyCompany == null)
            {
                //Cannot open app registry key
                return null;
            }

            string keyName = @"Software\" + assemblyCompany + @"\" + assemblyTitle;
            // CreateSubKey opens the key if it exists or creates it, and returns it writable under
            // HKEY_CURRENT_USER. For example, the path is Software\Company\Title.
            var registryKey = Registry.CurrentUser.CreateSubKey(keyName);
            if (subkey != null)
            {
                registryKey = registryKey.CreateSubKey(subkey);
            }
            return registryKey;
        }

        public override void RuntimeInitialize(MethodBase method)
        {
            // This runs once per aspect instance when the program starts; a missing title or
            // company fails here rather than on first access.
            registryKey = OpenApplicationRegistryKey(subKey);
            if (registryKey == null)
            {
                throw new Exception("Could not open application registry key.  Will not be able to persist user settings.");
            }
        }

        /**
         * Return the registry value when we are in a getter
         */
        public override void OnEntry(MethodExecutionArgs args)
        {
            // Returning early always skips the original property body, for both getters and
            // setters; the registry is the only storage.
            args.FlowBehavior = FlowBehavior.Return;
            if (isGetter)
            {
                try
                {
                    // The default is returned when the value is absent. Its type must convert to
                    // the property type.
                    var value = registryKey.GetValue(ValueName, defaultValue);

                    if (returnType.IsEnum)
                    {
                        if (value is string)
                        {
                            // The match ignores case, so names written by hand or by an earlier
                            // version still parse.
                            args.ReturnValue = Enum.Parse(returnType, (string)value, true);
                        }
                        else
                        {
                            // A DWord value arrives as an int, which Enum.ToObject maps onto the
                            // enum.
                            args.ReturnValue = Enum.ToObject(returnType, value);
                        }
                    }
                    else
                    {
                        // Handles values stored as strings, such as "1.5" becoming a double, using
                        // the fixed culture.
                        args.ReturnValue = Convert.ChangeType(value, returnType, regCulture);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving registry value", ex);
                    // This fallback conversion is not guarded, so a default value of an
                    // unconvertible type throws from the getter.
                    args.ReturnValue = Convert.ChangeType(defaultValue, returnType, regCulture);
                }
            }
            else if (isSetter)
            {
                object val = args.Arguments[0];
                // A null argument would throw here. Booleans are stored as 0 or 1 so that they fit
                // a DWord value; as a String they stay "True"/"False", which the getter parses.
                if (valueKind != RegistryValueKind.String && val.GetType().Equals(typeof(Boolean)))
                    val = Convert.ToUInt32((bool)val);
                if (valueKind == RegistryValueKind.String)
                    val = Convert.ToString(val, regCulture);
                // A mismatch between valueKind and the value type makes SetValue throw, for
                // example a string with DWord.
                registryKey.SetValue(ValueName, val, valueKind);
            }
        }
    }
}
