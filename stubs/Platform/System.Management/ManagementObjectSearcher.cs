// Stand-in for System.Management (WMI), whose package only throws off Windows: ManagementObjectSearcher,
// ManagementObjectCollection, ManagementObject, PropertyDataCollection and PropertyData with the members
// Valvavan.VscManagement (004) calls. Queries of the form `SELECT * FROM <class> [WHERE <property> = '<value>']`
// are answered from the `pnp` rows of the state file kept by the vscm.unmanaged stand-in (stubs/native/vscm_unmanaged.c):
//   pnp <TAB> <class> <TAB> <property>=<string> | <property>:boolean=<true|false> ...
// The file is named by the environment variable VSCM_STATE_FILE, by default vscm_unmanaged_state.txt in the temp folder.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex _queryPattern = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var query = _queryPattern.Match(_queryString);
            if (!query.Success)
                throw new NotSupportedException($"Query not supported by the WMI stand-in: {_queryString}");

            string className = query.Groups["class"].Value;
            var objects = PnpStateFile.ReadRows()
                .Where(row => string.Equals(row.Key, className, StringComparison.OrdinalIgnoreCase))
                .Select(row => new ManagementObject(new PropertyDataCollection(row.Value)));

            if (query.Groups["property"].Success)
            {
                string property = query.Groups["property"].Value;
                string value = query.Groups["value"].Value;
                // WQL compares strings without regard to case
                objects = objects.Where(o => o.Properties.Any(p =>
                    string.Equals(p.Name, property, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Convert.ToString(p.Value), value, StringComparison.OrdinalIgnoreCase)));
            }

            return new ManagementObjectCollection(objects.ToList());
        }

        // Nothing is held open: each Get reads the state file through.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        internal ManagementObject(PropertyDataCollection properties)
        {
            Properties = properties;
        }

        public PropertyDataCollection Properties { get; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            _properties = properties;
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary> Reads the PnP entity rows of the vscm.unmanaged stand-in's state file. </summary>
    internal static class PnpStateFile
    {
        public static string Path
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("VSCM_STATE_FILE");
                return string.IsNullOrEmpty(path) ? IO.Path.Combine(IO.Path.GetTempPath(), "vscm_unmanaged_state.txt") : path;
            }
        }

        /// <summary> Class name and properties of each pnp row; none when the file does not exist. </summary>
        public static IEnumerable<KeyValuePair<string, List<PropertyData>>> ReadRows()
        {
            if (!File.Exists(Path))
                yield break;

            foreach (var line in File.ReadAllLines(Path))
            {
                var fields = line.Split('\t');
                if (fields.Length < 2 || fields[0] != "pnp")
                    continue;

                var properties = new List<PropertyData>();
                foreach (var field in fields.Skip(2))
                {
                    int equals = field.IndexOf('=');
                    if (equals <= 0)
                        continue;
                    string name = field.Substring(0, equals);
                    string value = field.Substring(equals + 1);
                    if (name.EndsWith(":boolean", StringComparison.Ordinal))
                        properties.Add(new PropertyData(name.Substring(0, name.Length - 8), bool.Parse(value)));
                    else
                        properties.Add(new PropertyData(name, value));
                }
                yield return new KeyValuePair<string, List<PropertyData>>(fields[1], properties);
            }
        }
    }
}
