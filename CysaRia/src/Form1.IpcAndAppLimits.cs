using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuadeDor;
using ZetaIpc.Runtime.Server;

namespace CysaRia
{
    public partial class Form1 : Form
    {
        private IpcServer _ipcServer;

        /// <summary>
        /// Listens for the service's requests (showApp, mustGetMoreTime, blocked_download) on
        /// port 12000, where QuadeDor sends them.
        /// </summary>
        private void StartIpcServer()
        {
            try
            {
                _ipcServer = new IpcServer();
                _ipcServer.ReceivedRequest += Ipc_server_ReceivedRequest;
                _ipcServer.ReceivedRequest += HandleIpcRequest;
                _ipcServer.Start(12000);
                Logger.Info("IPC server listening on port 12000");
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not start IPC server on port 12000: {ex.Message}");
            }
        }

        /// <summary>Starts the WebView2 engine and attaches the device-registration handlers.</summary>
        private async Task InitializeWebViewAsync()
        {
            try
            {
                await webViewMain.EnsureCoreWebView2Async();
                webViewMain.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                webViewMain.CoreWebView2.PermissionRequested += WebView2_PermissionRequested;
                Logger.Info("WebView2 initialized");
            }
            catch (Exception ex)
            {
                Logger.Warn($"WebView2 not available: {ex.Message}");
            }
        }

        private void AccessWindowTimer_Tick(object sender, EventArgs e)
        {
            _ = CheckAccessWindowStatusAsync();
        }

        /// <summary>
        /// Outside every access window (and without temporary access) the full-screen blocker is
        /// shown; inside one, the 15/5/1 minute warnings are checked. Without access windows the
        /// computer is not limited.
        /// </summary>
        private Task CheckAccessWindowStatusAsync()
        {
            try
            {
                var windows = allUserSettings?.accessWindows;
                if (windows == null || windows.Count == 0) return Task.CompletedTask;

                var now = DateTime.Now;
                if (_temporaryAccessUntil.HasValue)
                {
                    if (_temporaryAccessUntil.Value > now) return Task.CompletedTask;
                    Logger.Info("Temporary access has ended");
                    _temporaryAccessUntil = null;
                }

                var current = windows.Where(w => w != null && IsCurrentTimeInAccessWindow(w, now)).ToList();
                if (current.Count == 0)
                {
                    // Posted, so that a caller such as Form1_Load goes on while the modal blocker is up.
                    BeginInvoke(new Action(ShowAccessDeniedBlocker));
                    return Task.CompletedTask;
                }
                foreach (var window in current) CheckAccessWindowWarning(window, now);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error checking access window status: {ex.Message}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the external proxy when it is not running and points Windows at it once it runs.
        /// </summary>
        private async Task TryStartProxyAndEnableSettings()
        {
            try
            {
                if (proxyManager == null) return;
                if (!proxyManager.IsExternalProxyRunning)
                {
                    var result = await Task.Run(() => proxyManager.StartProxyWithDiagnostics(current_username, device_id, websiteRoot));
                    if (!result.ProxyRunning)
                    {
                        Logger.Warn("Proxy could not be started: " + result.Summary);
                        ReportProxyStatus(result, result.CertificateFound ? "proxy_down" : "cert_not_found");
                        return;
                    }
                }
                WindowsProxyByRegistry.CreateProxySettingsInWindowsRegistry(ProxyServerManager.ProxyPort);
                Logger.Info("Proxy running and Windows proxy settings enabled");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error starting proxy: {ex.Message}");
            }
        }

        /// <summary>
        /// Puts the filtering proxy's certificate (downloaded when missing) into the user's trusted
        /// root store, so that filtered HTTPS pages open without warnings.
        /// </summary>
        private async Task InstallProxyCertificate()
        {
            await Task.Run(() =>
            {
                try
                {
                    string path = ProxyServerManager.CertificatePath;
                    if (!File.Exists(path) && !ProxyServerManager.DownloadCertificate(websiteRoot, device_id, Logger.Info))
                    {
                        ReportProxyStatus(null, "cert_not_found", "Proxy certificate could not be downloaded for installation");
                        return;
                    }
                    using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(new X509Certificate2(path));
                    }
                    Logger.Info("Proxy certificate installed in the user's root store: " + path);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Could not install proxy certificate: {ex.Message}");
                    ReportProxyStatus(null, "cert_install_failed", "Could not install proxy certificate: " + ex.Message);
                }
            });
        }

        /// <summary>Fetches this user's daily app limits and hands them to the enforcer.</summary>
        private async Task RefreshAppLimits()
        {
            try
            {
                // The constructor calls this before Form1_Load sets device_id and current_username.
                string url = $"{websiteRoot}/api/GetAppLimits?deviceId={Uri.EscapeDataString(device_id ?? ComputerIdentifier.GetUniqueComputerId())}&username={Uri.EscapeDataString(current_username ?? GetCurrentUsername().ToLower())}";
                using (var client = CreateDirectHttpClient(30))
                {
                    string json = await client.GetStringAsync(url);
                    var limits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var limit in JArray.Parse(json))
                        limits[(string)limit["processName"]] = (int)limit["dailyLimitMinutes"];
                    _appLimitEnforcer?.SetLimits(limits);
                    Logger.Info($"App limits refreshed: {string.Join(", ", limits.Select(l => l.Key + "=" + l.Value + "min"))}");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not refresh app limits: {ex.Message}");
            }
        }

        private void OnAppLimitWarning(string processName, int minutesLeft)
        {
            Logger.Info($"App limit warning: {processName} has {minutesLeft} minute(s) left today");
            BeginInvoke(new Action(() => notifyIconObject.ShowBalloonTip(10000, "Time limit",
                $"{processName}: {minutesLeft} minute{(minutesLeft == 1 ? "" : "s")} left today. It will close when the time is up.", ToolTipIcon.Warning)));
        }

        private void OnAppLimitExceeded(string processName, int limitMinutes)
        {
            var closed = KillProcessesByName(new List<string> { processName });
            if (closed.Count == 0) return;
            Logger.Warn($"App limit exceeded: closed {processName} (limit {limitMinutes} minutes a day)");
            BeginInvoke(new Action(() => notifyIconObject.ShowBalloonTip(10000, "Time limit reached",
                $"{processName} was closed: its {limitMinutes} minutes for today are used up.", ToolTipIcon.Info)));
            _ = SendUsageDataToService(true);
        }

        /// <summary>
        /// Posts each program's focus time since the last report (per-program totals of today
        /// minus what was already sent); immediate is set for the last report before exit or lock.
        /// </summary>
        private async Task SendUsageDataToService(bool immediate)
        {
            try
            {
                if (_processFocusMonitor == null || device_id == null) return;
                var usage = new List<object>();
                var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                lock (_lastSentLock)
                {
                    foreach (var stats in _processFocusMonitor.GetCurrentUsageStats().Values)
                    {
                        int total = (int)stats.TotalFocusTime.TotalSeconds;
                        _lastSentSecondsByProcess.TryGetValue(stats.ProcessName, out int sent);
                        if (total < sent) sent = 0; // a new day started
                        if (total == sent) continue;
                        usage.Add(new { processName = stats.ProcessName, seconds = total - sent, totalSecondsToday = total });
                        totals[stats.ProcessName] = total;
                    }
                }
                if (usage.Count == 0) return;

                var payload = new { device_id, username = current_username, immediate, timestamp = DateTime.UtcNow.ToString("o"), usage };
                using (var client = CreateDirectHttpClient(immediate ? 10 : 30))
                {
                    var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(websiteRoot + "/api/ReportAppUsage", content);
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn($"Usage report returned {response.StatusCode}");
                        return;
                    }
                }
                lock (_lastSentLock)
                    foreach (var total in totals) _lastSentSecondsByProcess[total.Key] = total.Value;
                Logger.Info($"Usage reported for {usage.Count} program(s)");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error sending usage data: {ex.Message}");
            }
        }
    }
}
