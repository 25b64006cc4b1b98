// Stand-in for the framework's System.Management (WMI), whose searcher Mono leaves unimplemented.
// It answers WQL queries on Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration from this
// machine's network interfaces, evaluating their WHERE clause (=, !=, LIKE with %, NOT, AND).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values) { this.values = values; }

        /// <summary>
        /// A missing name throws KeyNotFoundException from the dictionary here, whereas
        /// System.Management throws a ManagementException for a property that is not found.
        /// </summary>
        public PropertyData this[string propertyName] => new PropertyData(values[propertyName]);
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(Dictionary<string, object> values) { Properties = new PropertyDataCollection(values); }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => Properties[propertyName].Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> values) : base(values) { }
    }

    // Holds the answers of one query; there is nothing to release.
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> found;

        internal ManagementObjectCollection(List<ManagementObject> found) { this.found = found; }

        public IEnumerator GetEnumerator() => found.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;
        private List<string> tokens;
        private int next;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match select = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)\s*(?:WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // A malformed query gives ArgumentException in this stub, where System.Management
            // reports an invalid query with a ManagementException.
            if (!select.Success) { throw new ArgumentException("Invalid query: " + query); }

            tokens = Regex.Matches(select.Groups[2].Value, @"'(?:\\.|[^'\\])*'|!=|<>|=|\w+").Cast<Match>().Select(t => t.Value).ToList();
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (Dictionary<string, object> values in Instances(select.Groups[1].Value))
            {
                next = 0;
                if (tokens.Count == 0 || Condition(values)) { found.Add(new ManagementObject(values)); }
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }

        private static IEnumerable<Dictionary<string, object>> Instances(string className)
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < nics.Length; i++)
            {
                NetworkInterface nic = nics[i];
                bool software = nic.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                string mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));

                if (className.Equals("Win32_NetworkAdapter", StringComparison.OrdinalIgnoreCase))
                {
                    yield return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["MACAddress"] = mac,
                        ["NetConnectionStatus"] = (ushort)(nic.OperationalStatus == OperationalStatus.Up ? 2 : 7),
                        ["Manufacturer"] = software ? "Microsoft" : nic.Description,
                        ["PNPDeviceID"] = (software ? @"ROOT\NET\" : @"NET\") + i.ToString("D4"),
                    };
                }
                else if (className.Equals("Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
                {
                    string[] addresses = nic.GetIPProperties().UnicastAddresses
                        .OrderBy(a => a.Address.AddressFamily != AddressFamily.InterNetwork)
                        .Select(a => a.Address.ToString()).ToArray();
                    yield return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["MACAddress"] = mac,
                        ["IPAddress"] = addresses.Length == 0 ? null : addresses,
                    };
                }
                else
                {
                    throw new ArgumentException("Invalid class: " + className);
                }
            }
        }

        // condition := term (AND term)*
        private bool Condition(Dictionary<string, object> values)
        {
            bool result = Term(values);
            while (next < tokens.Count && tokens[next].Equals("AND", StringComparison.OrdinalIgnoreCase))
            {
                next++;
                result = Term(values) && result;
            }
            return result;
        }

        // term := NOT term | property operator literal
        private bool Term(Dictionary<string, object> values)
        {
            if (tokens[next].Equals("NOT", StringComparison.OrdinalIgnoreCase))
            {
                next++;
                return !Term(values);
            }

            if (next + 3 > tokens.Count) { throw new ArgumentException("Invalid query: " + query); }
            string property = tokens[next++], op = tokens[next++].ToUpperInvariant(), literal = tokens[next++];
            if (literal.StartsWith("'")) { literal = Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1"); }

            // Only the properties filled in above have values, so any other name reads as null and
            // compares as empty text. WMI would instead give the class's real value or reject an
            // unknown name.
            values.TryGetValue(property, out object value);
            string text = Convert.ToString(value);
            switch (op)
            {
                case "=": return text.Equals(literal, StringComparison.OrdinalIgnoreCase);
                case "!=":
                case "<>": return !text.Equals(literal, StringComparison.OrdinalIgnoreCase);
                case "LIKE": return Regex.IsMatch(text, "^" + Regex.Escape(literal).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                default: throw new ArgumentException("Invalid query: " + query);
            }
        }
    }
}
