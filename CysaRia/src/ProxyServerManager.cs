using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JalviDexWebsite.Models;
using Newtonsoft.Json;
using NLog;

namespace CysaRia
{
    /// <summary>
    /// Starts and stops the external filtering proxy (eltaBexProxy.exe) that listens on
    /// 127.0.0.1:8080, and writes the rules file it reads. Paths come from the app settings
    /// ProxyExePath and ProxyRulesFile (environment variables expanded, relative to the program
    /// folder).
    /// </summary>
    public class ProxyServerManager
    {
        public const int ProxyPort = 8080;
        private readonly Logger _logger;
        private readonly int _port;
        private readonly string _allowUrl;
        private readonly object _lock = new object();
        private Process _proxyProcess;
        private AllUserSettings _settings;

        /// <param name="port">Port of the former in-process proxy; only logged.</param>
        /// <param name="allowUrl">The parent's allow page, which the block page leads to.</param>
        public ProxyServerManager(Logger logger, int port, string allowUrl)
        {
            _logger = logger;
            _port = port;
            _allowUrl = allowUrl;
        }

        public static string ProxyExePath => SettingPath("ProxyExePath", @"C:\ProgramData\eltaBex\3Prox\eltaBexProxy.exe");
        public static string RulesFilePath => SettingPath("ProxyRulesFile", @"C:\ProgramData\eltaBex\proxy_rules.json");
        public static string CertificatePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltaBex", "mitmproxy-cert.pem");

        private static string SettingPath(string key, string fallback)
        {
            string value = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings[key] ?? fallback);
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
        }

        public bool IsExternalProxyRunning
        {
            get { lock (_lock) return _proxyProcess != null && !_proxyProcess.HasExited; }
        }

        /// <summary>PID of the proxy this manager started, 0 when none runs.</summary>
        public int ExternalProxyPid
        {
            get { lock (_lock) return IsExternalProxyRunning ? _proxyProcess.Id : 0; }
        }

        public void UpdateUserSettings(AllUserSettings settings)
        {
            _settings = settings;
        }

        /// <summary>Writes the whitelist and blacklist URLs to the rules file the proxy reads.</summary>
        public void UpdateLocalProxyRules(AllUserSettings settings)
        {
            try
            {
                var rules = new
                {
                    whitelist = (settings?.whitelists ?? new System.Collections.Generic.List<Whitelist>()).Select(w => w.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToList(),
                    blacklist = (settings?.blacklists ?? new System.Collections.Generic.List<Blacklist>()).Select(b => b.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToList(),
                };
                string path = RulesFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(rules, Formatting.Indented));
                _logger.Info($"Proxy rules written to {path}: {rules.whitelist.Count} whitelist, {rules.blacklist.Count} blacklist");
            }
            catch (Exception ex)
            {
                _logger.Error($"Could not write proxy rules: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes sure the files are there, finds or downloads the proxy certificate, starts the
        /// proxy and waits until it listens on 8080. Each step is in the result's log.
        /// </summary>
        public ProxyDiagnosticResult StartProxyWithDiagnostics(string username, string deviceId, string websiteRoot)
        {
            var result = new ProxyDiagnosticResult();
            void Log(string line) => result.DiagnosticLog.Add(DateTime.Now.ToString("HH:mm:ss") + " " + line);
            lock (_lock)
            {
                try
                {
                    Log($"Starting filtering proxy for '{username}' on device {deviceId} (former port {_port}, allow page {_allowUrl})");
                    if (IsExternalProxyRunning)
                    {
                        Log($"Proxy already running (PID {_proxyProcess.Id})");
                        result.FilesReady = result.CertificateFound = result.ProcessStarted = result.ProcessStillAlive = result.ProxyRunning = true;
                        return result;
                    }

                    string exe = ProxyExePath, rules = RulesFilePath;
                    if (!File.Exists(rules)) UpdateLocalProxyRules(_settings);
                    result.FilesReady = File.Exists(exe) && File.Exists(rules);
                    Log($"Proxy program {exe}: {(File.Exists(exe) ? "found" : "MISSING")}; rules {rules}: {(File.Exists(rules) ? "found" : "MISSING")}");
                    if (!result.FilesReady)
                    {
                        result.FailureReason = "Proxy files missing: " + (File.Exists(exe) ? rules : exe);
                        return result;
                    }

                    result.CertificateFound = File.Exists(CertificatePath);
                    if (!result.CertificateFound)
                    {
                        result.CertificateDownloaded = DownloadCertificate(websiteRoot, deviceId, Log);
                        result.CertificateFound = result.CertificateDownloaded;
                    }
                    Log($"Certificate {CertificatePath}: {(result.CertificateFound ? "found" : "not found")}");
                    if (!result.CertificateFound)
                    {
                        result.FailureReason = "Proxy certificate not found and could not be downloaded";
                        return result;
                    }

                    _proxyProcess = Process.Start(new ProcessStartInfo(exe, $"\"{rules}\" {ProxyPort}")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = Path.GetDirectoryName(exe),
                    });
                    result.ProcessStarted = _proxyProcess != null;
                    Log($"Proxy process started: PID {_proxyProcess?.Id}");

                    bool listening = WaitForListener(TimeSpan.FromSeconds(10));
                    result.ProcessStillAlive = !_proxyProcess.HasExited;
                    result.ProxyRunning = listening && result.ProcessStillAlive;
                    Log($"Listening on 127.0.0.1:{ProxyPort}: {listening}; process alive: {result.ProcessStillAlive}");
                    if (!result.ProxyRunning)
                        result.FailureReason = result.ProcessStillAlive ? $"Proxy does not listen on port {ProxyPort}" : $"Proxy exited with code {_proxyProcess.ExitCode}";
                }
                catch (Exception ex)
                {
                    result.FailureReason = ex.GetType().Name + ": " + ex.Message;
                    Log("Error: " + result.FailureReason);
                }
                return result;
            }
        }

        internal static bool DownloadCertificate(string websiteRoot, string deviceId, Action<string> log)
        {
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var response = client.GetAsync($"{websiteRoot}/api/GetProxyCertificate?deviceId={Uri.EscapeDataString(deviceId ?? "")}").Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        log($"Certificate download: {(int)response.StatusCode}");
                        return false;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(CertificatePath));
                    File.WriteAllBytes(CertificatePath, response.Content.ReadAsByteArrayAsync().Result);
                    log("Certificate downloaded to " + CertificatePath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                log("Certificate download failed: " + ex.Message);
                return false;
            }
        }

        private bool WaitForListener(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until && !_proxyProcess.HasExited)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, ProxyPort);
                        return true;
                    }
                }
                catch (SocketException) { Thread.Sleep(200); }
            }
            return false;
        }

        public void StopExternalProxy()
        {
            lock (_lock)
            {
                if (_proxyProcess == null) return;
                try
                {
                    if (!_proxyProcess.HasExited)
                    {
                        _proxyProcess.Kill();
                        _proxyProcess.WaitForExit(5000);
                    }
                    _logger.Info($"External proxy stopped (PID {_proxyProcess.Id})");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Could not stop external proxy: {ex.Message}");
                }
                _proxyProcess.Dispose();
                _proxyProcess = null;
            }
        }

        public Task StopAsync() => Task.Run(() => StopExternalProxy());
    }
}
