// Stand-in for System.Management (WMI) on Linux runs: Mono's own throws NotImplementedException.
// It answers the WQL queries the programs make from this machine (/proc, /sys, /etc); used only
// where the host is not Windows (Directory.Build.targets).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] =>
            Properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found: " + propertyName);

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>Win32_Process.GetOwner: fills [user, domain] and returns 0, or 2 when the owner can't be read.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (!string.Equals(methodName, "GetOwner", StringComparison.OrdinalIgnoreCase) || !Properties.ContainsKey("ProcessId"))
                throw new ManagementException("Method not supported: " + methodName);
            string user = Wmi.ProcessOwner(Convert.ToInt32(Properties["ProcessId"]));
            if (user == null) return 2u;
            args[0] = user;
            args[1] = Environment.MachineName;
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(
            @"^\s*select\s+(?<cols>.+?)\s+from\s+(?<cls>\w+)(\s+where\s+(?<prop>\w+)\s*=\s*'?(?<val>[^']*?)'?)?\s*$",
            RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectCollection Get()
        {
            var m = Wql.Match(_query);
            if (!m.Success) throw new ManagementException("Invalid query: " + _query);
            IEnumerable<ManagementObject> rows = Wmi.Rows(m.Groups["cls"].Value);
            if (m.Groups["prop"].Success)
            {
                string prop = m.Groups["prop"].Value, val = m.Groups["val"].Value;
                rows = rows.Where(r => r.Properties.TryGetValue(prop, out var v) &&
                    string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), val, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(rows.ToList());
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Parses WMI datetime text (yyyyMMddHHmmss.ffffff+UUU, UUU = minutes from UTC) to local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }
    }

    internal static class Wmi
    {
        private static ManagementObject Row(params (string name, object value)[] properties)
        {
            var row = new ManagementObject();
            foreach (var (name, value) in properties) row.Properties[name] = value;
            return row;
        }

        private static string ReadFirstLine(params string[] paths)
        {
            foreach (string path in paths)
            {
                try
                {
                    string text = File.ReadAllText(path).Trim();
                    if (text.Length > 0) return text;
                }
                catch { }
            }
            return null;
        }

        internal static IEnumerable<ManagementObject> Rows(string wmiClass)
        {
            switch (wmiClass.ToLowerInvariant())
            {
                case "win32_process": return Processes();
                case "win32_processor": return new[] { Row(("ProcessorID", ProcessorId())) };
                case "win32_computersystemproduct":
                    return new[] { Row(("UUID", ReadFirstLine("/sys/class/dmi/id/product_uuid", "/etc/machine-id"))) };
                case "win32_baseboard": return new[] { Row(("SerialNumber", ReadFirstLine("/sys/class/dmi/id/board_serial"))) };
                case "win32_bios": return new[] { Row(("SerialNumber", ReadFirstLine("/sys/class/dmi/id/product_serial"))) };
                case "win32_operatingsystem": return new[] { Row(("LastBootUpTime", LastBootUpTime())) };
                case "win32_service": return new ManagementObject[0];
                default: throw new ManagementException("Invalid class: " + wmiClass);
            }
        }

        private static IEnumerable<ManagementObject> Processes()
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                string name = ReadFirstLine(Path.Combine(dir, "comm"));
                if (name == null) continue;
                string owner = ProcessOwner(pid);
                // Windows puts services in session 0 and the signed-in users in their own sessions.
                int session = owner == null || owner == "root" ? 0 : 1;
                yield return Row(("ProcessId", pid), ("SessionId", session), ("Name", name));
            }
        }

        internal static string ProcessOwner(int pid)
        {
            string status = ReadFirstLine("/proc/" + pid + "/status");
            var uid = status == null ? null : Regex.Match(status, @"^Uid:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value;
            if (string.IsNullOrEmpty(uid)) return null;
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 2 && fields[2] == uid) return fields[0];
            }
            return uid;
        }

        private static string ProcessorId()
        {
            string info = ReadFirstLine("/proc/cpuinfo") ?? "";
            string Field(string key) => Regex.Match(info, "^" + key + @"\s*:\s*(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
            string id = string.Join("-", new[] { Field("vendor_id"), Field("cpu family"), Field("model"), Field("stepping") }.Where(s => s.Length > 0));
            return id.Length > 0 ? id : null;
        }

        private static string LastBootUpTime()
        {
            string stat = ReadFirstLine("/proc/stat") ?? "";
            long btime = long.Parse(Regex.Match(stat, @"^btime\s+(\d+)", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture);
            var utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(btime);
            return utc.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
        }
    }
}
