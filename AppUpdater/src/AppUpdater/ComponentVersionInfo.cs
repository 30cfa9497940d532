/*
 * Gathers a one-shot picture of the install and its host, then renders it as XML or as JSON text.
 * Both GetVersionXml and GetHealthJson call Snapshot. Snapshot resolves the install root, fills a
 * HealthSnapshot from small Try/Safe helpers, and then adds one ComponentRow per InstallLayout
 * entry. Each helper catches its own exceptions and returns a sentinel such as -1, "unknown",
 * "not-registered" or "", so one failed probe doesn't stop the report. Nothing is cached between
 * calls, so each output call takes a fresh snapshot. The signature check calls WinVerifyTrust
 * through P/Invoke on an unmanaged copy of the file-info structure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Runtime.InteropServices;

namespace AppUpdater
{
    /// <summary>
    /// Read-only diagnostics: installed version + Authenticode signature + running status
    /// for every JalviDex component.
    /// </summary>
    internal static class ComponentVersionInfo
    {
        /// <summary>
        /// One report line per component. Name is the layout folder. Version holds the file version
        /// or one of "not-installed", "unknown" or "error-reading". Signed is text so that it can
        /// also carry "n/a" or "unknown".
        /// </summary>
        public sealed class ComponentRow
        {
            public string Name;
            public string Version;
            public bool Installed;
            public string Signed;
            public bool Running;
            /// <summary>
            /// Id of the first matching process, or 0 when none was found or the lookup failed.
            /// </summary>
            public int Pid;
        }

        /// <summary>
        /// Filled once by Snapshot and read by both formatters. DiskFreeGB, UptimeMinutes,
        /// ChatProcessCount and ServiceLogAgeMin hold -1 when their probe failed.
        /// </summary>
        public sealed class HealthSnapshot
        {
            public string Reporter;
            public string MachineName;
            public string OsVersion;
            /// <summary>
            /// Status name from ServiceController, or "unknown" when the service can't be queried.
            /// </summary>
            public string ServiceState;
            public double DiskFreeGB;
            public long UptimeMinutes;
            public int ChatProcessCount;
            public DateTime TimestampUtc;
            /// <summary>
            /// Starts empty; Snapshot appends the rows in layout order.
            /// </summary>
            public List<ComponentRow> Components = new List<ComponentRow>();

            /// <summary>True if the main service process (QuadeDor.exe) is alive.</summary>
            public bool ServiceRunning;
            /// <summary>Win32_Service start type for the 3Eyes service
            /// ("Automatic", "Manual", "Disabled", etc.). "not-registered" if service is not installed.</summary>
            public string ServiceStartMode;
            /// <summary>LastWriteTimeUtc of the installed service binary. Empty if missing.</summary>
            public string ServiceLastWriteUtc;
            /// <summary>Minutes since the most recently modified log file in Service/Logs/. -1 if none.</summary>
            public long ServiceLogAgeMin;
            /// <summary>Total file count and size of the per-feature install directories.</summary>
            public string InstallInventory;
        }

        /// <summary>
        /// Counts the files and bytes under each listed top-level folder, recursively, into text
        /// such as "Service=12 files/3.4MB; Chat=4 files/0.9MB". A folder that is absent, or whose
        /// listing fails, is left out entirely. A file whose size can't be read still counts as a
        /// file but adds 0 bytes.
        /// </summary>
        private static string BuildInventory(string baseDir)
        {
            var sb = new StringBuilder();
            // The list mixes current layout folders with the legacy folder names, so leftovers
            // from older layouts also show up in the inventory.
            string[] dirs = new[] { "Service", "CysaRia", "Manager", "AppUpdate", "Chat",
                                     "QuadeDor", "JalviDexManager", "AppUpdater" };
            foreach (var d in dirs)
            {
                var full = Path.Combine(baseDir, d);
                if (!Directory.Exists(full)) continue;
                try
                {
                    var files = Directory.GetFiles(full, "*", SearchOption.AllDirectories);
                    long total = 0;
                    foreach (var f in files)
                    {
                        try { total += new FileInfo(f).Length; } catch { }
                    }
                    // The separator is written only between entries, so the text never starts with
                    // "; ".
                    if (sb.Length > 0) sb.Append("; ");
                    sb.Append(d).Append('=').Append(files.Length).Append(" files/")
                      .Append((total / 1024.0 / 1024.0).ToString("F1")).Append("MB");
                }
                catch { }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Queries WMI's Win32_Service for the named service and returns the StartMode of the first
        /// row. Backslashes and single quotes are escaped for the WQL string literal. No row at
        /// all, or any query failure, falls through to "not-registered"; a row with a null
        /// StartMode gives "unknown".
        /// </summary>
        private static string TryReadServiceStartMode(string name)
        {
            try
            {
                using (var qs = new System.Management.ManagementObjectSearcher(
                    "SELECT StartMode FROM Win32_Service WHERE Name='" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'"))
                using (var results = qs.Get())
                    foreach (System.Management.ManagementObject o in results) using (o)
                        return o["StartMode"]?.ToString() ?? "unknown";
            }
            catch { }
            return "not-registered";
        }

        private static string TryLastWrite(string path)
        {
            // Round-trip ISO 8601 text in UTC; a missing file or any error gives an empty string.
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path).ToString("o") : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Looks only at *.log files directly inside logDir, not in subfolders. Returns -1 when the
        /// folder is missing, holds no logs, or can't be read. Otherwise it returns whole minutes
        /// since the newest write, truncated, so a log written 90.7 minutes ago gives 90.
        /// </summary>
        private static long TryNewestLogAgeMinutes(string logDir)
        {
            try
            {
                if (!Directory.Exists(logDir)) return -1;
                DateTime newest = DateTime.MinValue;
                foreach (var f in Directory.GetFiles(logDir, "*.log"))
                {
                    var lwt = File.GetLastWriteTimeUtc(f);
                    if (lwt > newest) newest = lwt;
                }
                // Still MinValue means the loop saw no log files.
                if (newest == DateTime.MinValue) return -1;
                return (long)(DateTime.UtcNow - newest).TotalMinutes;
            }
            catch { return -1; }
        }

        // Folder, exe and process name of each component, taken from InstallLayout
        private static (string folder, string exeName, string procName)[] Components
        {
            // Builds a fresh array on every read by projecting the four-element layout tuples to
            // three elements. The third element, which Snapshot passes to
            // Process.GetProcessesByName, is copied from each entry's zipPrefix.
            get
            {
                var layout = InstallLayout.Components;
                var result = new (string folder, string exeName, string procName)[layout.Length];
                for (int i = 0; i < layout.Length; i++)
                    result[i] = (layout[i].folder, layout[i].exeName, layout[i].zipPrefix);
                return result;
            }
        }

        // ── Public API ────────────────────────────────────────────────────────

        /// <summary>
        /// Returns a plain-text XML document describing the installation state.
        /// </summary>
        public static string GetVersionXml(string reportingApp, string installBaseDir = null)
        {
            // Writes only the host-level fields and the component rows. Service start mode, binary
            // write time, log age and inventory appear only in the JSON form.
            var snap = Snapshot(reportingApp, installBaseDir);
            var sb = new StringBuilder();
            sb.Append("<versions reporter=\"").Append(XmlEscape(snap.Reporter)).Append('"');
            sb.Append(" machine=\"").Append(XmlEscape(snap.MachineName)).Append('"');
            sb.Append(" os=\"").Append(XmlEscape(snap.OsVersion)).Append('"');
            sb.Append(" serviceState=\"").Append(XmlEscape(snap.ServiceState)).Append('"');
            sb.Append(" diskFreeGB=\"").Append(snap.DiskFreeGB.ToString("F1")).Append('"');
            sb.Append(" uptimeMinutes=\"").Append(snap.UptimeMinutes).Append('"');
            sb.Append(" chatProcessCount=\"").Append(snap.ChatProcessCount).Append('"');
            // The root start tag is closed after its last attribute, so the components become
            // child elements.
            sb.Append(" timestamp=\"").Append(snap.TimestampUtc.ToString("o")).Append("\">");
            foreach (var c in snap.Components)
            {
                sb.Append("<component name=\"").Append(XmlEscape(c.Name)).Append("\"")
                  .Append(" version=\"").Append(XmlEscape(c.Version)).Append("\"")
                  .Append(" installed=\"").Append(c.Installed ? "true" : "false").Append("\"")
                  .Append(" signed=\"").Append(XmlEscape(c.Signed)).Append("\"")
                  .Append(" running=\"").Append(c.Running ? "true" : "false").Append("\"")
                  .Append(" pid=\"").Append(c.Pid).Append("\"/>");
            }
            sb.Append("</versions>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a compact JSON string for heartbeat/health reporting.
        /// </summary>
        public static string GetHealthJson(string reportingApp, string installBaseDir = null)
        {
            // Hand-built JSON: string fields go through JsonEscape, while numbers and booleans are
            // written bare, so a -1 sentinel appears as a JSON number.
            var snap = Snapshot(reportingApp, installBaseDir);
            var sb = new StringBuilder(1024);
            sb.Append('{');
            sb.Append("\"reporter\":\"").Append(JsonEscape(snap.Reporter)).Append("\",");
            sb.Append("\"machineName\":\"").Append(JsonEscape(snap.MachineName)).Append("\",");
            sb.Append("\"os\":\"").Append(JsonEscape(snap.OsVersion)).Append("\",");
            sb.Append("\"serviceState\":\"").Append(JsonEscape(snap.ServiceState)).Append("\",");
            sb.Append("\"diskFreeGB\":").Append(snap.DiskFreeGB.ToString("F1")).Append(',');
            sb.Append("\"uptimeMinutes\":").Append(snap.UptimeMinutes).Append(',');
            sb.Append("\"chatProcessCount\":").Append(snap.ChatProcessCount).Append(',');
            sb.Append("\"timestamp\":\"").Append(snap.TimestampUtc.ToString("o")).Append("\",");
            sb.Append("\"serviceRunning\":").Append(snap.ServiceRunning ? "true" : "false").Append(',');
            sb.Append("\"serviceStartMode\":\"").Append(JsonEscape(snap.ServiceStartMode)).Append("\",");
            sb.Append("\"serviceExeLastWriteUtc\":\"").Append(JsonEscape(snap.ServiceLastWriteUtc)).Append("\",");
            sb.Append("\"serviceLogAgeMinutes\":").Append(snap.ServiceLogAgeMin).Append(',');
            sb.Append("\"installInventory\":\"").Append(JsonEscape(snap.InstallInventory)).Append("\",");
            sb.Append("\"components\":[");
            // The comma goes before every element except the first, so the array stays valid, and
            // an empty component list gives "components":[].
            bool first = true;
            foreach (var c in snap.Components)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('{');
                sb.Append("\"name\":\"").Append(JsonEscape(c.Name)).Append("\",");
                sb.Append("\"version\":\"").Append(JsonEscape(c.Version)).Append("\",");
                sb.Append("\"installed\":").Append(c.Installed ? "true" : "false").Append(',');
                sb.Append("\"signed\":\"").Append(JsonEscape(c.Signed)).Append("\",");
                sb.Append("\"running\":").Append(c.Running ? "true" : "false").Append(',');
                sb.Append("\"pid\":").Append(c.Pid);
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // ── Data gathering ────────────────────────────────────────────────────

        public static HealthSnapshot Snapshot(string reportingApp, string installBaseDir = null)
        {
            // A null or empty argument falls back to the JalviDex folder under Program Files.
            // ProgramW6432 is read first because it names the 64-bit Program Files folder even in
            // a 32-bit process; ProgramFiles and a fixed path are the fallbacks.
            string resolvedBase = installBaseDir;
            if (string.IsNullOrEmpty(resolvedBase))
            {
                string pf = Environment.GetEnvironmentVariable("ProgramW6432")
                         ?? Environment.GetEnvironmentVariable("ProgramFiles")
                         ?? @"C:\Program Files";
                resolvedBase = Path.Combine(pf, "JalviDex");
            }

            // Every probe below catches its own failures, so a missing service, drive or folder
            // doesn't make the snapshot throw.
            var snap = new HealthSnapshot
            {
                Reporter          = reportingApp,
                MachineName       = Environment.MachineName,
                OsVersion         = Environment.OSVersion.VersionString,
                TimestampUtc      = DateTime.UtcNow,
                ServiceState      = TryReadServiceState("QuadeDor"),
                DiskFreeGB        = TryReadDiskFreeGB(resolvedBase),
                UptimeMinutes     = TryReadUptimeMinutes(),
                ChatProcessCount  = SafeCountProcesses("3EyesChat"),
                ServiceRunning    = SafeCountProcesses("QuadeDor") > 0,
                ServiceStartMode  = TryReadServiceStartMode("QuadeDor"),
                ServiceLastWriteUtc = TryLastWrite(Path.Combine(resolvedBase, "Service", "QuadeDor.exe")),
                ServiceLogAgeMin   = TryNewestLogAgeMinutes(Path.Combine(resolvedBase, "Service", "Logs")),
                InstallInventory   = BuildInventory(resolvedBase),
            };

            foreach (var (folder, exeName, procName) in Components)
            {
                string exePath = Path.Combine(resolvedBase, folder, exeName);

                // The defaults describe a missing component. Signed stays null until one of the
                // branches below sets it.
                var row = new ComponentRow { Name = folder, Version = "not-installed", Pid = 0 };

                try
                {
                    if (File.Exists(exePath))
                    {
                        row.Installed = true;
                        var fvi = FileVersionInfo.GetVersionInfo(exePath);
                        // FileVersion is preferred; ProductVersion covers executables that carry
                        // only that field.
                        row.Version = fvi.FileVersion ?? fvi.ProductVersion ?? "unknown";
                        row.Signed  = TryCheckSigned(exePath);
                    }
                    else
                    {
                        row.Signed = "n/a";
                    }
                }
                catch
                {
                    // Installed may already be true here, when the file existed but its version
                    // resource couldn't be read.
                    row.Version = "error-reading";
                    row.Signed  = "unknown";
                }

                try
                {
                    // When several processes share the name, only the first one's Id is kept.
                    // Every returned Process is disposed afterwards to release its handle.
                    var procs = Process.GetProcessesByName(procName);
                    if (procs.Length > 0)
                    {
                        row.Running = true;
                        row.Pid     = procs[0].Id;
                    }
                    foreach (var p in procs) { try { p.Dispose(); } catch { } }
                }
                catch { }

                snap.Components.Add(row);
            }

            return snap;
        }

        // ── System info helpers ───────────────────────────────────────────────

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Refresh makes Status reflect the current state, giving names such as Running or Stopped.
        /// A service that doesn't exist throws and gives "unknown".
        /// </summary>
        private static string TryReadServiceState(string serviceName)
        {
            try
            {
                using (var sc = new ServiceController(serviceName))
                {
                    sc.Refresh();
                    return sc.Status.ToString();
                }
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Free space on the drive holding anyPath, in GB rounded to one decimal: 53,687,091,200
        /// bytes gives 50.0. Any failure gives -1.
        /// </summary>
        private static double TryReadDiskFreeGB(string anyPath)
        {
            try
            {
                // GetFullPath runs first so that a relative path still yields a drive root.
                string root = Path.GetPathRoot(Path.GetFullPath(anyPath));
                var di = new DriveInfo(root);
                return Math.Round(di.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0, 1);
            }
            catch { return -1; }
        }

        private static long TryReadUptimeMinutes()
        {
            // GetTickCount64 counts milliseconds since boot: 5,400,000 ms / 1000 / 60 = 90
            // minutes, with integer division dropping any remainder.
            try { return (long)(GetTickCount64() / 1000UL / 60UL); }
            catch { return -1; }
        }

        /// <summary>
        /// Returns -1 if enumeration fails, so callers that compare with &gt; 0 treat a failure as
        /// not running.
        /// </summary>
        private static int SafeCountProcesses(string name)
        {
            try
            {
                var ps = Process.GetProcessesByName(name);
                int count = ps.Length;
                foreach (var p in ps) { try { p.Dispose(); } catch { } }
                return count;
            }
            catch { return -1; }
        }

        // ── Authenticode signature check (WinVerifyTrust) ────────────────────

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Field order and types mirror the native struct because it is copied to unmanaged memory
        /// field by field. The path is marshalled as a wide-character string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Passed by ref to WinVerifyTrust, so the layout must stay sequential and the field order
        /// must not change. cbStruct carries the managed size of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Returns "true" only when WinVerifyTrust returns 0, "false" for any other status, and
        /// "unknown" when marshalling or the call itself throws.
        /// </summary>
        private static string TryCheckSigned(string filePath)
        {
            try
            {
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct     = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath,
                };
                // WINTRUST_DATA holds only a pointer to the file info, so the struct is copied
                // into unmanaged memory that pFile can point at.
                IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
                Marshal.StructureToPtr(fileInfo, pInfo, false);

                var data = new WINTRUST_DATA
                {
                    cbStruct           = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice         = 2,  // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE (fast)
                    dwUnionChoice      = 1,  // WTD_CHOICE_FILE
                    pFile              = pInfo,
                    dwStateAction      = 0,  // WTD_STATEACTION_VERIFY (single frame)
                };

                uint result;
                try
                {
                    result = WinVerifyTrust(IntPtr.Zero,
                        WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                }
                finally
                {
                    // DestroyStructure frees the unmanaged path string made by StructureToPtr
                    // before the block itself is freed; the finally block runs both even if the
                    // call throws.
                    Marshal.DestroyStructure(pInfo, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pInfo);
                }

                return result == 0 ? "true" : "false";
            }
            catch { return "unknown"; }
        }

        // ── String helpers ────────────────────────────────────────────────────

        private static string XmlEscape(string s)
        {
            // Null and empty both give an empty string. The ampersand is replaced first so that
            // the entities added afterwards aren't escaped a second time.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;");
        }

        private static string JsonEscape(string s)
        {
            // Null becomes an empty string, which the callers then wrap in quotes.
            if (s == null) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < ' ') sb.AppendFormat("\\u{0:X4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
