// Stand-in for the .NET Framework's System.Management (WMI), which Mono on Linux only carries as
// NotImplementedException. Only the members that the service calls are here. The WMI service it stands in
// for answers WQL queries "SELECT * | Prop, ... FROM Class [WHERE Prop op value [AND ...]]" (op: = <> !=,
// value: 'text', "text", a number, TRUE or FALSE) in the namespace root\cimv2, over these classes, from
// this machine's own state:
//   Win32_OperatingSystem            LastBootUpTime (DMTF datetime, from /proc/uptime)
//   Win32_Process                    ProcessId, ParentProcessId, Name (from /proc/<pid>/stat)
//   Win32_NetworkAdapterConfiguration Index, SettingID, Description, MACAddress, IPEnabled, DHCPEnabled,
//                                    IPAddress[], IPSubnet[], DefaultIPGateway[], DNSServerSearchOrder[]
//                                    (from System.Net.NetworkInformation; the loopback interface is listed
//                                    too, as it is a real interface here; IPEnabled = the interface is up
//                                    and runs IP, and the address arrays are null when it is not)
// Property names are matched without regard to case, as WMI does.

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : ExternalException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public virtual string QueryString { get; set; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties)
            : base(properties)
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

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                if (_index < _objects.Count)
                {
                    _index++;
                }
                return _index < _objects.Count;
            }

            public void Reset()
            {
                _index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string queryString)
            : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var path = (_scope?.Path ?? @"root\cimv2").Replace('/', '\\');
            if (path.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                path = path.Substring(4);
            }
            if (!path.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace");
            }
            return new ManagementObjectCollection(Wql.Run(_query?.QueryString));
        }

        public void Dispose()
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        // dmtfDate: yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes (+UUU or -UUU); the result
        // is the same moment in this machine's local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            var match = dmtfDate == null ? null : Regex.Match(dmtfDate, @"^(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})\.(\d{6})([+-])(\d{3})$");
            if (match == null || !match.Success)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            Func<int, int> group = i => int.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture);
            var written = new DateTime(group(1), group(2), group(3), group(4), group(5), group(6), DateTimeKind.Utc).AddTicks(group(7) * 10L);
            var offsetMinutes = group(9) * (match.Groups[8].Value == "-" ? -1 : 1);
            var local = written.AddMinutes(-offsetMinutes).ToLocalTime();
            return DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        }

        internal static string ToDmtfDateTime(DateTime date)
        {
            var local = date.ToLocalTime();
            var offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture)
                + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }
    }

    // The WMI service: runs a WQL query over the classes it knows.
    internal static class Wql
    {
        private static readonly Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>> Classes =
            new Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_OperatingSystem", OperatingSystems },
                { "Win32_Process", Processes },
                { "Win32_NetworkAdapterConfiguration", NetworkAdapterConfigurations }
            };

        public static List<ManagementObject> Run(string query)
        {
            var match = Regex.Match(query ?? "", @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            Func<IEnumerable<Dictionary<string, object>>> instances;
            if (!Classes.TryGetValue(match.Groups["class"].Value, out instances))
            {
                throw new ManagementException("Invalid class");
            }

            var conditions = new List<Func<Dictionary<string, object>, bool>>();
            if (match.Groups["where"].Success)
            {
                foreach (var text in Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    conditions.Add(Condition(text));
                }
            }
            var selected = match.Groups["props"].Value.Trim() == "*"
                ? null
                : match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToList();

            var result = new List<ManagementObject>();
            foreach (var instance in instances())
            {
                var properties = new Dictionary<string, object>(instance, StringComparer.OrdinalIgnoreCase);
                if (conditions.Any(c => !c(properties)))
                {
                    continue;
                }
                if (selected != null)
                {
                    if (selected.Any(p => !properties.ContainsKey(p)))
                    {
                        throw new ManagementException("Invalid query");
                    }
                    properties = selected.ToDictionary(p => p, p => properties[p], StringComparer.OrdinalIgnoreCase);
                }
                result.Add(new ManagementObject(properties));
            }
            return result;
        }

        private static Func<Dictionary<string, object>, bool> Condition(string text)
        {
            var match = Regex.Match(text, @"^\s*(?<prop>\w+)\s*(?<op>=|<>|!=)\s*(?<value>'[^']*'|""[^""]*""|[^\s'""]+)\s*$");
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            var name = match.Groups["prop"].Value;
            var literal = match.Groups["value"].Value;
            var quoted = literal.StartsWith("'") || literal.StartsWith("\"");
            if (quoted)
            {
                literal = literal.Substring(1, literal.Length - 2);
            }
            var equal = match.Groups["op"].Value == "=";
            return properties =>
            {
                object value;
                if (!properties.TryGetValue(name, out value))
                {
                    throw new ManagementException("Invalid query");
                }
                return value != null && !(value is Array) && Equal(value, literal) == equal;
            };
        }

        private static bool Equal(object value, string literal)
        {
            if (value is bool)
            {
                var upper = literal.ToUpperInvariant();
                if (upper != "TRUE" && upper != "FALSE" && upper != "1" && upper != "0")
                {
                    throw new ManagementException("Type mismatch");
                }
                return (bool)value == (upper == "TRUE" || upper == "1");
            }
            if (value is string)
            {
                return string.Equals((string)value, literal, StringComparison.OrdinalIgnoreCase);
            }
            decimal number;
            if (!decimal.TryParse(literal, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            {
                throw new ManagementException("Type mismatch");
            }
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture) == number;
        }

        private static IEnumerable<Dictionary<string, object>> OperatingSystems()
        {
            var uptime = File.ReadAllText("/proc/uptime").Split(' ')[0];
            var seconds = double.Parse(uptime, CultureInfo.InvariantCulture);
            yield return new Dictionary<string, object>
            {
                { "LastBootUpTime", ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddSeconds(-seconds)) }
            };
        }

        private static IEnumerable<Dictionary<string, object>> Processes()
        {
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(directory), out pid))
                {
                    continue;
                }
                string stat;
                try
                {
                    stat = File.ReadAllText(Path.Combine(directory, "stat"));
                }
                catch (IOException)
                {
                    continue; // the process has ended meanwhile
                }
                // "pid (comm) state ppid ...": comm may hold spaces and parentheses.
                var open = stat.IndexOf('(');
                var close = stat.LastIndexOf(')');
                var rest = stat.Substring(close + 2).Split(' ');
                yield return new Dictionary<string, object>
                {
                    { "ProcessId", pid },
                    { "ParentProcessId", uint.Parse(rest[1], CultureInfo.InvariantCulture) },
                    { "Name", stat.Substring(open + 1, close - open - 1) }
                };
            }
        }

        private static IEnumerable<Dictionary<string, object>> NetworkAdapterConfigurations()
        {
            var index = 0u;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var properties = nic.GetIPProperties();
                var unicast = properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6).ToList();
                // Linux reports the loopback (and some virtual interfaces) as "unknown" rather than "up".
                var running = nic.OperationalStatus == OperationalStatus.Up || nic.OperationalStatus == OperationalStatus.Unknown;
                var ipEnabled = running && unicast.Count > 0;
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                yield return new Dictionary<string, object>
                {
                    { "Index", index++ },
                    { "SettingID", nic.Id },
                    { "Description", nic.Description },
                    { "MACAddress", mac.Length == 0 || mac.All(b => b == 0) ? null : string.Join(":", mac.Select(b => b.ToString("X2"))) },
                    { "IPEnabled", ipEnabled },
                    { "DHCPEnabled", DhcpEnabled(properties) },
                    { "IPAddress", ipEnabled ? unicast.Select(a => new IPAddress(a.Address.GetAddressBytes()).ToString()).ToArray() : null },
                    { "IPSubnet", ipEnabled ? unicast.Select(Subnet).ToArray() : null },
                    { "DefaultIPGateway", ipEnabled ? properties.GatewayAddresses.Select(g => g.Address.ToString()).ToArray() : null },
                    { "DNSServerSearchOrder", ipEnabled ? properties.DnsAddresses.Select(d => d.ToString()).ToArray() : null }
                };
            }
        }

        // IPv4: the mask ("255.255.255.0"); IPv6: the prefix length ("64"), as WMI gives them. Mono has no
        // PrefixLength, so the IPv6 one comes from /proc/net/if_inet6 ("address ifindex prefix scope flags name").
        private static string Subnet(UnicastIPAddressInformation address)
        {
            if (address.Address.AddressFamily == AddressFamily.InterNetwork)
            {
                return address.IPv4Mask?.ToString();
            }
            var hex = string.Concat(address.Address.GetAddressBytes().Select(b => b.ToString("x2")));
            try
            {
                foreach (var line in File.ReadAllLines("/proc/net/if_inet6"))
                {
                    var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length >= 3 && fields[0] == hex)
                    {
                        return Convert.ToInt32(fields[2], 16).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (IOException)
            {
            }
            return null;
        }

        private static bool DhcpEnabled(IPInterfaceProperties properties)
        {
            try
            {
                return properties.GetIPv4Properties()?.IsDhcpEnabled ?? false;
            }
            catch (Exception e) when (e is NotImplementedException || e is NetworkInformationException || e is PlatformNotSupportedException)
            {
                return false;
            }
        }
    }
}
