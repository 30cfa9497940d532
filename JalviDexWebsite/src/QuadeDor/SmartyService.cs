using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using System.Reflection;
using System.Security.Cryptography;

using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;
using Newtonsoft.Json;
using StringWriter = System.IO.StringWriter;
using System.Configuration;
using JalviDexWebsite.Models;


namespace QuadeDor
{

    public class SmartyService
    {
        public static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static bool doRunService=true;
        internal static string websiteRoot = (Environment.GetEnvironmentVariable("JALVIDEX_BASE_URL") ?? "https://guardian-app.example").TrimEnd('/');

        // Child status problem reports, deduplicated per user (_lastProblemKeyByUser), in-memory only.
        private readonly Dictionary<string, (string key, DateTime at)> _lastProblemKeyByUser = new Dictionary<string, (string, DateTime)>();
        private readonly object _lastProblemReportLock = new object();
        static AllUserSettings allUserSettings = null;
        public static string token = null;
        List<string> current3eyesUsers;
        public static string device_id = null;
        public static string current_user_id = null; // Updated by 3Eyes Server token
        static ZetaIpc.Runtime.Client.IpcClient ipc_client = null; // From service to client

        private ProcessExitMonitor _exitMonitor;
        System.Threading.Thread _thread; 
        static uint versionOfRules = 0;
        private CancellationTokenSource _cts;
        
        
        private ActiveUserDetector _userDetector;
        private SharedUserManager _sharedUserManager;
        private Dictionary<string, ProcessExitMonitor> _childProcessMonitors = new Dictionary<string, ProcessExitMonitor>();
        private Dictionary<string, FileSystemWatcher> _downloadWatchers = new Dictionary<string, FileSystemWatcher>();
        private readonly object _activeChildUsersLock = new object();
        private HashSet<string> _activeChildUsers = new HashSet<string>();
        private readonly Dictionary<string, object> _launchLocks = new Dictionary<string, object>();
        private readonly object _launchLocksLock = new object();
        private readonly Dictionary<string, string> _childToParentUserMap = new Dictionary<string, string>(); // Maps child username -> parent/logged-in username
        private readonly object _userMapLock = new object();

        // AppUpdater scheduling
        private DateTime _lastAppUpdaterRun = DateTime.MinValue;
        private DateTime _lastHeartbeatSent = DateTime.MinValue;
        private DateTime _lastAppUpdaterBootstrapCheck = DateTime.MinValue;
        private string _lastBootstrapState = "not-yet-checked"; // surfaced in the health JSON
        private readonly TimeSpan _appUpdaterBootstrapInterval = TimeSpan.FromSeconds(60); // cheap local version check to heal a crash-looping AppUpdater
        private readonly TimeSpan _heartbeatInterval = TimeSpan.FromHours(1);
        private readonly TimeSpan _appUpdaterInterval = TimeSpan.FromMinutes(30);

        // Periodic re-fetch of `current3eyesUsers` from the server. Needed because
        // the parent device can add/remove child accounts in 3Eyes mid-day, and a
        // child login event then needs to recognize the new child without the
        // service/child being restarted.
        private DateTime _lastUserListRefresh = DateTime.MinValue;
        private readonly TimeSpan _userListRefreshInterval = TimeSpan.FromMinutes(5);
        
        // Child process health monitoring
        private System.Threading.Timer _childProcessHealthTimer;
        private System.Threading.Timer _blacklistProcessMonitorTimer;

        // Child status monitoring and heartbeat
        private System.Threading.Timer _childStatusMonitorTimer;
        private System.Threading.Timer _heartbeatTimer;
        private DateTime _serviceStartTime;

        // Proxy management
        private ProxyManager _proxyManager;

        // Server-Sent Events for real-time blacklist/whitelist updates
        private ServerSentEventsClient _sseClient;


        /// <summary>
        /// Creates an HttpClient that explicitly bypasses any Windows system proxy
        /// registry settings. Use this for the service's own API calls (heartbeat, etc.)
        /// to prevent SYSTEM-level proxy settings from routing traffic through CGNAT proxies
        /// when devices are off-site.
        /// </summary>
        private static HttpClient CreateDirectHttpClient(int timeoutSeconds = 30)
        {
            var handler = new HttpClientHandler
            {
                Proxy = new System.Net.WebProxy(),
                UseProxy = false
            };
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
        }

        // Service diagnostics reporting. Dedupe is DATE-scoped, not connection-scoped:
        // each error type/message is reported at most once per UTC day (startup reports always go through).
        private static readonly System.Collections.Generic.HashSet<string> _reportedServiceErrorsToday = new System.Collections.Generic.HashSet<string>();
        private static string _reportedServiceErrorsDate = "";
        private static readonly object _reportedServiceErrorsLock = new object();

        public static void ReportServiceError(string problemType, string message, bool isStartup = false)
        {
            try
            {
                var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                var dedupeKey = $"{problemType}:{message}";
                lock (_reportedServiceErrorsLock)
                {
                    if (_reportedServiceErrorsDate != today) { _reportedServiceErrorsToday.Clear(); _reportedServiceErrorsDate = today; }
                    if (!_reportedServiceErrorsToday.Add(dedupeKey) && !isStartup) return;
                }

                var payload = new
                {
                    deviceId = device_id ?? ComputerIdentifier.GetUniqueComputerId(),
                    machineName = Environment.MachineName,
                    timestamp = DateTime.UtcNow.ToString("o"),
                    source = "QuadeDor",
                    problemType = problemType,
                    message = message,
                    serviceVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                var url = websiteRoot + "/api/ReportChildStatusProblem";
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        using (var c = CreateDirectHttpClient(10))
                        {
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var resp = c.PostAsync(url, content).Result;
                            Logger.Info($"Reported service error to server ({problemType}): {resp.StatusCode}");
                        }
                    }
                    catch (Exception ex) { Logger.Debug("Failed to report service error to server: " + ex.Message); }
                });
            }
            catch (Exception ex) { Logger.Debug("Error in ReportServiceError: " + ex.Message); }
        }



        public SmartyService()
        {
            _thread = new Thread(DoWorkAsync);
        }
        

        public void Start()
        {
            _thread.Start();
        }
        private int _bootstrapDeferCount = 0; // consecutive deferrals while AppUpdater is running; used to detect a stall

        private void InstallPendingAppUpdaterPayload()
        {
            // The service only upgrades AppUpdater — it is the one binary that cannot be self-updated
            // reliably (a running process can swap its own exe via the updater's temporary rename, but the
            // installer tears the old files down at uninstall before writing new ones, so self-update raced
            // and left new DLLs paired with the old exe). The service is a system
            // service and CAN replace the file. Runs continuously (not once) so it heals:
            //   - still-broken install (fresh install predating the payload): catches up on first start;
            //   - earlier deferral: a crash-looping AppUpdater wins a race, so retry until truly idle;
            //   - reboot mid-update: if we copy while the updater is still writing, the next start heals it;
            //   - manual copy mistake: an older payload is not pushed over a newer installed AppUpdater.
            try
            {
                var serviceDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(serviceDir)) return;

                var payloadDir = Path.Combine(serviceDir, "AppUpdaterPayload");
                var payloadExe = Path.Combine(payloadDir, "AppUpdater.exe");
                if (!File.Exists(payloadExe)) { _lastBootstrapState = "no-payload-shipped"; return; } // genuinely nothing to do (manual/legacy install)

                var programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
                var appUpdateDir = Path.Combine(programFiles, "JalviDex", "AppUpdate");
                var installedExe = Path.Combine(appUpdateDir, "AppUpdater.exe");

                var payloadVer = TryFileVersion(payloadExe);
                var installedVer = File.Exists(installedExe) ? TryFileVersion(installedExe) : new Version(0, 0, 0, 0);
                if (payloadVer == null) { _lastBootstrapState = "payload-version-unreadable"; return; }
                if (installedVer != null && installedVer >= payloadVer) { _lastBootstrapState = "up-to-date:" + installedVer; _bootstrapDeferCount = 0; Logger.Debug($"🔧 APPUPDATER BOOTSTRAP: installed {installedVer} >= payload {payloadVer} — nothing to do"); return; }

                if (Process.GetProcessesByName("AppUpdater").Length > 0)
                {
                    _bootstrapDeferCount++;
                    _lastBootstrapState = "deferred-updater-running:x" + _bootstrapDeferCount;
                    if (_bootstrapDeferCount == 10) ReportServiceError("appupdater_bootstrap_stuck", "AppUpdater bootstrap deferred 10 consecutive times - updater appears to always be running");
                    Logger.Info("🔧 APPUPDATER BOOTSTRAP: AppUpdater is running — will retry shortly");
                    return;
                }

                Logger.Warn($"🔧 APPUPDATER BOOTSTRAP: replacing AppUpdater {installedVer} with {payloadVer} " +
                            "(AppUpdater self-update is unreliable — see InstallPendingAppUpdaterPayload)");
                Directory.CreateDirectory(appUpdateDir);
                int copied = 0;
                foreach (var src in Directory.GetFiles(payloadDir, "*", SearchOption.AllDirectories))
                {
                    var rel = src.Substring(payloadDir.Length).TrimStart('\\', '/');
                    var dest = Path.Combine(appUpdateDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    try { File.Copy(src, dest, true); copied++; }
                    catch (Exception fileEx) { Logger.Warn($"🔧 APPUPDATER BOOTSTRAP: could not copy {rel}: {fileEx.Message}"); }
                }
                var newVer = TryFileVersion(installedExe);
                _lastBootstrapState = "installed:" + installedVer + "->" + newVer;
                _bootstrapDeferCount = 0;
                Logger.Info($"🔧 APPUPDATER BOOTSTRAP: copied {copied} file(s); AppUpdater is now {newVer}");
                ReportServiceError("appupdater_bootstrapped", $"AppUpdater upgraded {installedVer} -> {newVer} from service payload");
            }
            catch (Exception ex)
            {
                Logger.Error("InstallPendingAppUpdaterPayload failed: " + ex.Message);
            }
        }


        private static Version TryFileVersion(string path)
        {
            try
            {
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
                return string.IsNullOrEmpty(fileVersion) ? null : new Version(fileVersion);
            }
            catch { return null; }
        }

        /// <summary>
        /// Boot-time backstop: a crashed proxy must be restarted by the service. If an active child
        /// has no 3EyesProxy.exe running under their account at startup, start one.
        /// </summary>
        private void VerifyProxyHealthForActiveChildren()
        {
            try
            {
                List<string> activeUsers;
                lock (_activeChildUsersLock) { activeUsers = _activeChildUsers.ToList(); }
                if (activeUsers.Count == 0) { Logger.Debug("🔌 PROXY VERIFY: no active child users yet — nothing to check"); return; }

                foreach (var cleanUsername in activeUsers)
                {
                    try
                    {
                        if (Is3EyesProxyRunningForUser(cleanUsername)) { Logger.Info($"🔌 PROXY VERIFY: 3EyesProxy already running for '{cleanUsername}' — ok"); continue; }
                        Logger.Warn($"🔌 PROXY VERIFY: 3EyesProxy NOT running for '{cleanUsername}' — restarting (likely died during an update window)");
                        _proxyManager?.StartProxy(cleanUsername, cleanUsername, Environment.MachineName);
                        ReportServiceError("proxy_restarted_after_update", "3EyesProxy was not running for '" + cleanUsername + "' at service startup; restarted");
                    }
                    catch (Exception ueEx) { Logger.Error($"🔌 PROXY VERIFY: failed for '{cleanUsername}': " + ueEx.Message); }
                }
            }
            catch (Exception ex) { Logger.Error("VerifyProxyHealthForActiveChildren: " + ex.Message); }
        }

        private void SendHeartbeatIfDue(bool force)
        {
            try
            {
                if (!force && (DateTime.UtcNow - _lastHeartbeatSent) < _heartbeatInterval) return;
                _lastHeartbeatSent = DateTime.UtcNow;

                // Fire-and-forget; do not await inside the worker loop.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var apiBase = websiteRoot ?? "https://guardian-app.example";
                        // Use the same endpoint the server already accepts for problem reports
                        var url = apiBase.TrimEnd('/') + "/api/ReportChildStatusProblem";

                        var health = BuildHealthJson();

                        var body = "{" +
                                    "\"source\":\"QuadeDor\"," +
                                    "\"deviceId\":\"" + JsonEscape(device_id ?? Environment.MachineName) + "\"," +
                                    "\"username\":\"" + JsonEscape(Environment.UserName) + "\"," +
                                    "\"machineName\":\"" + JsonEscape(Environment.MachineName) + "\"," +
                                    "\"osVersion\":\"" + JsonEscape(Environment.OSVersion.VersionString) + "\"," +
                                    "\"problemType\":\"" + (force ? "startup" : "heartbeat") + "\"," +
                                    "\"timestamp\":\"" + DateTime.UtcNow.ToString("o") + "\"," +
                                    "\"message\":\"" + (force ? "service started" : "hourly heartbeat") + "\"," +
                                    "\"healthJson\":\"" + JsonEscape(health) + "\"" +
                                    "}";

                        using (var handler = new HttpClientHandler { UseProxy = false, Proxy = null })
                        using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
                        using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                        {
                            var resp = await client.PostAsync(url, content);
                            Logger.Info($"💓 HEARTBEAT: POST /api/ReportChildStatusProblem → {(int)resp.StatusCode} {resp.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("💓 HEARTBEAT: failed: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Warn("SendHeartbeatIfDue outer: " + ex.Message);
            }
        }

        /// <summary>
        /// Build the structured health blob sent with every heartbeat.
        /// All fields are best-effort; failures fall back to default values.
        /// </summary>
        private string BuildHealthJson()
        {
            var programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
            var installRoot = Path.Combine(programFiles, "JalviDex");

            // Components to inspect: (DirName, ExeName, ProcessNameNoExt)
            var comps = new[] {
                ("Service",         "QuadeDor.exe", "QuadeDor"),
                ("CysaRia",  "CysaRia.exe",   "CysaRia"),
                ("Manager",         "JalviDexManager.exe", "JalviDexManager"),
                ("AppUpdate",       "AppUpdater.exe",       "AppUpdater"),
                ("Chat",            "3EyesChat.exe",        "3EyesChat")
            };

            var sb = new StringBuilder(4096);
            sb.Append('{');

            // 1. Self identification
            sb.Append("\"reporter\":\"QuadeDor\",");
            sb.Append("\"machineName\":\"").Append(JsonEscape(Environment.MachineName)).Append("\",");
            sb.Append("\"os\":\"").Append(JsonEscape(Environment.OSVersion.VersionString)).Append("\",");
            sb.Append("\"timestamp\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\",");
            sb.Append("\"uptimeMinutes\":").Append(SafeUptimeMinutes()).Append(',');
            sb.Append("\"serviceStartMode\":\"").Append(JsonEscape(SafeServiceStartMode())).Append("\",");
            sb.Append("\"installRoot\":\"").Append(JsonEscape(installRoot)).Append("\",");

            // 2. Per-component snapshot
            sb.Append("\"components\":[");
            bool firstComp = true;
            foreach (var comp in comps)
            {
                if (!firstComp) sb.Append(',');
                firstComp = false;

                var dir = Path.Combine(installRoot, comp.Item1);
                var exePath = Path.Combine(dir, comp.Item2);
                var present = File.Exists(exePath);

                string version = "not-installed";
                string sha = "";
                long size = 0;
                int fileCount = 0;
                string signed = "n/a";

                if (present)
                {
                    try { version = FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? "unknown"; }
                    catch { version = "error-reading"; }
                    try { size = new FileInfo(exePath).Length; } catch {}
                    sha = SafeSha256Short(exePath);
                    signed = SafeIsSigned(exePath);
                }
                try { fileCount = Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length : 0; }
                catch { fileCount = -1; }

                // Processes by name.
                int pid = 0;
                int runningCount = 0;
                try
                {
                    var procs = Process.GetProcessesByName(comp.Item3);
                    runningCount = procs.Length;
                    if (procs.Length > 0) pid = procs[0].Id;
                    foreach (var p in procs) { try { p.Dispose(); } catch {} }
                }
                catch { runningCount = -1; }

                sb.Append('{')
                  .Append("\"name\":\"").Append(JsonEscape(comp.Item1)).Append("\",")
                  .Append("\"version\":\"").Append(JsonEscape(version)).Append("\",")
                  .Append("\"installed\":").Append(present ? "true" : "false").Append(',')
                  .Append("\"sha256\":\"").Append(JsonEscape(sha)).Append("\",")
                  .Append("\"sizeBytes\":").Append(size).Append(',')
                  .Append("\"fileCount\":").Append(fileCount).Append(',')
                  .Append("\"signed\":\"").Append(JsonEscape(signed)).Append("\",")
                  .Append("\"running\":").Append(runningCount > 0 ? "true" : "false").Append(',')
                  .Append("\"processCount\":").Append(runningCount).Append(',')
                  .Append("\"pid\":").Append(pid)
                  .Append('}');
            }
            sb.Append("],");

            // 3. Duplicate detection — per-user counts of child-spawned tools
            sb.Append("\"duplicatesByUser\":[");
            bool firstDup = true;
            foreach (var procName in new[] { "CysaRia", "3EyesChat", "3EyesProxy" })
            {
                var groups = CountProcessesByOwner(procName);
                foreach (var kv in groups)
                {
                    if (kv.Value < 2) continue;
                    if (!firstDup) sb.Append(',');
                    firstDup = false;
                    sb.Append('{')
                      .Append("\"process\":\"").Append(JsonEscape(procName)).Append("\",")
                      .Append("\"user\":\"").Append(JsonEscape(kv.Key)).Append("\",")
                      .Append("\"count\":").Append(kv.Value)
                      .Append('}');
                }
            }
            sb.Append("],");

            // 4. Updater leftovers
            sb.Append("\"staleBakFiles\":").Append(CountStaleBak(installRoot)).Append(',');
            sb.Append("\"phantomDirs\":[");
            bool firstPh = true;
            foreach (var legacy in new[] { "QuadeDor", "JalviDexManager", "AppUpdater" })
            {
                var p = Path.Combine(installRoot, legacy);
                if (!Directory.Exists(p)) continue;
                if (!firstPh) sb.Append(',');
                firstPh = false;
                sb.Append('"').Append(JsonEscape(legacy)).Append('"');
            }
            sb.Append("],");
            sb.Append("\"updateMarkerPresent\":").Append(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes", "update-in-progress.lock")) ? "true" : "false").Append(',');
            sb.Append("\"appUpdaterBootstrap\":\"").Append(JsonEscape(_lastBootstrapState ?? "unknown")).Append("\",");
            sb.Append("\"lastAppUpdaterRunUtc\":\"").Append(_lastAppUpdaterRun == DateTime.MinValue ? "" : _lastAppUpdaterRun.ToUniversalTime().ToString("o")).Append("\",");
            sb.Append("\"proxyByUser\":[");
            bool firstP = true;
            try
            {
                List<string> users;
                lock (_activeChildUsersLock) { users = _activeChildUsers.ToList(); }
                foreach (var u in users)
                { if (!firstP) sb.Append(','); firstP = false; sb.Append('{').Append("\"user\":\"").Append(JsonEscape(u)).Append("\",").Append("\"proxyRunning\":").Append(Is3EyesProxyRunningForUser(u) ? "true" : "false").Append(',').Append("\"proxyEnabledInRegistry\":").Append(ProxyEnabledForUser(u)).Append('}'); }
            }
            catch { }
            sb.Append("],");
            sb.Append("\"diskFreeGB\":").Append(SafeDiskFreeGB(installRoot).ToString("F1")).Append(',');
            sb.Append("\"recentErrors\":").Append(RecentLogErrorsJson(24));

            sb.Append('}');
            return sb.ToString();
        }

        // Collects the most recent ERROR/WARN/FATAL lines from the service's own NLog file
        // (newest-first scan of the last 256 KB, duplicates collapsed, lines that look like secrets skipped)
        // and returns them as a JSON array for the heartbeat. Best-effort and non-throwing: any failure
        // returns an empty array.
        private static string RecentLogErrorsJson(int maxLines)
        {
            try
            {
                var fileTargets = NLog.LogManager.Configuration?.AllTargets?.OfType<NLog.Targets.FileTarget>();
                var fileTarget = fileTargets?.FirstOrDefault();
                if (fileTarget == null) return "[]";
                string filePath = fileTarget.FileName.Render(NLog.LogEventInfo.CreateNullEvent());
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return "[]";

                const long tailBytes = 256L * 1024;
                string text;
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long fileLen = fs.Length;
                    long start = Math.Max(0L, fileLen - tailBytes);
                    fs.Seek(start, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, Encoding.UTF8)) text = sr.ReadToEnd();
                }

                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var picked = new List<string>();
                var lines = text.Split('\n');
                for (int i = lines.Length - 1; i >= 0 && picked.Count < maxLines; i--)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0) continue;
                    if (line.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) < 0
                        && line.IndexOf("WARN", StringComparison.OrdinalIgnoreCase) < 0
                        && line.IndexOf("FATAL", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (LooksLikeSecret(line)) continue;
                    if (line.Length > 400) line = line.Substring(0, 400) + "...";
                    string norm = line.Length > 24 ? line.Substring(24) : line;
                    if (!seen.Add(norm)) continue; // identical error-class collapses to one entry
                    picked.Add(line);
                }
                picked.Reverse(); // chronological for readability

                var sb = new StringBuilder(1024);
                sb.Append('[');
                for (int i = 0; i < picked.Count; i++) { if (i > 0) sb.Append(','); sb.Append('"').Append(JsonEscape(picked[i])).Append('"'); }
                sb.Append(']');
                return sb.ToString();
            }
            catch { return "[]"; }
        }

        private static bool LooksLikeSecret(string line)
        {
            string[] needles = { "password", "pwd=", "secret", "token=", "apikey", "api_key", "authorization" };
            foreach (var n in needles) if (line.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string SafeSha256Short(string path)
        {
            // 16-hex-char prefix is enough to detect mismatches without bloating payloads.
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    var hash = sha.ComputeHash(fs);
                    var sb = new StringBuilder(16);
                    for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        private static string SafeIsSigned(string path)
        {
            try
            {
                var cert = X509Certificate.CreateFromSignedFile(path);
                return cert != null ? "true" : "false";
            }
            catch (CryptographicException) { return "false"; }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Find all running instances of a process and group them by owner username.
        /// Returns dictionary: username → count.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, int> CountProcessesByOwner(string procName)
        {
            var result = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var procs = Process.GetProcessesByName(procName);
                foreach (var p in procs)
                {
                    try
                    {
                        string owner = "unknown";
                        // WMI query for owner — same approach the main code uses elsewhere in this file.
                        using (var search = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + p.Id))
                        {
                            foreach (ManagementObject mo in search.Get())
                            {
                                using (mo)
                                {
                                    string[] argList = new string[] { string.Empty, string.Empty };
                                    int retVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                                    if (retVal == 0) owner = argList[0];
                                    break;
                                }
                            }
                        }
                        if (result.ContainsKey(owner)) result[owner]++; else result[owner] = 1;
                    }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Recursively count leftover .bak files from the updater's idempotency-with-backup pattern.
        /// These should never persist after a successful update — if they do, something went wrong
        /// in the post-copy verify/cleanup pass.
        /// </summary>
        private static int CountStaleBak(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return 0;
                return Directory.GetFiles(root, "*.bak", SearchOption.AllDirectories).Length;
            }
            catch { return -1; }
        }

        private static string ProxyEnabledForUser(string username)
        {
            try
            {
                NTAccount acct = new NTAccount(username);
                string sid = ((SecurityIdentifier)acct.Translate(typeof(SecurityIdentifier))).Value;
                using (var hku = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                using (var internetSettings = hku.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (internetSettings == null) return "\"hive-not-loaded\"";
                    var v = internetSettings.GetValue("ProxyEnable");
                    return v == null ? "0" : Convert.ToInt32(v).ToString();
                }
            }
            catch { return "\"unknown\""; }
        }

        private static long SafeUptimeMinutes()
        {
            try
            {
                // Win32_OperatingSystem.LastBootUpTime gives the boot time.
                using (var s = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in s.Get())
                    {
                        using (os)
                        {
                            var bootStr = os["LastBootUpTime"].ToString();
                            var boot = ManagementDateTimeConverter.ToDateTime(bootStr);
                            var span = DateTime.Now - boot;
                            return (long)span.TotalMinutes;
                        }
                    }
                }
            }
            catch { }
            return -1;
        }

        private static string SafeServiceStartMode()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT StartMode FROM Win32_Service WHERE Name='QuadeDor'"))
                {
                    foreach (ManagementObject svc in s.Get())
                    {
                        using (svc) return svc["StartMode"]?.ToString() ?? "unknown";
                    }
                }
            }
            catch { }
            return "unknown";
        }

        private static double SafeDiskFreeGB(string anyPath)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(anyPath)));
                return Math.Round(drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0, 1);
            }
            catch { return -1; }
        }

        private static int SafeCountProc(string name)
        {
            try { var p = Process.GetProcessesByName(name); int n = p.Length; foreach (var x in p) { try { x.Dispose(); } catch {} } return n; }
            catch { return -1; }
        }

        private static string JsonEscape(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:X4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }


        public void Stop()
        {
            try
            {
                doRunService = false;
                
                Logger.Info("Stopping service and cleaning up resources...");
                
                // Stop child process health monitoring
                StopChildProcessHealthMonitoring();

                // Stop blacklisted process monitoring
                StopBlacklistProcessMonitoring();

                // Stop child status and heartbeat monitoring
                StopChildStatusMonitoring();
                
                // Stop and dispose the user session detector
                _userDetector?.StopMonitoring();
                _userDetector?.Dispose();
                _userDetector = null;
                
                // Stop proxy manager
                try
                {
                    _proxyManager?.Dispose();
                    Logger.Info("✅ PROXY MANAGER: Disposed successfully");
                }
                catch (Exception proxyEx)
                {
                    Logger.Error($"⚠️ PROXY MANAGER: Error during disposal: {proxyEx.Message}");
                }
                
                // Dispose shared user manager
                _sharedUserManager?.Dispose();
                _sharedUserManager = null;
                
                // Dispose all download watchers
                foreach (var watcher in _downloadWatchers.Values)
                {
                    try
                    {
                        watcher.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error stopping download watcher: " + ex.Message);
                    }
                }
                _downloadWatchers.Clear();
                
                // Dispose all child process monitors
                foreach (var monitor in _childProcessMonitors.Values)
                {
                    try
                    {
                        monitor.StopMonitoring();
                        monitor.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error stopping child process monitor: " + ex.Message);
                    }
                }
                _childProcessMonitors.Clear();
                
                _exitMonitor?.StopMonitoring();
                _exitMonitor?.Dispose();
                _exitMonitor = null;
            }
            catch (Exception ex)
            {
                Logger.Error("Error during service stop cleanup: " + ex.Message);
            }
            
            try
            {
                _thread.Abort();
            }
            catch (Exception ex)
            {
                Logger.Error("Error stopping thread: " + ex.Message);
            }
            finally
            {
                Logger.Info("Service stopped and resources cleaned up.");
            }
        }
        async void DoWorkAsync()
        {
            try
            {
                Logger.Debug("Starting doWork() ..");

                // Remove any system proxy left behind before any child can be launched or reconciled.
                WindowsProxyByRegistry.RemoveSystemProxy();

                // Initialize shared user manager FIRST
                _sharedUserManager = new SharedUserManager("shared_users.json");
                _sharedUserManager.UsersUpdated += OnSharedUsersUpdated;
                
                device_id = ComputerIdentifier.GetUniqueComputerId();
                PersistSharedDeviceId(device_id);
                Logger.Debug("Got device id:" + device_id);

                ulong i = 0;
                int sleepTimeMultiplier = 1;

                var user_id = ConfigurationManager.AppSettings["uid"];
                if (string.IsNullOrWhiteSpace(user_id)) { Logger.Error("---------- ERROR --> EMPTY USER ID ------"); }

                Logger.Debug("DoWorkAsync() Getting registry token ");
                token = JalviDexRegistry.GetRegistryValueForAllUsers("3eyes");

                ipc_client = new ZetaIpc.Runtime.Client.IpcClient();
                ipc_client.Initialize(12000, 0, (Encoding)null);

                // Set 3Eyes as the default homepage
                SetHomepage();

                Logger.Debug("DoWorkAsync() Got all user settings from server. ");

                Logger.Debug("DoWorkAsync() Created proxy settings in registry");


                // Load cached data for offline operation
                current3eyesUsers = LoadUsersCache();
                Logger.Info($"DoWorkAsync() Loaded {current3eyesUsers?.Count ?? 0} users from cache: {string.Join(",", current3eyesUsers ?? new List<string>())}");
                
                // Load cached settings for offline operation
                allUserSettings = LoadSettingsCache();
                if (allUserSettings != null)
                {
                    Logger.Info($"DoWorkAsync() Loaded settings from cache for offline operation");
                }
                else
                {
                    Logger.Info($"DoWorkAsync() No cached settings found - will fetch from server");
                }

                // Load AppUpdater schedule
                _lastAppUpdaterRun = LoadAppUpdaterLastRun();
                Logger.Info($"DoWorkAsync() Loaded AppUpdater last run time: {_lastAppUpdaterRun:yyyy-MM-dd HH:mm:ss}");
                
                // Ensure trigger directory has write permissions for Users
                EnsureTriggerDirectoryPermissions();

                // Fetch fresh users from API — MUST run in background so we don't block
                // the worker loop.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var apiUsers = await Get3EyesUsers();
                        current3eyesUsers = apiUsers;
                        Logger.Info($"DoWorkAsync() Updated {apiUsers?.Count ?? 0} users from API: {string.Join(",", apiUsers ?? new List<string>())}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"DoWorkAsync() Error updating users from API: {ex.Message}");
                    }
                });

                // SERVICE USER MONITORING:
                // - Service detects child login → Starts 3Eyes proxy and CysaRia for the child
                // - Service detects child logout → Stops the 3Eyes proxy
                StartMonitoringUserSessions();

                // Start continuous CysaRia.exe health monitoring
                StartChildProcessHealthMonitoring();

                // Start continuous blacklisted process monitoring
                StartBlacklistProcessMonitoring();

                // Start child status monitoring and heartbeat reporting
                StartChildStatusMonitoring();

                // Service-alive + diagnostic heartbeat (fire-and-forget, hourly).
                // Sent immediately on service start, then every _heartbeatInterval.
                SendHeartbeatIfDue(force: true);

                // Self-heal AppUpdater FIRST (de-wedges a crash-looping updater so the post-update pipeline runs).
                InstallPendingAppUpdaterPayload();

                // Boot-time proxy backstop: a proxy that crashed would stay dead until the
                // child user next logs in. Restart it now if needed.
                VerifyProxyHealthForActiveChildren();

                while (doRunService)
                {
                    try
                    {
                        if ((DateTime.UtcNow - _lastAppUpdaterBootstrapCheck) > _appUpdaterBootstrapInterval)
                        {
                            _lastAppUpdaterBootstrapCheck = DateTime.UtcNow;
                            InstallPendingAppUpdaterPayload();
                        }


                        // Check and launch AppUpdater on schedule
                        CheckAndLaunchAppUpdater();
                        
                        // Check for forced update trigger from server
                        CheckForUpdateTrigger();

                        // Periodic heartbeat (no-op until _heartbeatInterval has elapsed)
                        SendHeartbeatIfDue(force: false);

                        // Keep current3eyesUsers in sync with the server so a parent who
                        // adds a new child mid-day doesn't get that child silently rejected
                        // at login.
                        RefreshUserListIfNeeded();

                        var userSettings = CallLongPollingApi(websiteRoot, token, CancellationToken.None);
                        if (userSettings != null)
                        {
                            Logger.Debug($"Got server settings from long polling. Blacklist has {userSettings.blacklists.Count} items");
                            allUserSettings = userSettings;
                            
                            // Save to cache for offline operation
                            SaveSettingsCache(userSettings);
                        }
                        
                        Thread.Sleep(60000 * sleepTimeMultiplier);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"DoWork() exception loop:{i} msg[{ex.Message}] stack[{ex.StackTrace}]");
                    }

                    i++;
                    System.Threading.Thread.Sleep(1000);
                }

                Logger.Debug("Closing service ");
            }
            catch (Exception ex)
            {
                Logger.Error("DoWork() main exception msg[" + ex.Message + "] stack[" + ex.StackTrace + "]");
            }
        }



        private void StartMonitoringUserSessions()
        {
            try
            {
                // Initialize active user detection
                _userDetector = new ActiveUserDetector();
                _userDetector.UserLoggedIn += HandleUserLogin;
                _userDetector.UserLoggedOut += HandleUserLogout;

                // Start monitoring using new detection method
                _userDetector.StartMonitoring(500); // Check every 0.5 second

                Logger.Info("🚀 ACTIVE USER DETECTION: Service started monitoring actual console user login/logout events");
                
                // Initialize proxy management
                try
                {
                    _proxyManager = new ProxyManager();
                    Logger.Info("✅ PROXY MANAGER: Initialized successfully");
                }
                catch (Exception proxyEx)
                {
                    Logger.Error($"⚠️ PROXY MANAGER: Failed to initialize: {proxyEx.Message}");
                }
            }
            catch (Exception ex)
            {
                // Log the critical error and stop the service
                Logger.Error($"❌ FATAL ERROR during user detection startup: {ex.Message}\n{ex.StackTrace}");
                
                // Clean up any partially initialized resources
                _userDetector?.Dispose();
                _userDetector = null;
                
                Stop();
            }
        }

        /// <summary>
        /// Checks if a user can have the proxy running for them.
        /// Returns true only if the user is in the current3eyesUsers list.
        /// </summary>
        public bool CanRunProxyForUser(string cleanUsername)
        {
            if (current3eyesUsers != null && current3eyesUsers.Any(x => x.ToLower() == cleanUsername.ToLower()))
            {
                return true;
            }
            
            return false;
        }

        private void HandleUserLogin(string username)
        {
            Logger.Info($"🔑 USER LOGIN: {username} logged into the console at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            try
            {
                string cleanUsername = username;

                // Track 3Eyes users: download monitoring and login notification
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        bool canTrack = await CanTrackCurrentUser(cleanUsername);
                        if (canTrack)
                        {
                            Logger.Debug($"User {cleanUsername} is a 3Eyes user - process monitoring will be handled by CysaRia");
                            StartMonitoringUserDownloads(username, cleanUsername);
                            NotifyApiUserStatusChange(username, "login");
                        }
                        else
                        {
                            Logger.Debug($"User {cleanUsername} is not a 3Eyes user - skipping monitoring");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error checking if user {cleanUsername} can be tracked: {ex.Message}");
                    }
                });

                // Check if this is a child user that needs CysaRia.exe
                if (current3eyesUsers != null && current3eyesUsers.Any(x => x.ToLower() == cleanUsername.ToLower()))
                {
                    Logger.Info($"👶 CHILD USER LOGIN: {cleanUsername} is a 3Eyes child user - immediate launch initiated");

                    // Start blacklist filtering IMMEDIATELY for child users — bypass all delays

                    // 1. Start 3Eyes proxy for child user immediately
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            string deviceId = Environment.MachineName;
                            bool proxyStarted = _proxyManager?.StartProxy(cleanUsername, cleanUsername, deviceId) ?? false;
                            
                            if (proxyStarted)
                            {
                                Logger.Info($"🌐 PROXY: Successfully started 3Eyes Proxy for child user '{cleanUsername}'");
                                
                                // Set up Windows proxy settings
                                try
                                {
                                    WindowsProxyByRegistry.CreateProxySettingsInWindowsRegistry(8080); // Windows proxy on port 8080
                                    Logger.Info("✅ PROXY: Windows system proxy configured for port 8080");
                                }
                                catch (Exception proxyEx)
                                {
                                    Logger.Error($"⚠️ PROXY: Failed to set Windows proxy settings: {proxyEx.Message}");
                                }
                                
                                // Start SSE connection for real-time updates after proxy is active
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Stop existing SSE connection if any
                                        if (_sseClient != null)
                                        {
                                            Logger.Info($"📡 SSE: Stopping existing SSE connection...");
                                            await _sseClient.StopAsync();
                                            _sseClient.Dispose();
                                            _sseClient = null;
                                        }
                                        
                                        // Start new SSE connection for child user login (encode userId and deviceId)
                                        var sseUrl = $"{websiteRoot}/api/notifications/sse-direct?userId={Uri.EscapeDataString(cleanUsername)}&deviceId={Uri.EscapeDataString(deviceId)}";
                                        
                                        _sseClient = new ServerSentEventsClient(sseUrl, TimeSpan.FromMinutes(30));
                                        _sseClient.EventReceived += OnSseEventReceived;
                                        _sseClient.ConnectionOpened += OnSseConnectionOpened;
                                        _sseClient.ConnectionClosed += OnSseConnectionClosed;
                                        _sseClient.ConnectionError += OnSseConnectionError;
                                        
                                        await _sseClient.StartAsync();
                                        Logger.Info($"📡 SSE: Started SSE connection for user '{cleanUsername}'");
                                    }
                                    catch (Exception sseEx)
                                    {
                                        Logger.Error($"❌ SSE: Failed to start SSE connection: {sseEx.Message}");
                                    }
                                });
                            }
                            else
                            {
                                Logger.Warn($"⚠️ PROXY: Failed to start proxy for child user '{cleanUsername}'");
                            }
                        }
                        catch (Exception proxyEx)
                        {
                            Logger.Error($"❌ PROXY: Error starting proxy for '{cleanUsername}': {proxyEx.Message}");
                        }
                    });
                    
                    // 2. Add to active child users tracking immediately
                    lock (_activeChildUsersLock)
                    {
                        _activeChildUsers.Add(cleanUsername.ToLower());
                        Logger.Debug($"Added child user '{cleanUsername}' to active child users. Total: {_activeChildUsers.Count}");
                    }
                    
                    // 3. Launch CysaRia.exe IMMEDIATELY with zero delay - CHILD PRIORITY PATH
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            Logger.Info($"🚀 IMMEDIATE LAUNCH: Starting CysaRia for '{cleanUsername}' without delay");
                            // Call directly without session readiness check for maximum speed
                            StartCysaRiaWithRetry(cleanUsername, cleanUsername);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Error in immediate launch for '{cleanUsername}': {ex.Message}");
                        }
                    });
                }
                else
                {
                    // Children frequently log in while offline, or while the cached
                    // list hasn't caught up to a parent's mid-day addition. Fetch fresh
                    // from the server before rejecting so we don't silently miss real
                    // children.
                    Logger.Info($"User '{cleanUsername}' not in cached user list — fetching latest from server to confirm");
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            var apiUsers = await Get3EyesUsers();
                            if (apiUsers != null)
                            {
                                current3eyesUsers = apiUsers;
                                _lastUserListRefresh = DateTime.Now;
                            }
                            // The case of the username in the OS event and the case in the
                            // Users API can differ, so do a case-insensitive compare.
                            if (current3eyesUsers != null && current3eyesUsers.Any(x => x.ToLower() == cleanUsername.ToLower()))
                            {
                                Logger.Info($"👶 CHILD USER LOGIN (after refresh): {cleanUsername} confirmed as 3Eyes child user — launching CysaRia");
                                lock (_activeChildUsersLock)
                                {
                                    _activeChildUsers.Add(cleanUsername.ToLower());
                                }
                                // Proxy: start if not already running
                                try
                                {
                                    string deviceIdNow = Environment.MachineName;
                                    _proxyManager?.StartProxy(cleanUsername, cleanUsername, deviceIdNow);
                                }
                                catch (Exception proxyEx) { Logger.Error($"Proxy start failed for {cleanUsername}: {proxyEx.Message}"); }
                                StartCysaRiaWithRetry(cleanUsername, cleanUsername);
                            }
                            else
                            {
                                Logger.Debug($"User '{cleanUsername}' is not a 3Eyes child user (confirmed after server refresh) — skipping");
                            }
                        }
                        catch (Exception refreshEx)
                        {
                            Logger.Error($"Error refreshing user list for {cleanUsername}: {refreshEx.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error handling login for {username}: {ex.Message}", EventLogEntryType.Error);
            }
        }

        private void HandleUserLogout(string username)
        {
            Logger.Info($"🚪 USER LOGOUT: {username} logged out from the console at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            try
            {
                string cleanUsername = username;
                
                // Stop 3Eyes Proxy when an active child user logs out
                lock (_activeChildUsersLock)
                {
                    if (_activeChildUsers.Remove(cleanUsername.ToLower()))
                    {
                        Logger.Info($"👶 CHILD USER LOGOUT: Removed child user '{cleanUsername}' from active tracking. Total: {_activeChildUsers.Count}");
                        // Stop proxy and remove Windows proxy settings
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                bool proxyStopped = _proxyManager?.StopProxy() ?? false;
                                if (proxyStopped)
                                {
                                    Logger.Info($"🛑 PROXY: Proxy stopped for child user '{cleanUsername}', removing Windows proxy settings");
                                    WindowsProxyByRegistry.RemoveSystemProxy();
                                }
                                else
                                {
                                    Logger.Debug($"🛑 PROXY: Proxy was not running");
                                }
                                
                                // Stop SSE connection when child user logs out
                                if (_sseClient != null)
                                {
                                    try
                                    {
                                        Logger.Info($"📡 SSE: Stopping SSE connection for user '{cleanUsername}'");
                                        await _sseClient.StopAsync();
                                        _sseClient.Dispose();
                                        _sseClient = null;
                                        Logger.Info($"✅ SSE: SSE connection stopped and disposed");
                                    }
                                    catch (Exception sseEx)
                                    {
                                        Logger.Error($"❌ SSE: Error stopping SSE connection: {sseEx.Message}");
                                    }
                                }
                            }
                            catch (Exception proxyEx)
                            {
                                Logger.Error($"❌ PROXY: Error stopping proxy for '{cleanUsername}': {proxyEx.Message}");
                            }
                        });
                        
                        // Also kill any lingering CysaRia.exe processes for this child user
                        TerminateCysaRiaForUser(cleanUsername);
                    }
                }
                
                // Clean up launch lock for logged-out user
                lock (_launchLocksLock)
                {
                    if (_launchLocks.Remove(cleanUsername.ToLower()))
                    {
                        Logger.Debug($"🧹 CLEANUP: Removed launch lock for user '{cleanUsername}'");
                    }
                }
                
                // Stop monitoring downloads for this user
                if (_downloadWatchers.ContainsKey(username))
                {
                    _downloadWatchers[username].Dispose();
                    _downloadWatchers.Remove(username);
                    Logger.Debug($"Stopped download monitoring for user: {username}");
                }
                
                // Stop monitoring CysaRia.exe for this user
                if (_childProcessMonitors.ContainsKey(username))
                {
                    _childProcessMonitors[username].StopMonitoring();
                    _childProcessMonitors[username].Dispose();
                    _childProcessMonitors.Remove(username);
                    Logger.Debug($"Stopped CysaRia process monitoring for user: {username}");
                }

                // Notify API about user logout
                NotifyApiUserStatusChange(username, "logout");

                // Clear current_user_id if this user was the one currently attached.
                var logoutComputerUser = allUserSettings?.computerUsers?.FirstOrDefault(u => username.EndsWith("\\" + u.computer_username, StringComparison.OrdinalIgnoreCase));
                if (logoutComputerUser != null && current_user_id == logoutComputerUser.jalvidex_user_id)
                {
                    current_user_id = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error handling logout for {username}: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Terminates CysaRia.exe process for a specific child user
        /// </summary>
        /// <param name="cleanUsername">Clean username (without domain)</param>
        private void TerminateCysaRiaForUser(string cleanUsername)
        {
            try
            {
                Logger.Info($"🔄 TERMINATE REQUEST: Attempting to terminate CysaRia.exe for user '{cleanUsername}'");
                
                if (!IsCysaRiaRunningForUser(cleanUsername))
                {
                    Logger.Debug($"✅ TERMINATE: CysaRia.exe is not running for user '{cleanUsername}' - no action needed");
                    return;
                }

                // Find and kill CysaRia.exe processes for this user
                var processes = Process.GetProcessesByName("CysaRia");
                int terminatedCount = 0;
                
                Logger.Debug($"🔍 TERMINATE: Found {processes.Length} CysaRia processes to check");
                
                foreach (var process in processes)
                {
                    try
                    {
                        try
                        {
                            // Check if process has exited before trying to access properties
                            if (process.HasExited)
                            {
                                Logger.Debug($"🔍 TERMINATE: Process {process.Id} has already exited, skipping");
                                continue;
                            }
                        
                            // Get the owner of the process
                            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {process.Id}"))
                            {
                                foreach (ManagementObject mo in searcher.Get())
                                {
                                    string[] argList = new string[] { string.Empty, string.Empty };
                                    int retVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                                    
                                    if (retVal == 0) // Success
                                    {
                                        string processOwner = argList[0];
                                        string domain = argList[1];
                                        
                                        Logger.Debug($"🔍 TERMINATE: Process {process.Id} owned by {domain}\\{processOwner}");
                                        
                                        if (string.Equals(processOwner, cleanUsername, StringComparison.OrdinalIgnoreCase))
                                        {
                                            Logger.Info($"💀 TERMINATE: Killing CysaRia.exe (PID {process.Id}) for user '{cleanUsername}'");
                                            
                                            // Try graceful shutdown first, then force kill
                                            try
                                            {
                                                process.CloseMainWindow();
                                                if (!process.WaitForExit(2000)) // Wait 2 seconds for graceful shutdown
                                                {
                                                    Logger.Debug($"💀 TERMINATE: Graceful shutdown failed for PID {process.Id}, forcing termination");
                                                    process.Kill();
                                                }
                                            }
                                            catch
                                            {
                                                Logger.Debug($"💀 TERMINATE: Forcing termination for PID {process.Id}");
                                                process.Kill();
                                            }
                                            
                                            terminatedCount++;
                                            Logger.Info($"✅ TERMINATE: Successfully terminated CysaRia.exe (PID {process.Id}) for user '{cleanUsername}'");
                                        }
                                    }
                                    else
                                    {
                                        Logger.Debug($"🔍 TERMINATE: Failed to get owner for process {process.Id}, return code: {retVal}");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"❌ TERMINATE: Error checking/terminating process {process.Id}: {ex.Message}");
                            continue;
                        }
                    }
                    finally
                    {
                        process?.Dispose();
                    }
                }
                
                if (terminatedCount > 0)
                {
                    Logger.Info($"✅ TERMINATE COMPLETE: Successfully terminated {terminatedCount} CysaRia process(es) for user '{cleanUsername}'");
                }
                else
                {
                    Logger.Warn($"❌ TERMINATE: No CysaRia processes found for user '{cleanUsername}' (or termination failed)");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ TERMINATE ERROR: Error terminating CysaRia for user '{cleanUsername}': {ex.Message}");
            }
        }

        /// <summary>
        /// Start monitoring downloads for a specific user
        /// </summary>
        /// <param name="fullUsername">Full username with domain</param>
        /// <param name="cleanUsername">Username without domain</param>
        private void StartMonitoringUserDownloads(string fullUsername, string cleanUsername)
        {
            try
            {
                if (_downloadWatchers.ContainsKey(fullUsername))
                {
                    Logger.Debug($"Already monitoring downloads for user: {fullUsername}");
                    return;
                }

                // Get the user's profile path to find their Downloads folder
                string userProfilePath = GetUserProfilePath(cleanUsername);
                if (string.IsNullOrEmpty(userProfilePath))
                {
                    Logger.Error($"Could not determine user profile path for: {cleanUsername}");
                    return;
                }

                string downloadsPath = Path.Combine(userProfilePath, "Downloads");
                
                if (!Directory.Exists(downloadsPath))
                {
                    Logger.Warn($"Downloads folder does not exist for user {cleanUsername}: {downloadsPath}");
                    return;
                }

                // Create file system watcher for Downloads folder
                var watcher = new FileSystemWatcher(downloadsPath);
                watcher.Filter = "*.*";
                watcher.IncludeSubdirectories = false;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime;
                
                // Handle file creation events (new downloads)
                watcher.Created += (sender, e) => OnFileDownloaded(fullUsername, cleanUsername, e);
                // Browsers finish a download by renaming their partial file to the final name.
                watcher.Renamed += (sender, e) => OnFileDownloaded(fullUsername, cleanUsername, e);
                
                watcher.EnableRaisingEvents = true;
                _downloadWatchers[fullUsername] = watcher;
                
                Logger.Info($"Started monitoring downloads for user '{cleanUsername}' at: {downloadsPath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error starting download monitoring for {cleanUsername}: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Get user profile path for a given username
        /// </summary>
        /// <param name="username">Username without domain</param>
        /// <returns>User profile path or null if not found</returns>
        private string GetUserProfilePath(string username)
        {
            try
            {
                // Standard user profile path
                string usersRoot = Environment.GetEnvironmentVariable("SystemDrive") + "\\Users";
                string standardPath = Path.Combine(usersRoot, username);
                
                if (Directory.Exists(standardPath))
                {
                    return standardPath;
                }
                
                Logger.Warn($"User profile not found at standard location: {standardPath}");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error getting user profile path for {username}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Handle file download events (new files in Downloads folder)
        /// </summary>
        private void OnFileDownloaded(string fullUsername, string cleanUsername, FileSystemEventArgs e)
        {
            try
            {
                string filePath = e.FullPath;
                string fileName = Path.GetFileName(filePath);
                string fileExtension = Path.GetExtension(filePath).ToLowerInvariant();
                
                // Define executable file extensions to monitor
                string[] executableExtensions = {
                    ".exe", ".msi", ".bat", ".cmd", ".scr", ".com", 
                    ".pif", ".vbs", ".js", ".jar"
                };
                
                // Check if it's an executable file
                if (!executableExtensions.Contains(fileExtension))
                {
                    return; // Not an executable file, ignore
                }
                
                Logger.Info($"🚫 DOWNLOAD BLOCKED: User {cleanUsername} downloaded executable file: {fileName}");
                
                // Wait a brief moment to ensure file is fully written
                Thread.Sleep(1000);
                
                // Check if file still exists (it might have been quickly deleted)
                if (File.Exists(filePath))
                {
                    // Block/hide the executable file for 3Eyes child users
                    BlockExecutableFile(filePath, cleanUsername);
                    
                    // Notify CysaRia about the blocked download for parent permission
                    NotifyCysaRiaAboutBlockedDownload(fullUsername, cleanUsername, filePath, fileName);
                    
                    // Log the blocking event to API
                    LogBlockedDownloadToApi(cleanUsername, fileName, filePath);
                }
                else
                {
                    Logger.Warn($"File no longer exists after download event: {filePath}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error handling downloaded file for {cleanUsername}: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Block/secure an executable file by moving it to secure storage outside Downloads
        /// </summary>
        private void BlockExecutableFile(string filePath, string username)
        {
            try
            {
                // Create secure storage outside user's Downloads folder
                string cleanUsername = username.Contains("\\") ? username.Split('\\').Last() : username;
                
                // Use hidden AppData folder that's harder to discover
                string blockedDir = Path.Combine(@"C:\Users", cleanUsername, "AppData", "Local", "3Eyes", "BlockedFiles");
                Directory.CreateDirectory(blockedDir);
                
                // Generate unique filename to avoid conflicts
                string fileName = Path.GetFileName(filePath);
                string fileHash = ComputeFileHash(filePath);
                string secureFileName = $"{fileHash}_{DateTime.UtcNow.Ticks}.blocked";
                string secureFilePath = Path.Combine(blockedDir, secureFileName);
                
                // Move file to secure location instead of renaming
                File.Move(filePath, secureFilePath);
                
                // Encrypt the moved file
                EncryptBlockedFile(secureFilePath);
                
                // Create a decoy file in the Downloads folder
                CreateDecoyFile(filePath, fileName);
                
                // Create metadata file for tracking
                string metadataPath = secureFilePath + ".meta";
                var metadata = new
                {
                    originalPath = filePath,
                    secureBlockedPath = secureFilePath,
                    fileHash = fileHash,
                    username = username,
                    blockedTime = DateTime.UtcNow,
                    originalFileName = fileName,
                    fileSize = new FileInfo(secureFilePath).Length,
                    approved = true,
                    securityMethod = "secure_relocation_encryption"
                };
                File.WriteAllText(metadataPath, JsonConvert.SerializeObject(metadata, Formatting.Indented));
                
                // Set file attributes to make it harder to discover
                File.SetAttributes(secureFilePath, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                File.SetAttributes(metadataPath, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                
                Logger.Info($"✅ Successfully blocked executable file securely: {filePath} -> {secureFilePath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error blocking executable file {filePath}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Compute file hash for unique identification
        /// </summary>
        private string ComputeFileHash(string filePath)
        {
            try
            {
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    var hash = sha256.ComputeHash(stream);
                    return Convert.ToBase64String(hash).Replace("/", "_").Replace("+", "-").Substring(0, 16);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error computing file hash: {ex.Message}");
                return DateTime.UtcNow.Ticks.ToString();
            }
        }
        
        /// <summary>
        /// Encrypt the blocked file to prevent direct execution
        /// </summary>
        private void EncryptBlockedFile(string filePath)
        {
            try
            {
                // Simple XOR encryption to make file non-executable
                byte[] originalBytes = File.ReadAllBytes(filePath);
                byte[] key = System.Text.Encoding.UTF8.GetBytes("BLOCK_KEY_PLACEHOLDER");
                
                for (int i = 0; i < originalBytes.Length; i++)
                {
                    originalBytes[i] = (byte)(originalBytes[i] ^ key[i % key.Length]);
                }
                
                File.WriteAllBytes(filePath, originalBytes);
                Logger.Debug($"Encrypted blocked file: {filePath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error encrypting blocked file: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Create a decoy file in Downloads folder that explains the situation
        /// </summary>
        private void CreateDecoyFile(string originalPath, string fileName)
        {
            try
            {
                string decoyContent =
                    "THIS FILE HAS BEEN BLOCKED BY 3EYES PARENTAL CONTROL\n" +
                    "\n" +
                    $"File: {fileName}\n" +
                    $"Blocked: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                    "\n" +
                    "This executable file has been blocked for your safety.\n" +
                    "To request permission to run this program:\n" +
                    "\n" +
                    "1. Open the 3Eyes application\n" +
                    "2. Look for the permission request notification\n" +
                    "3. Click 'Request Permission'\n" +
                    "4. Wait for parental approval\n" +
                    "\n" +
                    "The original file is safely stored and will be restored\n" +
                    "if permission is granted by your parent.\n" +
                    "\n" +
                    "DO NOT ATTEMPT TO BYPASS THIS PROTECTION\n" +
                    "All attempts are logged and monitored.\n" +
                    "\n" +
                    "3Eyes Parental Control System\n";
                
                string decoyPath = Path.ChangeExtension(originalPath, ".BLOCKED.txt");
                File.WriteAllText(decoyPath, decoyContent);
                
                Logger.Debug($"Created decoy file: {decoyPath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error creating decoy file: {ex.Message}");
            }
        }

        /// <summary>
        /// Notify CysaRia about blocked download so it can show permission request UI
        /// </summary>
        private void NotifyCysaRiaAboutBlockedDownload(string fullUsername, string cleanUsername, string originalPath, string fileName)
        {
            try
            {
                var notification = new
                {
                    type = "blocked_download",
                    username = cleanUsername,
                    fileName = fileName,
                    originalPath = originalPath,
                    blockedPath = "secure_storage",
                    timestamp = DateTime.UtcNow,
                    message = $"The file '{fileName}' has been blocked and secured. You need parental permission to run this program."
                };
                
                string jsonMessage = JsonConvert.SerializeObject(notification);
                
                // Send via IPC to CysaRia.exe
                if (ipc_client != null)
                {
                    ipc_client.Send($"<blocked_download>{jsonMessage}</blocked_download>");
                    Logger.Debug($"Sent blocked download notification to CysaRia for user {cleanUsername}");
                }
                else
                {
                    Logger.Warn($"IPC client not available to send blocked download notification");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error notifying CysaRia about blocked download: {ex.Message}");
            }
        }

        /// <summary>
        /// Log blocked download to API for security monitoring
        /// </summary>
        private void LogBlockedDownloadToApi(string username, string fileName, string filePath)
        {
            try
            {
                var logEntry = new
                {
                    deviceId = device_id,
                    username = username,
                    fileName = fileName,
                    filePath = filePath,
                    eventType = "download_blocked",
                    timestamp = DateTime.UtcNow,
                    fileSize = File.Exists(filePath + ".BLOCKED") ? new FileInfo(filePath + ".BLOCKED").Length : 0
                };
                
                string json = JsonConvert.SerializeObject(logEntry);
                var url = websiteRoot + "/api/LogSecurityEvent";
                
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        using (var client = CreateDirectHttpClient(30))
                        {
                            client.Timeout = TimeSpan.FromSeconds(30);
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var response = await client.PostAsync(url, content);
                            
                            if (response.IsSuccessStatusCode)
                            {
                                Logger.Debug($"Successfully logged blocked download to API for user {username}");
                            }
                            else
                            {
                                Logger.Error($"Failed to log blocked download to API: {response.StatusCode}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error logging blocked download to API: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error preparing blocked download log for API: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle requests received from IPC clients (permission responses)
        /// </summary>
        private void HandleRequestFromIpcClient(object sender, ZetaIpc.Runtime.Server.ReceivedRequestEventArgs e)
        {
            try
            {
                string jsonMessage = e.Request;
                Logger.Debug($"HandleRequestFromIpcClient() -- msg: {jsonMessage}");

                // Check if this is a permission response from user
                if (jsonMessage.StartsWith("<permission_response>") && jsonMessage.EndsWith("</permission_response>"))
                {
                    string jsonContent = jsonMessage.Substring(21, jsonMessage.Length - 43);
                    HandlePermissionResponse(jsonContent);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error handling IPC request: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle permission response from user via IPC
        /// </summary>
        private void HandlePermissionResponse(string jsonContent)
        {
            try
            {
                dynamic response = JsonConvert.DeserializeObject(jsonContent);
                string fileName = response.fileName;
                string blockedPath = response.blockedPath;
                string originalPath = response.originalPath;
                bool approved = response.approved;
                string username = response.username;
                string parentPassword = response.parentPassword;

                Logger.Info($"📝 PERMISSION RESPONSE: User {username} requested permission for '{fileName}' - Approved: {approved}");

                if (approved)
                {
                    // Unblock the file - restore from secure storage
                    UnblockExecutableFile(originalPath, username);
                    
                    // Log the permission approval
                    LogPermissionEventToApi(username, fileName, "approved", null);
                }
                else
                {
                    Logger.Info($"❌ Permission denied for file: {fileName}");
                    
                    // Log the permission denial
                    LogPermissionEventToApi(username, fileName, "denied", null);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error handling permission response: {ex.Message}");
            }
        }

        /// <summary>
        /// Unblock an executable file by restoring from secure storage
        /// </summary>
        private void UnblockExecutableFile(string originalPath, string username, string fileHash = null)
        {
            try
            {
                // The child's own secure storage, where BlockExecutableFile moved the file.
                string secureBlockedDir = Path.Combine(@"C:\Users", username, "AppData", "Local", "3Eyes", "BlockedFiles");
                
                if (!Directory.Exists(secureBlockedDir))
                {
                    Logger.Error($"Secure blocked directory not found: {secureBlockedDir}");
                    return;
                }
                
                // Find the metadata file to locate the secure blocked file
                var metadataFiles = Directory.GetFiles(secureBlockedDir, "*.meta");
                string blockedFilePath = null;
                dynamic metadata = null;
                
                foreach (var metadataFile in metadataFiles)
                {
                    try
                    {
                        string metaContent = File.ReadAllText(metadataFile);
                        dynamic meta = JsonConvert.DeserializeObject(metaContent);
                        
                        if (meta.originalPath == originalPath && meta.username == username)
                        {
                            blockedFilePath = meta.secureBlockedPath;
                            metadata = meta;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error reading metadata file {metadataFile}: {ex.Message}");
                    }
                }
                
                if (blockedFilePath == null || !File.Exists(blockedFilePath))
                {
                    Logger.Error($"Blocked file not found in secure storage for: {originalPath}");
                    return;
                }
                
                // Remove the decoy file if it exists
                if (File.Exists(originalPath))
                {
                    File.Delete(originalPath);
                }
                
                // Remove the decoy text file
                string decoyPath = Path.ChangeExtension(originalPath, ".BLOCKED.txt");
                if (File.Exists(decoyPath))
                {
                    File.Delete(decoyPath);
                }
                
                // Decrypt and restore the original file
                DecryptAndRestoreFile(blockedFilePath, originalPath);
                
                // Clean up secure storage
                File.Delete(blockedFilePath);
                File.Delete(blockedFilePath + ".meta");
                
                Logger.Info($"✅ Successfully unblocked and restored file: {originalPath} for user {username}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error unblocking file {originalPath}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Decrypt and restore the original file from secure storage
        /// </summary>
        private void DecryptAndRestoreFile(string encryptedFilePath, string originalPath)
        {
            try
            {
                // Read encrypted file
                byte[] encryptedBytes = File.ReadAllBytes(encryptedFilePath);
                
                // Decrypt using the same key
                byte[] key = System.Text.Encoding.UTF8.GetBytes("BLOCK_KEY_PLACEHOLDER");
                
                for (int i = 0; i < encryptedBytes.Length; i++)
                {
                    encryptedBytes[i] = (byte)(encryptedBytes[i] ^ key[i % key.Length]);
                }
                
                // Write decrypted file to original location
                File.WriteAllBytes(originalPath, encryptedBytes);
                Logger.Debug($"Decrypted and restored file: {originalPath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error decrypting and restoring file: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Log permission event to API for parental monitoring
        /// </summary>
        private void LogPermissionEventToApi(string username, string fileName, string action, string parentPassword)
        {
            try
            {
                var logEntry = new
                {
                    deviceId = device_id,
                    username = username,
                    fileName = fileName,
                    eventType = $"permission_{action}",
                    timestamp = DateTime.UtcNow,
                    parentApproved = !string.IsNullOrEmpty(parentPassword)
                };
                
                string json = JsonConvert.SerializeObject(logEntry);
                var url = websiteRoot + "/api/LogSecurityEvent";
                
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        using (var client = CreateDirectHttpClient(30))
                        {
                            client.Timeout = TimeSpan.FromSeconds(30);
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var response = await client.PostAsync(url, content);
                            
                            if (response.IsSuccessStatusCode)
                            {
                                Logger.Debug($"Successfully logged permission event to API: {action} for {fileName}");
                            }
                            else
                            {
                                Logger.Error($"Failed to log permission event to API: {response.StatusCode}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error logging permission event to API: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error preparing permission event log for API: {ex.Message}");
            }
        }






        public void UserIsNotAllowedToUseComputer()
        {
            Logger.Debug($"UserIsNotAllowedToUseComputer() checking");
            var todayAllowance = allUserSettings.accessWindows.FirstOrDefault(c => c.Start.DayOfWeek == DateTime.Now.DayOfWeek);
            if (DateTime.Now < todayAllowance.Start || DateTime.Now > todayAllowance.End)
            {
                Logger.Debug($"UserIsNotAllowedToUseComputer() - User is not allowed to use computer now");
                ipc_client.Send("<x><mustGetMoreTime/></x>");
            }
        }

        private void SetHomepage()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main", true))
                {
                    if (key != null)
                    {
                        key.SetValue("Start Page", "https://guardian-app.example/Search");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set homepage: " + ex.Message);
            }
        }


        void GetLatestUserSettings()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    var users = String.Join(",", GetComputerUsers().ToArray());
                    string url = websiteRoot + "/api/GetUserSettingsByDeviceId?device_id=" + device_id + "&computer_name=" + GetComputerName() + "&username=" + GetCurrentUsername();

                    Logger.Debug($"URL:{url}");
                    string result = wc.DownloadString(url);

                    if (string.IsNullOrWhiteSpace(result))
                    {
                        Logger.Error($"Failed to get rule xml from server");
                                
                                // Use cached settings as fallback if available
                                var cachedSettings = LoadSettingsCache();
                                if (cachedSettings != null)
                                {
                                    allUserSettings = cachedSettings;
                                    Logger.Info($"GetLatestUserSettings() Loaded settings from cache as fallback");
                                }
                        return;
                    }

                    Logger.Info($"Got server XML[{result}] for device-id[{device_id}] url:{url}");
                    allUserSettings = JsonConvert.DeserializeObject<AllUserSettings>(result);
                    Logger.Debug($"Got all user settings from server. Blacklist has {allUserSettings.blacklists.Count} items");
                    
                    // Save to cache for offline operation
                    SaveSettingsCache(allUserSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception getting rule xml from server msg:" + ex.Message + " stack:" + ex.StackTrace);
                
                // Use cached settings as fallback if available
                var cachedSettings = LoadSettingsCache();
                if (cachedSettings != null)
                {
                    allUserSettings = cachedSettings;
                    Logger.Info($"GetLatestUserSettings() Loaded settings from cache as fallback after error");
                }
            }
        }

        public string GetCurrentUsername()
        {
            try
            {
                return Environment.UserName;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get current username");
                return "Unknown";
            }
        }

        bool OnUrlNavigatedTo(string url)
        {
            var uri = new Uri(url);
            
            // Check if URL is in blacklist
            if (allUserSettings.blacklists.Any(x => url.StartsWith(x.Url)))
            {
                Logger.Debug($"Blocked blacklist url:{url}");
                return false;
            }

            // Check if URL is in whitelist
            if (allUserSettings.whitelists.Any(x => url.StartsWith(x.Url)))
            {
                Logger.Debug($"whitelist Allowed url:{url}");
                return true;
            }

            // If URL is on neither list, block it (default-deny policy)
            Logger.Debug($"Url not in any list - Blocked url:{url}");
            return false;
        }



        // A single, static HttpClient instance to prevent socket exhaustion; bypasses the system proxy.
        static readonly HttpClient client = CreateDirectHttpClient(30);

        /// <summary>
        /// Calls the GET API with the specified token.
        /// </summary>
        /// <param name="baseUrl">The base URL of the API (e.g., https://guardian-app.example).</param>
        /// <param name="token">The authentication token.</param>
        /// <param name="cancellationToken">Token to allow cancellation of the request.</param>
        public AllUserSettings CallLongPollingApi(string baseUrl, string token, CancellationToken cancellationToken)
        {
            // Ensure base URL doesn't end with a slash to prevent double-slashes.
            string url = $"{baseUrl.TrimEnd('/')}/api/GetUpdatedSettings?token={WebUtility.UrlEncode(token)}";

            try
            {
                var response = client.GetAsync(url, cancellationToken).GetAwaiter().GetResult();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string jsonResponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    return JsonConvert.DeserializeObject<AllUserSettings>(jsonResponse);
                }
                else if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return null;
                }
                else
                {
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error calling API: {ex.Message}");
                return null;
            }
        }

        public bool IsAdministrator(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            try
            {
                // Connect to the local computer's accounts database
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    // Find the user principal
                    UserPrincipal user = UserPrincipal.FindByIdentity(context, username);

                    if (user == null)
                    {
                        return false; // User not found
                    }

                    // Get authorization groups (group memberships)
                    PrincipalSearchResult<Principal> groups = user.GetAuthorizationGroups();

                    // Check for the standard SID of the local Administrators group (S-1-5-32-544)
                    SecurityIdentifier adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

                    foreach (Principal group in groups)
                    {
                        // Each group has a SID associated with it
                        if (group.Sid.Equals(adminSid))
                        {
                            return true; // User is a member of the Administrators group
                        }
                    }
                }
            }
            catch (PrincipalServerDownException)
            {
                // Fails if trying to check a domain user when the computer isn't on that domain
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                return false;
            }

            return false; // Not a member of the Administrators group
        }

        void LaunchProcessForUser()
        {
            try
            {
                string executableName = "JalviDexManager.exe";
                
                // Service's running from Program Files, so JalviDexManager should be in Program Files too
                // Get Program Files path and construct correct path to JalviDexManager
                string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432") ?? 
                                         Environment.GetEnvironmentVariable("ProgramFiles") ?? 
                                         @"C:\Program Files";
                string processPath = Path.Combine(programFilesPath, "JalviDex", "Manager", "JalviDexManager.exe");
                
                string arguments = "--port 8888 --mode user_specific";

                // Get the active console session id - target the actual logged-in user's session
                uint sessionId = ProcessLauncher.GetActiveConsoleSessionId();
                if (sessionId == uint.MaxValue)
                {
                    Logger.Warn($"⚠️ NO ACTIVE SESSION: No active console session found. Cannot launch {executableName}");
                    return; // No active session
                }

                Logger.Info($"🚀 LAUNCHING PROCESS: Attempting to start {executableName} for user in session ID: {sessionId}");

                // Launch the process in the user’s own session - this is critical for user desktop applications
                uint newProcessId = ProcessLauncher.LaunchProcessAsUser(sessionId, processPath, arguments, null, true);
                if (newProcessId != 0)
                {
                    Logger.Info($"✅ PROCESS LAUNCHED: {executableName} started successfully with PID: {newProcessId} in user session {sessionId}");

                    // Monitor the exit of the process
                    _exitMonitor = new ProcessExitMonitor(executableName);
                    _exitMonitor.ProcessExitedOccurred += Monitor_ProcessExitedOccurred;

                    Logger.Debug("Starting to monitor ...");
                    _exitMonitor.StartMonitoring(3000);

                }
                else
                {
                    Logger.Error($"❌ PROCESS LAUNCH FAILED: Failed to start {executableName} in user session {sessionId}. Process ID returned: {newProcessId}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error launching process for user: " + ex.Message + " stack:" + ex.StackTrace);
            }
        }

        private void Monitor_ProcessExitedOccurred(object sender, ProcessExitedEventArgs e)
        {
            try
            {
                _exitMonitor?.StopMonitoring();
                _exitMonitor?.Dispose();

                // Process has exited - restart it
                Logger.Info($"💀 PROCESS EXITED: JalviDexManager.exe (PID {e.ProcessId}) exited at {e.ExitTime}. Restarting process...");
                LaunchProcessForUser();
            }
            catch (Exception ex)
            {
                Logger.Error("Error in Monitor_ProcessExitedOccurred: " + ex.Message + " stack:" + ex.StackTrace);
            }
        }


        /// <summary>
        /// Gets the update XML from the server.
        /// </summary>
        /// <returns>The parsed XML, or null if it could not be retrieved.</returns>
        XElement GetUpdateXmlFromServer()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    var users = String.Join(",", GetComputerUsers().ToArray());
                    String url = String.Format("{0}/ServiceUpdate.ashx?u={1}&did={2}&compName={3}&usr={4}",
                                                       websiteRoot,
                                                       ConfigurationManager.AppSettings["uid"],
                                                       device_id,
                                                       GetComputerName(),
                                                       users);
                    Logger.Debug($"URL:{url}");
                    string result = wc.DownloadString(url);

                    if (string.IsNullOrWhiteSpace(result))
                    {
                        Logger.Error($"Failed to get rule xml from server");
                        return null;
                    }

                    Logger.Info($"Got server XML[{result}] for device-id[{device_id}] url:{url}");

                    return XElement.Parse(result);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exceptin getting rule xml from server msg:" + ex.Message + " stack:" + ex.StackTrace);
                return null;
            }
        }


        private static string GetComputerName()
        {
            string hostname = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(hostname)) return hostname;

            hostname = Dns.GetHostName();
            if (!string.IsNullOrWhiteSpace(hostname)) return hostname;

            hostname = Environment.GetEnvironmentVariable("COMPUTERNAME");
            if (!string.IsNullOrWhiteSpace(hostname)) return hostname;

            return null;
        }

        /// <summary>
        /// Gets the list of user accounts on the local computer.
        /// </summary>
        /// <returns>A list of usernames.</returns>
        public static List<string> GetComputerUsers()
        {
            List<string> users = new List<string>();
            string computerName = Environment.MachineName;
            string path = $"WinNT://{computerName},computer";

            using (DirectoryEntry parentDirectory = new DirectoryEntry(path))
            {
                foreach (DirectoryEntry childDirectory in parentDirectory.Children)
                {
                    if (childDirectory.SchemaClassName == "User"
                        && childDirectory.Name != "WDAGUtilityAccount"
                        && childDirectory.Name != "DefaultAccount"
                        && childDirectory.Name != "Administrator"
                        && childDirectory.Name != "Guest")
                        users.Add(childDirectory.Name);
                }
            }
            return users;
        }





        public string GetActiveLoggedInUser()
        {
            return (WindowsIdentity.GetCurrent().Name);
        }

        /// <summary>
        /// Sets the registry entry for the given token.
        /// </summary>
        /// <param name="token">The token to be stored.</param>
        public void SetRegistryEntry(string token)
        {
            // Create or open the registry key under HKEY_CURRENT_USER.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\3eyes"))
            {
                // Set the token value under the registry key.
                key.SetValue("token", token);
            }
        }

        public string GetRegistryEntry()
        {
            // Open the registry key under HKEY_CURRENT_USER.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\3eyes"))
            {
                if (key != null)
                {
                    // Get the token value from the registry key.
                    return key.GetValue("token") as string;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the current Windows username, including domain if present.
        /// </summary>
        /// <returns>The current Windows username in the format "DOMAIN\Username" or "Username", or null if unable to retrieve.</returns>
        public static string GetCurrentWindowsUser()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                return identity?.Name;
            }
            catch (System.Security.SecurityException ex)
            {
                Console.Error.WriteLine($"Security error retrieving current user: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"An error occurred retrieving current user: {ex.Message}");
                return null;
            }
        }




        /// <summary>
        /// Retrieves the list of 3Eyes users from the specified API URL using an HTTP GET request.
        /// </summary>
        /// <returns>The list of 3Eyes users as a List of strings.</returns>
        public static async Task<List<string>> Get3EyesUsers()
        {
            try
            {
                using (var client = CreateDirectHttpClient(30)) // bypasses the system proxy
                {
                    string apiUrl = websiteRoot + "/api/GetUserForDeviceId?deviceId=" + device_id;
                    Logger.Info("Get3EyesUsers() Calling GET API: " + apiUrl);

                    // Make the GET request
                    HttpResponseMessage response = await client.GetAsync(apiUrl);
                    response.EnsureSuccessStatusCode(); // Throws exception if the HTTP response is an error

                    // Read the response content
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    Logger.Info("Get3EyesUsers() API Response: " + jsonResponse);

                    // Deserialize the JSON response
                    var users = JsonConvert.DeserializeObject<List<string>>(jsonResponse);
                    Logger.Info($"Get3EyesUsers() Retrieved {users?.Count ?? 0} users from 3Eyes API");
                    
                    // Cache the users for offline operation
                    SaveUsersCache(users ?? new List<string>());
                    
                    return users ?? new List<string>(); // Return an empty list if the response is null
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Get3EyesUsers() Failed to retrieve users from 3Eyes API error:" + ex.Message + " stack:" + ex.StackTrace);

                // Report this service error
                var problemType = "users_api_failed";
                if (ex.Message.Contains("could not be resolved") || ex.Message.Contains("name resolution")) problemType = "dns_failure";
                ReportServiceError(problemType, "Get3EyesUsers failed: " + ex.Message);

                // Try to load from cache as fallback
                var cachedUsers = LoadUsersCache();
                if (cachedUsers != null && cachedUsers.Count > 0)
                {
                    Logger.Info($"Get3EyesUsers() Loaded {cachedUsers.Count} users from cache as fallback");
                    return cachedUsers;
                }

                return new List<string>(); // Return an empty list in case of an exception
            }
        }

        /// <summary>
        /// Gets the path to the cached users file
        /// </summary>
        private static string GetUsersCachePath()
        {
            string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes");
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }
            return Path.Combine(cacheDir, "users_cache.json");
        }

        /// <summary>
        /// Saves users to local cache file
        /// </summary>
        private static void SaveUsersCache(List<string> users)
        {
            try
            {
                string cachePath = GetUsersCachePath();
                string jsonData = JsonConvert.SerializeObject(users, Formatting.Indented);
                File.WriteAllText(cachePath, jsonData);
                Logger.Info($"SaveUsersCache() Saved {users?.Count ?? 0} users to cache: {cachePath}");
            }
            catch (Exception ex)
            {
                Logger.Error("SaveUsersCache() Failed to save users cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads users from local cache file
        /// </summary>
        private static List<string> LoadUsersCache()
        {
            try
            {
                string cachePath = GetUsersCachePath();
                if (File.Exists(cachePath))
                {
                    string jsonData = File.ReadAllText(cachePath);
                    var users = JsonConvert.DeserializeObject<List<string>>(jsonData);
                    Logger.Info($"LoadUsersCache() Loaded {users?.Count ?? 0} users from cache: {cachePath}");
                    return users ?? new List<string>();
                }
                else
                {
                    Logger.Debug($"LoadUsersCache() No cache file found at: {cachePath}");
                    return new List<string>();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("LoadUsersCache() Failed to load users cache: " + ex.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets the path to the cached settings file
        /// </summary>
        private static string GetSettingsCachePath()
        {
            string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes");
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }
            return Path.Combine(cacheDir, "settings_cache.json");
        }

        /// <summary>
        /// Saves settings to local cache file
        /// </summary>
        private static void SaveSettingsCache(AllUserSettings settings)
        {
            try
            {
                if (settings == null) return;
                
                string cachePath = GetSettingsCachePath();
                
                // Add timestamp to cached settings for freshness checking
                var settingsWithTimestamp = new
                {
                    timestamp = DateTime.UtcNow,
                    settings = settings
                };
                
                string jsonData = JsonConvert.SerializeObject(settingsWithTimestamp, Formatting.Indented);
                File.WriteAllText(cachePath, jsonData);
                Logger.Info($"SaveSettingsCache() Saved settings to cache: {cachePath} (Blacklists: {settings.blacklists?.Count ?? 0}, Whitelists: {settings.whitelists?.Count ?? 0})");
            }
            catch (Exception ex)
            {
                Logger.Error("SaveSettingsCache() Failed to save settings cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads settings from local cache file
        /// </summary>
        private static AllUserSettings LoadSettingsCache()
        {
            try
            {
                string cachePath = GetSettingsCachePath();
                if (File.Exists(cachePath))
                {
                    string jsonData = File.ReadAllText(cachePath);
                    var cachedData = JsonConvert.DeserializeObject<dynamic>(jsonData);
                    DateTime timestamp = cachedData.timestamp;
                    
                    // Check if cache is recent (less than 24 hours old)
                    var cacheAge = DateTime.UtcNow - timestamp;
                    if (cacheAge.TotalHours > 24)
                    {
                        Logger.Warn($"LoadSettingsCache() Cache is {cacheAge.TotalHours:F1} hours old - settings may be outdated");
                    }
                    
                    AllUserSettings settings = JsonConvert.DeserializeObject<AllUserSettings>(cachedData.settings.ToString());
                    Logger.Info($"LoadSettingsCache() Loaded settings from cache (age: {cacheAge.TotalMinutes:F0} min, Blacklists: {settings?.blacklists?.Count ?? 0}, Whitelists: {settings?.whitelists?.Count ?? 0})");
                    return settings;
                }
                else
                {
                    Logger.Debug($"LoadSettingsCache() No cache file found at: {cachePath}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("LoadSettingsCache() Failed to load settings cache: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks whether a given username matches one in the current 3Eyes user list
        /// (case-insensitive). Returns true only when the username actually matches.
        /// </summary>
        private Task<bool> CanTrackCurrentUser(string Username)
        {
            var users = current3eyesUsers ?? new List<string>();
            Logger.Info($"Current user:{Username} 3eyes:{String.Join(",", users)} ");
            var matchesChild = users.Any(x => x.ToLower() == Username.ToLower());
            return Task.FromResult(matchesChild);
        }

        /// <summary>
        /// Gets the path to the AppUpdater last run tracking file
        /// </summary>
        private static string GetAppUpdaterLastRunPath()
        {
            string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes");
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }
            return Path.Combine(cacheDir, "appupdater_lastrun.txt");
        }

        /// <summary>
        /// Saves AppUpdater last run time to file
        /// </summary>
        private static void SaveAppUpdaterLastRun(DateTime lastRun)
        {
            try
            {
                string filePath = GetAppUpdaterLastRunPath();
                File.WriteAllText(filePath, lastRun.ToString("o"));
                Logger.Info($"SaveAppUpdaterLastRun() Saved last run time: {lastRun:yyyy-MM-dd HH:mm:ss}");
            }
            catch (Exception ex)
            {
                Logger.Error("SaveAppUpdaterLastRun() Failed to save last run time: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads AppUpdater last run time from file
        /// </summary>
        private static DateTime LoadAppUpdaterLastRun()
        {
            try
            {
                string filePath = GetAppUpdaterLastRunPath();
                if (File.Exists(filePath))
                {
                    string dateString = File.ReadAllText(filePath);
                    if (DateTime.TryParse(dateString, out DateTime lastRun))
                    {
                        Logger.Info($"LoadAppUpdaterLastRun() Loaded last run time: {lastRun:yyyy-MM-dd HH:mm:ss}");
                        return lastRun;
                    }
                }
                Logger.Debug($"LoadAppUpdaterLastRun() No valid last run time found");
                return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                Logger.Error("LoadAppUpdaterLastRun() Failed to load last run time: " + ex.Message);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Launches AppUpdater.exe to check for updates
        /// </summary>
        private void LaunchAppUpdater()
        {
            try
            {
                string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432") ?? 
                                         Environment.GetEnvironmentVariable("ProgramFiles") ?? 
                                         @"C:\Program Files";
                string appUpdaterPath = Path.Combine(programFilesPath, "JalviDex", "AppUpdate", "AppUpdater.exe");
                
                if (!File.Exists(appUpdaterPath))
                {
                    Logger.Error($"LaunchAppUpdater() AppUpdater.exe not found at: {appUpdaterPath}");
                    ReportServiceError("appupdater_missing", "AppUpdater.exe not found at " + appUpdaterPath + " — auto-updates disabled");
                    return;
                }

                Logger.Info($"🚀 APPUPDATER: Launching AppUpdater from {appUpdaterPath}");
                
                var startInfo = new ProcessStartInfo
                {
                    FileName = appUpdaterPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(appUpdaterPath)
                };

                var process = Process.Start(startInfo);
                if (process != null)
                {
                    Logger.Info($"✅ APPUPDATER: Successfully launched AppUpdater with PID: {process.Id}");
                    _lastAppUpdaterRun = DateTime.Now;
                    SaveAppUpdaterLastRun(_lastAppUpdaterRun);
                }
                else
                {
                    Logger.Error($"❌ APPUPDATER: Failed to launch AppUpdater - process returned null");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ APPUPDATER: Error launching AppUpdater: {ex.Message}\n{ex.StackTrace}");
                ReportServiceError("appupdater_launch_failed", "Exception launching AppUpdater: " + ex.Message);
            }
        }

        #region Child Process Details

        /// <summary>
        /// Refreshes current3eyesUsers from the server, at most once every
        /// _userListRefreshInterval. Fire-and-forget — never blocks the worker loop.
        /// </summary>
        private void RefreshUserListIfNeeded()
        {
            try
            {
                if (DateTime.Now - _lastUserListRefresh < _userListRefreshInterval) return;
                _lastUserListRefresh = DateTime.Now;

                Task.Run(async () =>
                {
                    try
                    {
                        // Snapshot the current list for diff-ing — so we only log
                        // "new child users detected" the one time a new name appears.
                        var oldUsers = current3eyesUsers ?? new List<string>();
                        var apiUsers = await Get3EyesUsers();
                        if (apiUsers != null)
                        {
                            // Update current3eyesUsers from API
                            current3eyesUsers = apiUsers;
                            
                            var newUsers = apiUsers
                                .Where(u => !oldUsers.Any(o => o.Equals(u, StringComparison.OrdinalIgnoreCase)))
                                .ToList();
                            if (newUsers.Any())
                            {
                                Logger.Info($"New child users detected: {string.Join(", ", newUsers)}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug($"User list refresh failed (will retry): {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error in RefreshUserListIfNeeded: " + ex.Message);
            }
        }
        

        /// <summary>
        /// Publish the service's canonical device_id to a well-known file AND registry key so
        /// every other JalviDex exe resolves the SAME id.
        /// Service writes it in its own elevated context; children only read the shared location.
        /// </summary>
        private static void PersistSharedDeviceId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes");
                System.IO.Directory.CreateDirectory(dir);
                var file = System.IO.Path.Combine(dir, "device_id.json");

                // Skip if the file already holds this id.
                try
                {
                    if (System.IO.File.Exists(file))
                    {
                        var existing = Newtonsoft.Json.Linq.JToken.Parse(System.IO.File.ReadAllText(file))["device_id"]?.ToString();
                        if (string.Equals(existing, id, StringComparison.Ordinal)) return;
                        Logger.Warn($"Shared device_id.json held '{existing}' but service resolved '{id}' — updating");
                    }
                }
                catch { /* unreadable/corrupt — rewrite it */ }

                // Minimal JSON so the exe's Newtonsoft parser can read it without any logic change.
                System.IO.File.WriteAllText(file,
                    "{\"device_id\":\"" + JsonEscape(id) + "\",\"written_by\":\"QuadeDor\",\"written_at\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
                Logger.Info("Published shared device_id to " + file);

                // Registry mirror (HKLM, machine-wide read).
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\3Eyes"))
                {
                    k?.SetValue("device_id", id, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception ex) { Logger.Warn("PersistSharedDeviceId failed: " + ex.Message); }
        }
        #endregion

        /// <summary>
        /// Launches AppUpdater when the scheduled interval has elapsed since the last run
        /// </summary>
        private void CheckAndLaunchAppUpdater()
        {
            try
            {
                TimeSpan sinceLastRun = DateTime.Now - _lastAppUpdaterRun;
                if (sinceLastRun >= _appUpdaterInterval)
                {
                    Logger.Info($"⏰ APPUPDATER: Time to run AppUpdater (last run: {_lastAppUpdaterRun:yyyy-MM-dd HH:mm:ss}, {sinceLastRun.TotalHours:F1} hours ago)");
                    LaunchAppUpdater();
                }
                else
                {
                    Logger.Debug($"⏰ APPUPDATER: Not time yet (last run: {_lastAppUpdaterRun:yyyy-MM-dd HH:mm:ss}, next run in {(_appUpdaterInterval - sinceLastRun).TotalMinutes:F0} minutes)");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("❌ APPUPDATER: Error checking AppUpdater schedule: " + ex.Message);
            }
        }

        /// <summary>
        /// Launches AppUpdater when the server dropped a force-update trigger file
        /// </summary>
        private void CheckForUpdateTrigger()
        {
            try
            {
                string triggerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes", "trigger_update.txt");
                if (File.Exists(triggerPath))
                {
                    Logger.Info("Force update trigger file found at " + triggerPath);
                    try
                    {
                        File.Delete(triggerPath);
                    }
                    catch (Exception deleteEx)
                    {
                        Logger.Warn("Could not delete trigger file: " + deleteEx.Message);
                    }
                    Logger.Info("Launching AppUpdater due to force-update trigger from server");
                    LaunchAppUpdater();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking for update trigger: " + ex.Message);
            }
        }

        /// <summary>
        /// Grants the Users group the right to create files in the shared data directory (this folder only,
        /// not inherited by the files in it) so the trigger file can be written
        /// </summary>
        private static void EnsureTriggerDirectoryPermissions()
        {
            try
            {
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes");
                if (!Directory.Exists(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                }
                var dirInfo = new DirectoryInfo(dataDir);
                DirectorySecurity security = dirInfo.GetAccessControl();
                var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                security.RemoveAccessRuleAll(new FileSystemAccessRule(
                    usersSid,
                    FileSystemRights.Modify,
                    AccessControlType.Allow));
                var rule = new FileSystemAccessRule(
                    usersSid,
                    FileSystemRights.CreateFiles,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                security.AddAccessRule(rule);
                dirInfo.SetAccessControl(security);
                Logger.Info("Ensured Users can create files in " + dataDir);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not set trigger directory permissions: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds an inbound firewall rule for the user's proxy executable if it does not exist yet
        /// </summary>
        private static void EnsureProxyFirewallRuleForUser(string username)
        {
            try
            {
                if (username.IndexOf('"') >= 0)
                {
                    Logger.Warn("Refusing to create firewall rule for invalid username: " + username);
                    return;
                }

                string userProfile = Path.Combine(@"C:\Users", username);
                string proxyExePath = Path.Combine(userProfile, @"AppData\Local\3Eyes\3EyesProxy.exe");
                string ruleName = "3Eyes Proxy (" + username + ")";

                var showProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "netsh.exe",
                        Arguments = "advfirewall firewall show rule name=\"" + ruleName + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    }
                };
                showProcess.Start();
                string output = showProcess.StandardOutput.ReadToEnd();
                showProcess.WaitForExit(5000);
                if (output.Contains(ruleName))
                {
                    Logger.Debug("Firewall rule already exists for " + username);
                    return;
                }

                var addProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "netsh.exe",
                        Arguments = "advfirewall firewall add rule name=\"" + ruleName + "\" dir=in action=allow program=\"" + proxyExePath + "\" enable=yes profile=any",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                addProcess.Start();
                addProcess.WaitForExit(5000);
                Logger.Info("Added firewall rule for proxy: " + ruleName + " -> " + proxyExePath);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to ensure firewall rule for " + username + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Checks whether the user's desktop session is ready for launching UI processes
        /// </summary>
        private async Task<bool> IsUserSessionReady(string username, uint sessionId)
        {
            try
            {
                bool explorerRunning = IsProcessRunningForUser("explorer", username);
                bool foregroundWindowExists = await CheckForForegroundWindow(sessionId);
                bool shellReady = await CheckShellReadiness(sessionId);
                Logger.Debug($"🔍 Session readiness for {username}: Explorer={explorerRunning}, ForegroundWindow={foregroundWindowExists}, Shell={shellReady}");
                return explorerRunning && foregroundWindowExists && shellReady;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error checking session readiness for {username}: {ex.Message}");
                return false;
            }
        }

        private bool IsProcessRunningForUser(string processName, string username)
        {
            try
            {
                var processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    try
                    {
                        try
                        {
                            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {process.Id}"))
                            {
                                foreach (ManagementObject mo in searcher.Get())
                                {
                                    string[] argList = new string[] { string.Empty, string.Empty };
                                    int retVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                                    if (retVal == 0 && string.Equals(argList[0], username, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug($"Error checking process {process.Id} owner: {ex.Message}");
                            continue;
                        }
                    }
                    finally
                    {
                        process?.Dispose();
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error checking if {processName} is running for user {username}: {ex.Message}");
                return false;
            }
        }

        private async Task<bool> CheckForForegroundWindow(uint sessionId)
        {
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        IntPtr server = IntPtr.Zero;
                        IntPtr buffer = IntPtr.Zero;
                        int bytesReturned = 0;
                        try
                        {
                            if (WtsApi.WTSQuerySessionInformation(server, (int)sessionId, WtsApi.WTS_INFO_CLASS.WTSConnectState, out buffer, out bytesReturned))
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            if (buffer != IntPtr.Zero)
                            {
                                WtsApi.WTSFreeMemory(buffer);
                            }
                        }
                        return false;
                    }
                    catch
                    {
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Debug($"Error checking foreground window for session {sessionId}: {ex.Message}");
                return false;
            }
        }

        private async Task<bool> CheckShellReadiness(uint sessionId)
        {
            try
            {
                // Give the shell a moment to finish loading
                await Task.Delay(2000);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Debug($"Error checking shell readiness for session {sessionId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Launches CysaRia.exe in the active console session, with up to 3 attempts.
        /// Serialized per user via a launch lock to avoid duplicate instances.
        /// </summary>
        private bool StartCysaRiaWithRetry(string fullUsername, string cleanUsername)
        {
            object launchLock = GetLaunchLockForUser(cleanUsername);
            lock (launchLock)
            {
                try
                {
                    Logger.Info($"⏳ LAUNCH LOCK ACQUIRED: Starting IMMEDIATE CysaRia launch for {cleanUsername}");
                    bool launched = false;
                    int maxAttempts = 3;

                    for (int attempt = 1; attempt <= maxAttempts && !launched; attempt++)
                    {
                        Logger.Debug($"🚀 Launch attempt {attempt}/{maxAttempts} for CysaRia.exe for user {cleanUsername}");

                        if (IsCysaRiaRunningForUser(cleanUsername))
                        {
                            Logger.Info($"✅ PREVENTED DUPLICATE: CysaRia.exe already running for user {cleanUsername} - starting monitoring only");
                            StartMonitoringCysaRiaProcess(fullUsername, cleanUsername);
                            uint runningSessionId = ProcessLauncher.GetActiveConsoleSessionId();
                            if (runningSessionId != uint.MaxValue) TryLaunchChatAppForUser(runningSessionId, cleanUsername);
                            launched = true;
                            break;
                        }

                        uint sessionId = ProcessLauncher.GetActiveConsoleSessionId();
                        Logger.Info($"🔍 Session check at {DateTime.Now:HH:mm:ss.fff} - Attempt {attempt}, Session ID: {sessionId}");
                        if (sessionId == uint.MaxValue)
                        {
                            Logger.Warn($"⚠️ No active session on attempt {attempt} - waiting 500ms");
                            Thread.Sleep(500);
                            continue;
                        }

                        if (attempt > 1)
                        {
                            Logger.Info($"🔍 Checking if user session is ready for {cleanUsername} (retry attempt)...");
                            bool sessionReady = IsUserSessionReady(cleanUsername, sessionId).GetAwaiter().GetResult();
                            if (!sessionReady)
                            {
                                Logger.Warn($"⏳ User session not ready for {cleanUsername} on attempt {attempt} - waiting 500ms");
                                Thread.Sleep(500);
                                continue;
                            }
                            Logger.Info($"✅ User session ready for {cleanUsername} - proceeding with launch");
                        }
                        else
                        {
                            Logger.Info("🚀 IMMEDIATE LAUNCH: Attempting first launch without session readiness check for speed");
                        }

                        var (childDir, childExe) = GetChildAppAndPath();
                        string childPath = Path.Combine(childDir, childExe);
                        try
                        {
                            Logger.Info($"🚀 Attempting to launch: {childPath}");
                            Logger.Info($"🔍 CysaRia File exists: {File.Exists(childPath)}");
                            uint processId = ProcessLauncher.LaunchProcessAsUser(sessionId, childPath, "", null, true);
                            if (processId != 0)
                            {
                                Logger.Info($"✅ Successfully started CysaRia.exe for user {cleanUsername} with PID: {processId}");
                                Thread.Sleep(300);
                                try
                                {
                                    var started = Process.GetProcessById((int)processId);
                                    if (!started.HasExited)
                                    {
                                        Logger.Info($"✅ Process {processId} confirmed running - starting exit monitoring");
                                        StartMonitoringCysaRiaProcess(fullUsername, cleanUsername);
                                        TryLaunchChatAppForUser(sessionId, cleanUsername);
                                        launched = true;
                                    }
                                    else
                                    {
                                        Logger.Error($"❌ Process {processId} exited immediately - attempt {attempt} failed");
                                    }
                                    started.Dispose();
                                }
                                catch
                                {
                                    Logger.Error($"❌ Process {processId} no longer exists - likely crashed on attempt {attempt}");
                                }
                            }
                            else
                            {
                                Logger.Error($"❌ Failed to start CysaRia.exe for user {cleanUsername} - attempt {attempt}");
                            }
                        }
                        catch (Exception launchEx)
                        {
                            Logger.Error($"❌ Error launching CysaRia on attempt {attempt}: {launchEx.Message}");
                        }

                        if (attempt < maxAttempts && !launched)
                        {
                            Logger.Debug($"⏳ Waiting 3 seconds before retry attempt {attempt + 1}");
                            Thread.Sleep(3000);
                        }
                    }

                    if (!launched)
                    {
                        Logger.Error($"❌ Failed to start CysaRia.exe for user {cleanUsername} after {maxAttempts} attempts");
                    }
                    Logger.Info($"🔓 LAUNCH LOCK RELEASED: Completed launch process for {cleanUsername}");
                    return launched;
                }
                catch (Exception ex)
                {
                    Logger.Error($"❌ Error in StartCysaRiaWithRetry for {cleanUsername}: {ex.Message} stack:{ex.StackTrace}");
                }
            }
            return false;
        }

        private void StartMonitoringCysaRiaProcess(string fullUsername, string cleanUsername)
        {
            try
            {
                if (_childProcessMonitors.ContainsKey(fullUsername))
                {
                    _childProcessMonitors[fullUsername].StopMonitoring();
                    _childProcessMonitors[fullUsername].Dispose();
                    _childProcessMonitors.Remove(fullUsername);
                }

                var monitor = new ProcessExitMonitor("CysaRia");
                monitor.ProcessExitedOccurred += (sender, e) => OnCysaRiaExited(fullUsername, cleanUsername, e);
                _childProcessMonitors[fullUsername] = monitor;
                monitor.StartMonitoring(5000);
                Logger.Info($"🔍 Started monitoring CysaRia.exe process exits for user {cleanUsername}");
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ Error starting CysaRia process monitoring for {cleanUsername}: {ex.Message}");
            }
        }

        private void OnCysaRiaExited(string fullUsername, string childUsername, ProcessExitedEventArgs e)
        {
            try
            {
                Logger.Warn($"💀 JALVIDEX CHILD EXITED: CysaRia.exe (PID {e.ProcessId}) exited at {e.ExitTime} for child user '{childUsername}'");

                bool stillTracked = false;
                lock (_activeChildUsersLock)
                {
                    stillTracked = _activeChildUsers.Contains(childUsername.ToLower());
                }

                if (stillTracked)
                {
                    Logger.Info($"🔄 Child user '{childUsername}' is still being tracked - restarting CysaRia.exe");
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        StartCysaRiaWithRetry(fullUsername, childUsername);
                    });
                }
                else
                {
                    Logger.Debug($"Child user '{childUsername}' no longer being tracked - not restarting CysaRia");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ Error in OnCysaRiaExited for child '{childUsername}': {ex.Message}");
            }
        }

        public static (string, string) GetChildAppAndPath()
        {
            string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432") ??
                                     Environment.GetEnvironmentVariable("ProgramFiles") ??
                                     @"C:\Program Files";
            return (Path.Combine(programFilesPath, "JalviDex", "CysaRia"), "CysaRia.exe");
        }

        public static (string, string) GetChatAppAndPath()
        {
            string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432") ??
                                     Environment.GetEnvironmentVariable("ProgramFiles") ??
                                     @"C:\Program Files";
            return (Path.Combine(programFilesPath, "JalviDex", "Chat"), "3EyesChat.exe");
        }

        private static bool IsChatAppRunningForSession(uint sessionId)
        {
            try
            {
                foreach (var process in Process.GetProcessesByName("3EyesChat"))
                {
                    try
                    {
                        try
                        {
                            if (!process.HasExited && process.SessionId == (int)sessionId) return true;
                        }
                        catch { }
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"IsChatAppRunningForSession({sessionId}): {ex.Message}");
            }
            return false;
        }

        private static void TryLaunchChatAppForUser(uint sessionId, string cleanUsername)
        {
            try
            {
                var (chatDir, chatExe) = GetChatAppAndPath();
                string chatPath = Path.Combine(chatDir, chatExe);
                if (!File.Exists(chatPath))
                {
                    Logger.Warn($"💬 Chat: {chatPath} not present — skipping launch for {cleanUsername} (installer / update did not deliver 3EyesChat.exe).");
                    return;
                }

                // Already running in this session?
                foreach (var process in Process.GetProcessesByName("3EyesChat"))
                {
                    try
                    {
                        try
                        {
                            if (process.SessionId == (int)sessionId) return;
                        }
                        catch { }
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }

                uint processId = ProcessLauncher.LaunchProcessAsUser(sessionId, chatPath, "", null, true);
                if (processId != 0)
                    Logger.Info($"💬 Started 3EyesChat for {cleanUsername} (PID {processId})");
                else
                    Logger.Warn($"💬 Failed to start 3EyesChat for {cleanUsername} (LaunchProcessAsUser returned 0)");
            }
            catch (Exception ex)
            {
                Logger.Warn($"💬 Chat launch error for {cleanUsername}: {ex.Message}");
            }
        }

        private object GetLaunchLockForUser(string username)
        {
            lock (_launchLocksLock)
            {
                if (!_launchLocks.ContainsKey(username))
                {
                    _launchLocks[username] = new object();
                }
                return _launchLocks[username];
            }
        }

        /// <summary>
        /// Kills CysaRia.exe processes owned by users that are not active child users
        /// </summary>
        private void KillOrphanCysaRiaProcesses(List<string> activeUsers)
        {
            try
            {
                var activeSet = new HashSet<string>(activeUsers.Select(u => u.ToLower()));
                var processes = Process.GetProcessesByName("CysaRia");
                if (processes.Length == 0) return;

                foreach (var process in processes)
                {
                    try
                    {
                        try
                        {
                            if (process.HasExited)
                            {
                                continue;
                            }

                            string owner = null;
                            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {process.Id}"))
                            {
                                foreach (ManagementObject mo in searcher.Get())
                                {
                                    string[] argList = new string[] { string.Empty, string.Empty };
                                    int retVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                                    if (retVal == 0) owner = argList[0];
                                    break;
                                }
                            }

                            if (string.IsNullOrEmpty(owner))
                            {
                                continue;
                            }

                            if (!activeSet.Contains(owner.ToLower()))
                            {
                                Logger.Warn($"🧹 ORPHAN SWEEP: Killing CysaRia.exe PID {process.Id} owned by '{owner}' (not in active users)");
                                try
                                {
                                    process.Kill();
                                    process.WaitForExit(3000);
                                }
                                catch (Exception killEx)
                                {
                                    Logger.Debug($"Error killing orphan PID {process.Id}: {killEx.Message}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug($"Error inspecting process {process.Id} in orphan sweep: {ex.Message}");
                        }
                    }
                    finally
                    {
                        process?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Error in KillOrphanCysaRiaProcesses: " + ex.Message);
            }
        }

        private bool Is3EyesProxyRunningForUser(string childUsername)
        {
            try
            {
                var processes = Process.GetProcessesByName("3EyesProxy");
                foreach (var process in processes)
                {
                    try
                    {
                        try
                        {
                            if (process.HasExited)
                            {
                                continue;
                            }

                            string owner = null;
                            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {process.Id}"))
                            {
                                foreach (ManagementObject mo in searcher.Get())
                                {
                                    string[] argList = new string[] { string.Empty, string.Empty };
                                    int retVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                                    if (retVal == 0) owner = argList[0];
                                    break;
                                }
                            }

                            if (!string.IsNullOrEmpty(owner) && string.Equals(owner, childUsername, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        catch { }
                    }
                    finally
                    {
                        try { process.Dispose(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Is3EyesProxyRunningForUser({childUsername}) error: {ex.Message}");
            }
            return false;
        }

        private bool IsCysaRiaRunningForUser(string childUsername)
        {
            try
            {
                Logger.Debug($"🔍 PROCESS CHECK: Checking if CysaRia.exe is running for child user '{childUsername}'");
                var processes = Process.GetProcessesByName("CysaRia");
                Logger.Debug($"🔍 PROCESS CHECK: Found {processes.Length} CysaRia processes total");
                int matchCount = 0;

                foreach (var process in processes)
                {
                    try
                    {
                        try
                        {
                            if (process.HasExited)
                            {
                                Logger.Debug($"🔍 PROCESS CHECK: Process {process.Id} has already exited, skipping");
                                continue;
                            }

                            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {process.Id}"))
                            {
                                foreach (ManagementObject mo in searcher.Get())
                                {
                                    string[] argList = new string[] { string.Empty, string.Empty };
                                    int retVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                                    if (retVal == 0)
                                    {
                                        string processOwner = argList[0];
                                        string domain = argList[1];
                                        Logger.Debug($"🔍 PROCESS CHECK: Process {process.Id} owned by {domain}\\{processOwner}");
                                        if (string.Equals(processOwner, childUsername, StringComparison.OrdinalIgnoreCase))
                                        {
                                            matchCount++;
                                            Logger.Info($"✅ PROCESS CHECK: Found CysaRia.exe (PID {process.Id}) running for child user '{childUsername}'");
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        Logger.Debug($"🔍 PROCESS CHECK: Failed to get owner for process {process.Id}, return code: {retVal}");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug($"Error checking process {process.Id} owner: {ex.Message}");
                            continue;
                        }
                    }
                    finally
                    {
                        process?.Dispose();
                    }
                }

                Logger.Debug($"❌ PROCESS CHECK: No CysaRia.exe process found for child user '{childUsername}'. Checked {processes.Length} processes, found {matchCount} matches.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error checking if CysaRia is running for child user '{childUsername}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Notifies the API about a user login/logout
        /// </summary>
        private void NotifyApiUserStatusChange(string username, string status)
        {
            try
            {
                string cleanUsername = username;
                if (username.Contains("\\"))
                {
                    cleanUsername = username.Split('\\').Last();
                }

                var statusUpdate = new
                {
                    deviceId = device_id,
                    username = cleanUsername,
                    status = status,
                    timestamp = DateTime.UtcNow
                };
                string json = JsonConvert.SerializeObject(statusUpdate);
                string url = websiteRoot + "/api/UpdateUserStatus";

                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string result = wc.UploadString(url, json);
                    Logger.Debug($"Successfully notified API about {status} for user {cleanUsername}: {result}");
                }

                if (IsAdministrator(username))
                {
                    Logger.Info($"User '{cleanUsername}' is an administrator - special handling may be required ******");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error notifying API about {status} for {username}: {ex.Message}");
            }
        }

        private void OnSharedUsersUpdated(List<User> users)
        {
            try
            {
                Logger.Info($"QuadeDor received shared user list update with {users?.Count ?? 0} users");
                foreach (var user in users ?? new List<User>())
                {
                    Logger.Debug($"Updated user in service: {user.Username} ({user.UserId}) - Role: {user.Role}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error processing shared user list update in QuadeDor");
            }
        }

        private void StartChildProcessHealthMonitoring()
        {
            try
            {
                Logger.Info("🔍 Starting continuous CysaRia.exe health monitoring (every 5 seconds)");
                _childProcessHealthTimer = new System.Threading.Timer(CheckChildProcessHealth, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Logger.Error("Error starting child process health monitoring: " + ex.Message);
            }
        }

        private void CheckChildProcessHealth(object state)
        {
            try
            {
                List<string> activeUsers;
                lock (_activeChildUsersLock)
                {
                    activeUsers = new List<string>(_activeChildUsers);
                }

                KillOrphanCysaRiaProcesses(activeUsers);

                foreach (string cleanUsername in activeUsers)
                {
                    try
                    {
                        if (!IsCysaRiaRunningForUser(cleanUsername))
                        {
                            Logger.Warn($"⚠️ HEALTH CHECK: CysaRia.exe NOT running for child user {cleanUsername} - checking session readiness before launch");
                            uint sessionId = ProcessLauncher.GetActiveConsoleSessionId();
                            if (sessionId != uint.MaxValue)
                            {
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        bool sessionReady = await IsUserSessionReady(cleanUsername, sessionId);
                                        if (sessionReady)
                                        {
                                            Logger.Info($"🚀 HEALTH CHECK: Session ready - launching CysaRia for child user '{cleanUsername}'");
                                            StartCysaRiaWithRetry(cleanUsername, cleanUsername);
                                        }
                                        else
                                        {
                                            Logger.Debug($"⏳ HEALTH CHECK: Session not ready for child '{cleanUsername}' - will retry next cycle");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error($"Error in health check launch for child '{cleanUsername}': {ex.Message}");
                                    }
                                });
                            }
                            else
                            {
                                Logger.Debug($"⏳ HEALTH CHECK: No active session for child '{cleanUsername}' - will retry next cycle");
                            }
                        }
                        else
                        {
                            Logger.Debug($"✅ HEALTH CHECK: CysaRia.exe running OK for child user {cleanUsername}");
                        }

                        // Keep the chat app alive in the child's session as well
                        try
                        {
                            uint chatSessionId = ProcessLauncher.GetActiveConsoleSessionId();
                            if (chatSessionId != uint.MaxValue && !IsChatAppRunningForSession(chatSessionId))
                            {
                                Logger.Warn($"⚠️ HEALTH CHECK: 3EyesChat.exe NOT running in session {chatSessionId} for child user '{cleanUsername}' — relaunching");
                                TryLaunchChatAppForUser(chatSessionId, cleanUsername);
                            }
                        }
                        catch (Exception chatEx)
                        {
                            Logger.Warn($"HEALTH CHECK: chat re-launch failed for '{cleanUsername}': {chatEx.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error checking CysaRia health for user {cleanUsername}: {ex.Message}");
                    }
                }

                if (activeUsers.Count > 0)
                {
                    Logger.Debug($"🔍 HEALTH CHECK: Completed check for {activeUsers.Count} active child users: {string.Join(", ", activeUsers)}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in CheckChildProcessHealth: " + ex.Message);
            }
        }

        private void StopChildProcessHealthMonitoring()
        {
            try
            {
                _childProcessHealthTimer?.Dispose();
                _childProcessHealthTimer = null;
                Logger.Info("🛑 Stopped child process health monitoring");
            }
            catch (Exception ex)
            {
                Logger.Error("Error stopping child process health monitoring: " + ex.Message);
            }
        }

        private void StartBlacklistProcessMonitoring()
        {
            try
            {
                Logger.Info("🔍 Starting blacklisted process monitoring (every 10 seconds)");
                _blacklistProcessMonitorTimer = new System.Threading.Timer(CheckForBlacklistedProcesses, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Logger.Error("Error starting blacklist process monitoring: " + ex.Message);
            }
        }

        private void StopBlacklistProcessMonitoring()
        {
            try
            {
                _blacklistProcessMonitorTimer?.Dispose();
                _blacklistProcessMonitorTimer = null;
                Logger.Info("🛑 Stopped blacklist process monitoring");
            }
            catch (Exception ex)
            {
                Logger.Error("Error stopping blacklist process monitoring: " + ex.Message);
            }
        }

        private void StartChildStatusMonitoring()
        {
            try
            {
                Logger.Info("📊 Starting child status monitoring (every 60s, dedup'd — reports only when problem set changes)");
                _childStatusMonitorTimer = new System.Threading.Timer(CheckChildStatusAndReportProblems, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));

                _serviceStartTime = DateTime.UtcNow;
                Logger.Info("💓 Starting service heartbeat (every 60 seconds)");
                _heartbeatTimer = new System.Threading.Timer(SendHeartbeat, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60));

                SendServiceStartupReport();
            }
            catch (Exception ex)
            {
                Logger.Error("Error starting child status monitoring: " + ex.Message);
            }
        }

        private void SendServiceStartupReport()
        {
            try
            {
                string rootCertPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "JalviDex", "Certificates", "rootCert.pfx");
                string proxyExePath = @"C:\ProgramData\3Eyes\3Prox\3EyesProxy.exe";
                var (childDir, childExe) = GetChildAppAndPath();
                string childExePath = Path.Combine(childDir, childExe);

                var report = new
                {
                    deviceId = device_id,
                    timestamp = DateTime.UtcNow.ToString("o"),
                    eventType = "service_startup",
                    reportType = "startup_report",
                    message = "QuadeDor started",
                    serviceStartTime = _serviceStartTime.ToString("o"),
                    rootCertExists = File.Exists(rootCertPath),
                    rootCertPath = rootCertPath,
                    proxyExeExists = File.Exists(proxyExePath),
                    childExeExists = File.Exists(childExePath),
                    childExePath = childExePath,
                    isProxyRunning = _proxyManager?.IsProxyRunning ?? false,
                    serviceVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
                    versionXml = ComponentVersionInfo.GetVersionXml("QuadeDor")
                };
                string json = JsonConvert.SerializeObject(report);
                string url = websiteRoot + "/api/ServiceHeartbeat";

                Task.Run(() =>
                {
                    try
                    {
                        using (var c = CreateDirectHttpClient(15))
                        {
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var resp = c.PostAsync(url, content).Result;
                            Logger.Info($"Service startup report sent: {resp.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to send service startup report: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error preparing service startup report: " + ex.Message);
            }
        }

        private void StopChildStatusMonitoring()
        {
            try
            {
                _childStatusMonitorTimer?.Dispose();
                _childStatusMonitorTimer = null;
                Logger.Info("🛑 Stopped child status monitoring");

                _heartbeatTimer?.Dispose();
                _heartbeatTimer = null;
                Logger.Info("🛑 Stopped service heartbeat");
            }
            catch (Exception ex)
            {
                Logger.Error("Error stopping child status monitoring: " + ex.Message);
            }
        }

        private void SendHeartbeat(object state)
        {
            try
            {
                List<string> activeUsers;
                lock (_activeChildUsersLock)
                {
                    activeUsers = new List<string>(_activeChildUsers);
                }

                var childStatuses = new List<object>();
                foreach (string user in activeUsers)
                {
                    bool isRunning = IsCysaRiaRunningForUser(user);
                    childStatuses.Add(new { username = user, isChildProcessRunning = isRunning });
                }

                var heartbeat = new
                {
                    deviceId = device_id,
                    timestamp = DateTime.UtcNow,
                    serviceStartTime = _serviceStartTime,
                    uptimeSeconds = (DateTime.UtcNow - _serviceStartTime).TotalSeconds,
                    isProxyRunning = _proxyManager?.IsProxyRunning ?? false,
                    activeChildUsers = activeUsers,
                    childStatuses = childStatuses,
                    eventType = "service_heartbeat",
                    versionXml = ComponentVersionInfo.GetVersionXml("QuadeDor")
                };
                string json = JsonConvert.SerializeObject(heartbeat);
                string url = websiteRoot + "/api/ServiceHeartbeat";

                _ = Task.Run(async () =>
                {
                    try
                    {
                        using (var client = CreateDirectHttpClient(30))
                        {
                            client.Timeout = TimeSpan.FromSeconds(30);
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var response = await client.PostAsync(url, content);
                            if (response.IsSuccessStatusCode)
                            {
                                Logger.Debug($"💓 HEARTBEAT: Sent successfully - {activeUsers.Count} active users, uptime: {(DateTime.UtcNow - _serviceStartTime).TotalMinutes:F1} minutes");
                            }
                            else
                            {
                                Logger.Warn($"💓 HEARTBEAT: Server returned {response.StatusCode}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("💓 HEARTBEAT: Failed to send - " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error preparing heartbeat: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks CysaRia and 3EyesProxy for every active child and reports problems,
        /// only when the problem set changes or at most every 15 minutes for an unchanged set.
        /// </summary>
        private void CheckChildStatusAndReportProblems(object state)
        {
            try
            {
                List<string> activeUsers;
                lock (_activeChildUsersLock)
                {
                    activeUsers = new List<string>(_activeChildUsers);
                }

                if (activeUsers.Count == 0)
                {
                    return;
                }

                foreach (string cleanUsername in activeUsers)
                {
                    try
                    {
                        var problems = new List<string>();

                        bool isChildRunning = IsCysaRiaRunningForUser(cleanUsername);
                        if (!isChildRunning)
                        {
                            problems.Add("CysaRia.exe is not running");
                            Logger.Warn($"📊 STATUS PROBLEM: CysaRia.exe NOT running for user '{cleanUsername}'");
                        }

                        bool isProxyRunning = Is3EyesProxyRunningForUser(cleanUsername);
                        if (!isProxyRunning)
                        {
                            problems.Add("3EyesProxy process is not running");
                            Logger.Warn($"📊 STATUS PROBLEM: 3EyesProxy NOT running for user '{cleanUsername}'");
                        }

                        if (problems.Count > 0)
                        {
                            string problemKey = string.Join("|", problems.OrderBy(p => p));
                            DateTime now = DateTime.UtcNow;
                            bool shouldReport;
                            lock (_lastProblemReportLock)
                            {
                                if (!_lastProblemKeyByUser.TryGetValue(cleanUsername, out var last))
                                {
                                    shouldReport = true;
                                }
                                else if (last.key != problemKey)
                                {
                                    shouldReport = true;
                                }
                                else if ((now - last.at).TotalMinutes >= 15)
                                {
                                    shouldReport = true;
                                }
                                else
                                {
                                    shouldReport = false;
                                }

                                if (shouldReport) _lastProblemKeyByUser[cleanUsername] = (problemKey, now);
                            }

                            if (shouldReport)
                                ReportChildStatusProblems(cleanUsername, isChildRunning, isProxyRunning, true, problems);
                            else
                                Logger.Debug($"📊 STATUS: unchanged problems for '{cleanUsername}', skipping POST (dedup)");
                        }
                        else
                        {
                            lock (_lastProblemReportLock)
                            {
                                _lastProblemKeyByUser.Remove(cleanUsername);
                            }
                            Logger.Debug($"📊 STATUS OK: All checks passed for user '{cleanUsername}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error checking status for user '{cleanUsername}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in CheckChildStatusAndReportProblems: " + ex.Message);
            }
        }

        private void ReportChildStatusProblems(string username, bool isChildProcessRunning, bool isProxyProcessRunning, bool isProxyConfigured, List<string> problems)
        {
            try
            {
                var report = new
                {
                    deviceId = device_id,
                    username = username,
                    timestamp = DateTime.UtcNow,
                    isChildProcessRunning = isChildProcessRunning,
                    isProxyProcessRunning = isProxyProcessRunning,
                    isProxyConfigured = isProxyConfigured,
                    problems = problems,
                    eventType = "child_status_problem"
                };
                string json = JsonConvert.SerializeObject(report);
                string url = websiteRoot + "/api/ReportChildStatusProblem";

                _ = Task.Run(async () =>
                {
                    try
                    {
                        using (var client = CreateDirectHttpClient(30))
                        {
                            client.Timeout = TimeSpan.FromSeconds(30);
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var response = await client.PostAsync(url, content);
                            if (response.IsSuccessStatusCode)
                            {
                                Logger.Info($"📊 STATUS: Reported problems to server for user '{username}': {string.Join(", ", problems)}");
                            }
                            else
                            {
                                Logger.Error($"📊 STATUS: Failed to report problems to server: {response.StatusCode}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("📊 STATUS: Error reporting problems to server: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error preparing status problem report: " + ex.Message);
            }
        }

        /// <summary>
        /// Terminates blacklisted processes owned by active child users
        /// </summary>
        private void CheckForBlacklistedProcesses(object state)
        {
            try
            {
                if (allUserSettings == null || allUserSettings.blacklistProcesses == null || allUserSettings.blacklistProcesses.Count == 0)
                {
                    return;
                }

                List<string> activeUsers;
                lock (_activeChildUsersLock)
                {
                    activeUsers = new List<string>(_activeChildUsers);
                }

                if (activeUsers.Count == 0)
                {
                    return;
                }

                foreach (var blacklisted in allUserSettings.blacklistProcesses)
                {
                    if (string.IsNullOrWhiteSpace(blacklisted.ProcessName))
                    {
                        continue;
                    }

                    string processName = blacklisted.ProcessName.Replace(".exe", "").Trim();
                    try
                    {
                        var processes = Process.GetProcessesByName(processName);
                        if (processes.Length > 0)
                        {
                            Logger.Debug($"🔍 BLACKLIST CHECK: Found {processes.Length} process(es) named '{processName}'");
                        }

                        foreach (var process in processes)
                        {
                            try
                            {
                                try
                                {
                                    if (process.HasExited)
                                    {
                                        continue;
                                    }

                                    using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {process.Id}"))
                                    {
                                        foreach (ManagementObject mo in searcher.Get())
                                        {
                                            string[] argList = new string[] { string.Empty, string.Empty };
                                            int retVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                                            if (retVal == 0)
                                            {
                                                string processOwner = argList[0];
                                                if (activeUsers.Any(u => string.Equals(u, processOwner, StringComparison.OrdinalIgnoreCase)))
                                                {
                                                    Logger.Warn($"🚫 BLACKLIST KILL: Terminating blacklisted process '{processName}' (PID {process.Id}) for user '{processOwner}'");
                                                    try
                                                    {
                                                        process.CloseMainWindow();
                                                        if (!process.WaitForExit(2000))
                                                        {
                                                            Logger.Debug($"💀 BLACKLIST: Graceful shutdown failed for PID {process.Id}, forcing termination");
                                                            process.Kill();
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        Logger.Debug($"💀 BLACKLIST: Forcing termination for PID {process.Id}");
                                                        process.Kill();
                                                    }

                                                    Logger.Info($"✅ BLACKLIST: Successfully terminated '{processName}' (PID {process.Id}) for user '{processOwner}'");
                                                    LogBlacklistedProcessKillToApi(processOwner, processName, process.Id);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"❌ BLACKLIST: Error checking/terminating process {process.Id}: {ex.Message}");
                                }
                            }
                            finally
                            {
                                process?.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error checking for blacklisted process '{processName}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in CheckForBlacklistedProcesses: " + ex.Message);
            }
        }

        private void LogBlacklistedProcessKillToApi(string username, string processName, int processId)
        {
            try
            {
                var logEntry = new
                {
                    deviceId = device_id,
                    username = username,
                    processName = processName,
                    processId = processId,
                    eventType = "blacklisted_process_killed",
                    timestamp = DateTime.UtcNow
                };
                string json = JsonConvert.SerializeObject(logEntry);
                string url = websiteRoot + "/api/LogSecurityEvent";

                _ = Task.Run(async () =>
                {
                    try
                    {
                        using (var client = CreateDirectHttpClient(30))
                        {
                            client.Timeout = TimeSpan.FromSeconds(30);
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var response = await client.PostAsync(url, content);
                            if (response.IsSuccessStatusCode)
                            {
                                Logger.Debug($"Successfully logged blacklisted process kill to API for user {username}");
                            }
                            else
                            {
                                Logger.Error($"Failed to log blacklisted process kill to API: {response.StatusCode}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error logging blacklisted process kill to API: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error preparing blacklisted process kill log for API: " + ex.Message);
            }
        }

        private void OnSseEventReceived(object sender, SseEventArgs e)
        {
            try
            {
                SseEvent sseEvent = e.Event;
                Logger.Info($"📡 SSE Event received - Type: {sseEvent.EventType}, ID: {sseEvent.Id}");
                Logger.Debug($"📡 SSE Event data: {sseEvent.Data}");
                HandleSseEvent(sseEvent.Data);
            }
            catch (Exception ex)
            {
                Logger.Error("❌ SSE: Error processing SSE event: " + ex.Message);
            }
        }

        private void OnSseConnectionOpened(object sender, string message)
        {
            Logger.Info("✅ SSE: Connection opened - " + message);
        }

        private void OnSseConnectionClosed(object sender, string message)
        {
            Logger.Warn("⚠️ SSE: Connection closed - " + message);
        }

        private void OnSseConnectionError(object sender, Exception ex)
        {
            Logger.Error("❌ SSE: Connection error - " + ex.Message);
        }

        /// <summary>
        /// Parses an SSE event payload (XML) and dispatches it by its action
        /// </summary>
        private void HandleSseEvent(string data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(data))
                {
                    Logger.Debug("📡 SSE: Empty event data, ignoring");
                    return;
                }

                if (data.StartsWith("{"))
                {
                    Logger.Debug("📡 SSE: Received JSON data, expected XML. Data: " + data);
                    return;
                }

                XElement xml = XElement.Parse(data);
                string action = xml.Element("action")?.Value;
                Logger.Info("📡 SSE: Parsed action: " + action);

                if (action == "whitelist_update")
                {
                    Logger.Info("📡 SSE: Whitelist update received");
                    UpdateProxyWhitelist(xml);
                }
                else if (action == "blacklist_update")
                {
                    Logger.Info("📡 SSE: Blacklist update received");
                    UpdateProxyBlacklist(xml);
                }
                else if (action == "proxy_rules_update")
                {
                    Logger.Info("📡 SSE: Full proxy rules update received");
                    UpdateProxyRules(xml);
                }
                else
                {
                    Logger.Debug($"📡 SSE: Unknown action '{action}', ignoring");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ SSE: Error parsing event data: {ex.Message}\nData: {data}");
            }
        }

        private void UpdateProxyWhitelist(XElement xml)
        {
            try
            {
                XElement dataElement = xml.Element("data");
                if (dataElement == null)
                {
                    Logger.Warn("⚠️ SSE: No data element in whitelist update");
                    return;
                }

                XElement whitelistElement = dataElement.Element("whitelist");
                if (whitelistElement == null)
                {
                    Logger.Warn("⚠️ SSE: No whitelist element in data");
                    return;
                }

                var urls = new List<string>();
                foreach (XElement urlElement in whitelistElement.Elements("url"))
                {
                    string url = urlElement.Value?.Trim();
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        urls.Add(url);
                    }
                }

                if (urls.Count == 0)
                {
                    Logger.Warn("⚠️ SSE: No URLs found in whitelist update");
                    return;
                }

                Logger.Info($"📡 SSE: Updating whitelist with {urls.Count} URLs");
                UpdateProxyRulesFile(urls, null);
            }
            catch (Exception ex)
            {
                Logger.Error("❌ SSE: Error updating whitelist: " + ex.Message);
            }
        }

        private void UpdateProxyBlacklist(XElement xml)
        {
            try
            {
                XElement dataElement = xml.Element("data");
                if (dataElement == null)
                {
                    Logger.Warn("⚠️ SSE: No data element in blacklist update");
                    return;
                }

                XElement blacklistElement = dataElement.Element("blacklist");
                if (blacklistElement == null)
                {
                    Logger.Warn("⚠️ SSE: No blacklist element in data");
                    return;
                }

                var urls = new List<string>();
                foreach (XElement urlElement in blacklistElement.Elements("url"))
                {
                    string url = urlElement.Value?.Trim();
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        urls.Add(url);
                    }
                }

                if (urls.Count == 0)
                {
                    Logger.Warn("⚠️ SSE: No URLs found in blacklist update");
                    return;
                }

                Logger.Info($"📡 SSE: Updating blacklist with {urls.Count} URLs");
                UpdateProxyRulesFile(null, urls);
            }
            catch (Exception ex)
            {
                Logger.Error("❌ SSE: Error updating blacklist: " + ex.Message);
            }
        }

        private void UpdateProxyRules(XElement xml)
        {
            try
            {
                XElement dataElement = xml.Element("data");
                if (dataElement == null)
                {
                    Logger.Warn("⚠️ SSE: No data element in proxy rules update");
                    return;
                }

                var whitelistUrls = new List<string>();
                XElement whitelistElement = dataElement.Element("whitelist");
                if (whitelistElement != null)
                {
                    foreach (XElement urlElement in whitelistElement.Elements("url"))
                    {
                        string url = urlElement.Value?.Trim();
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            whitelistUrls.Add(url);
                        }
                    }
                }

                var blacklistUrls = new List<string>();
                XElement blacklistElement = dataElement.Element("blacklist");
                if (blacklistElement != null)
                {
                    foreach (XElement urlElement in blacklistElement.Elements("url"))
                    {
                        string url = urlElement.Value?.Trim();
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            blacklistUrls.Add(url);
                        }
                    }
                }

                Logger.Info($"📡 SSE: Updating proxy rules - Whitelist: {whitelistUrls.Count} URLs, Blacklist: {blacklistUrls.Count} URLs");
                UpdateProxyRulesFile(whitelistUrls, blacklistUrls);
            }
            catch (Exception ex)
            {
                Logger.Error("❌ SSE: Error updating proxy rules: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the given whitelist/blacklist into the proxy rules file; a null list leaves that part unchanged
        /// </summary>
        private void UpdateProxyRulesFile(List<string> whitelistUrls = null, List<string> blacklistUrls = null)
        {
            try
            {
                string rulesFilePath = ConfigurationManager.AppSettings["ProxyRulesFile"] ?? @"C:\ProgramData\3Eyes\proxy_rules.json";
                Logger.Info("📝 PROXY RULES: Updating rules file: " + rulesFilePath);

                dynamic rules;
                if (File.Exists(rulesFilePath))
                {
                    string existingJson = File.ReadAllText(rulesFilePath);
                    rules = JsonConvert.DeserializeObject<object>(existingJson);
                }
                else
                {
                    rules = new Newtonsoft.Json.Linq.JObject
                    {
                        ["whitelist"] = new Newtonsoft.Json.Linq.JArray(),
                        ["blacklist"] = new Newtonsoft.Json.Linq.JArray()
                    };
                }

                if (whitelistUrls != null)
                {
                    rules.whitelist = Newtonsoft.Json.Linq.JArray.FromObject(whitelistUrls);
                    Logger.Info($"✅ PROXY RULES: Updated whitelist with {whitelistUrls.Count} URLs");
                }

                if (blacklistUrls != null)
                {
                    rules.blacklist = Newtonsoft.Json.Linq.JArray.FromObject(blacklistUrls);
                    Logger.Info($"✅ PROXY RULES: Updated blacklist with {blacklistUrls.Count} URLs");
                }

                string updatedJson = JsonConvert.SerializeObject(rules, Formatting.Indented);
                File.WriteAllText(rulesFilePath, updatedJson);
                Logger.Info("✅ PROXY RULES: Successfully updated proxy_rules.json");
                Logger.Info("💡 PROXY RULES: Proxy will reload rules automatically on next request");
            }
            catch (Exception ex)
            {
                Logger.Error("❌ PROXY RULES: Error updating rules file: " + ex.Message);
            }
        }
    }

}
