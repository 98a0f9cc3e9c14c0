// Stand-in for WMI's System.Management, which Mono does not implement. It answers queries on
// Win32_PhysicalMemory from Linux's SMBIOS table at sys/firmware/dmi/tables/DMI under the folder
// named by HARDWARE_ROOT (default /). src/Kelvin.csproj does not reference System.Management, so
// this file takes its place.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string[] _properties;
        private readonly string _className;

        public ManagementObjectSearcher(string queryString)
        {
            Match m = Regex.Match(queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Invalid query: " + queryString);
            _properties = m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            _className = m.Groups[2].Value;
        }

        /// <summary>
        /// This returns a plain List, where the library's Get returns a ManagementObjectCollection.
        /// </summary>
        public List<ManagementBaseObject> Get()
        {
            if (!string.Equals(_className, "Win32_PhysicalMemory", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Invalid class: " + _className);

            var result = new List<ManagementBaseObject>();
            string root = Environment.GetEnvironmentVariable("HARDWARE_ROOT");
            if (string.IsNullOrEmpty(root)) root = "/";
            string path = Path.Combine(root, "sys/firmware/dmi/tables/DMI");
            if (!File.Exists(path)) return result;

            byte[] table = File.ReadAllBytes(path);
            int pos = 0;
            while (pos + 1 < table.Length && table[pos] != 127)
            {
                int length = table[pos + 1];
                // A Memory Device with a Size of 0 is an empty slot.
                if (table[pos] == 17 && length >= 0x0E && Word(table, pos + 0x0C) != 0)
                {
                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "Speed", length >= 0x17 ? (object)(uint)Word(table, pos + 0x15) : null },
                        { "ConfiguredClockSpeed", length >= 0x22 ? (object)(uint)Word(table, pos + 0x20) : null }
                    };
                    result.Add(new ManagementBaseObject(values.Where(v => _properties.Contains("*") ||
                        _properties.Contains(v.Key, StringComparer.OrdinalIgnoreCase))
                        .ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase)));
                }
                // The strings after the formatted part end at the first pair of zero bytes.
                pos += length;
                while (pos + 1 < table.Length && (table[pos] != 0 || table[pos + 1] != 0)) pos++;
                pos += 2;
            }
            return result;
        }

        public void Dispose()
        {
        }

        private static int Word(byte[] table, int offset)
        {
            return table[offset] | table[offset + 1] << 8;
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _values;

        internal ManagementBaseObject(Dictionary<string, object> values)
        {
            _values = values;
        }

        public object this[string propertyName]
        {
            // A property not in the result gives null here, while the library's indexer throws a
            // ManagementException.
            get { object v; return _values.TryGetValue(propertyName, out v) ? v : null; }
        }
    }
}
