// Stand-in for WMI (System.Management), the Windows device registry, which Mono lacks: its
// ManagementObjectSearcher.Get() throws NotImplementedException. Only what MouseSpinner's
// PortFinder calls is here. The Plug and Play devices (class Win32_PnPEntity) come from the
// environment variable PNP_DEVICES, read on every Get(): entries "Name=ConfigManagerErrorCode"
// separated by ';', the code after the last '=', for example
// PNP_DEVICES="Mouse Spinner Control (/tmp/mvi2/board_in_pipe)=0;Mouse Spinner Control (COM7)=22".
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>One object of a query's result: its properties by name.</summary>
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The property's value, or null.</summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    /// <summary>The objects a query found.</summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    /// <summary>Runs "SELECT * FROM Class [WHERE Property = Value]" over the devices the setting names.</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public const string DevicesVariable = "PNP_DEVICES";

        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+)))?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = Query.Match(_query);
            if (!query.Success)
                throw new NotSupportedException("Query not held by the WMI stand-in: " + _query);
            var found = new List<ManagementBaseObject>();
            if (!query.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                return new ManagementObjectCollection(found);
            string value = query.Groups[3].Value + query.Groups[4].Value + query.Groups[5].Value;
            foreach (ManagementBaseObject device in ReadDevices())
            {
                if (!query.Groups[2].Success || string.Equals(Convert.ToString(device[query.Groups[2].Value], CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase))
                    found.Add(device);
            }
            return new ManagementObjectCollection(found);
        }

        private static IEnumerable<ManagementBaseObject> ReadDevices()
        {
            string setting = Environment.GetEnvironmentVariable(DevicesVariable) ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = entry.LastIndexOf('=');
                if (split < 0)
                    throw new FormatException(DevicesVariable + ": no '=' in \"" + entry + "\"");
                var device = new ManagementBaseObject();
                device.Properties["Name"] = entry.Substring(0, split).Trim();
                device.Properties["ConfigManagerErrorCode"] = uint.Parse(entry.Substring(split + 1).Trim(), CultureInfo.InvariantCulture);
                yield return device;
            }
        }

        public void Dispose()
        {
        }
    }
}
