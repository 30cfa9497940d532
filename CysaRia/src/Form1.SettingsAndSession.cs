using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

using Newtonsoft.Json;

using JalviDexManager;

using NLog;

using JalviDexWebsite.Models;
using QuadeDor;


namespace CysaRia
{
    /// <summary>
    /// Main application form that manages the CysaRia proxy server and user interface.
    /// Handles application initialization, user authentication, proxy configuration, and usage tracking.
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// Gets the current logged-in user's username and user type from the Windows session.
        /// Returns a tuple containing the username and UserType enum value.
        /// </summary>
        /// <returns>A tuple with Username (string) and Type (UserType enum).</returns>
        public (string Username, UserType Type) GetCurrentUserInfo()
        {
            return (GetCurrentUsername(), GetCurrentUserType());
        }

        /// <summary>
        /// Gets the Windows version as a string.
        /// Returns a friendly version name like "10", "11", "8.1", etc.
        /// </summary>
        /// <returns>Windows version string or "Unknown" if unable to determine.</returns>
        public string GetWindowsVersion()
        {
            try
            {
                // Use Environment.OSVersion for version info
                var version = Environment.OSVersion.Version;

                // Map to friendly version names
                if (version.Major == 10 && version.Minor == 0)
                {
                    // Windows 10 or 11 (same version number, different build)
                    int buildNumber = version.Build;
                    // Windows 10 and 11 share version 10.0; build 22000 and above is reported as
                    // 11. Outside a manifest declaring support, OSVersion may report an older
                    // version.
                    return buildNumber >= 22000 ? "11" : "10";
                }
                else if (version.Major == 6 && version.Minor == 3)
                {
                    return "8.1";
                }
                else if (version.Major == 6 && version.Minor == 2)
                {
                    return "8";
                }
                else if (version.Major == 6 && version.Minor == 1)
                {
                    return "7";
                }

                // Return major.minor format for other versions
                return $"{version.Major}.{version.Minor}";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get Windows version");
                return "Unknown";
            }
        }

        /// <summary>
        /// Calls the CheckinCurrentUser API endpoint to register the child device
        /// Returns true if successful, false otherwise
        /// </summary>
        public async Task<bool> CheckinCurrentUser()
        {
            try
            {
                Logger.Info($"Starting user checkin");
                // Create a new HttpClient with shorter timeout for API calls
                using (var client = CreateDirectHttpClient(30)) // 30 second timeout
                {
                    // Build the API URL with query parameters
                    string apiUrl = $"https://eltabex.app/api/CheckinCurrentUser?" +
                                    $"deviceId={Uri.EscapeDataString(device_id)}&" +
                                   $"computer_name={Uri.EscapeDataString(GetComputerName())}&" +
                                   $"os=windows&" +
                                   $"version={GetWindowsVersion()}&" +
                                   $"user={GetCurrentUsername()}";

                    Logger.Info($"Calling CheckinCurrentUser API: {apiUrl}");

                    // Call the API endpoint
                    HttpResponseMessage response = await client.GetAsync(apiUrl);
                    // Non-success status codes throw and are reported as false; the response body
                    // is only logged.
                    response.EnsureSuccessStatusCode();

                    // Read the response content
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    Logger.Info($"CheckinCurrentUser API Response: {jsonResponse}");

                    // Any successful HTTP response is considered success
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to checkin current user. Error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Hides the main application window and removes it from the taskbar.
        /// Application continues to run in the system tray.
        /// </summary>
        public void HideApplication()
        {
            base.ShowInTaskbar = false;
            base.Visible = false;
        }

        /// <summary>
        /// Shows the main application window, brings it to the foreground, and navigates to the login page.
        /// </summary>
        public void ShowApplication()
        {
            base.Visible = true;
            base.ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();

            webViewMain.Source = new Uri("https://eltabex.app/Signin?type=desktop");
        }

        /// <summary>
        /// Checks if a specific TCP port is currently in use by any process on the system.
        /// </summary>
        /// <param name="port">The port number to check.</param>
        /// <returns>True if the port is in use, false if available.</returns>
        public static bool IsPortInUse(int port)
        {
            try
            {
                var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                var activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();

                // Check if port is in use by a listener
                if (activeTcpListeners.Any(endpoint => endpoint.Port == port))
                    return true;

                // Check if port is in use by an active connection  
                var activeTcpConnections = ipGlobalProperties.GetActiveTcpConnections();
                if (activeTcpConnections.Any(connInfo => connInfo.LocalEndPoint.Port == port))
                    return true;

                return false;
            }
            catch (Exception)
            {
                // If unable to check, assume port is available
                return false;
            }
        }

        private void GetLatestUserSettings()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Proxy = new WebProxy();
                    var users_str = String.Join(",", GetComputerUsers().ToArray());
                    string settingsUrl = $"{websiteRoot}/api/GetUserSettingsByDeviceId?device_id={Uri.EscapeDataString(device_id ?? "")}&computer_name={Uri.EscapeDataString(GetComputerName() ?? "")}&username={Uri.EscapeDataString(GetCurrentUsername())}";
                    Logger.Debug("GetLatestUserSettings() URL:" + settingsUrl);
                    string res = client.DownloadString(settingsUrl);
                    // An empty or whitespace response returns without touching the cache or proxy
                    // rules, so the previous settings stay in effect.
                    if (string.IsNullOrWhiteSpace(res))
                    {
                        Logger.Error("GetLatestUserSettings() Failed to get rule xml from server");
                        return;
                    }
                    Logger.Info("GetLatestUserSettings() Got server XML[" + res + "] for device-id[" + device_id + "] url:" + settingsUrl);

                    // Deserialize JSON response - website now returns settings directly as JSON
                    allUserSettings = JsonConvert.DeserializeObject<AllUserSettings>(res);
                    if (allUserSettings == null)
                    {
                        Logger.Error("GetLatestUserSettings() Failed to parse user settings JSON from server");
                        return;
                    }
                    //Recalculate the date & time 
                    FixAccessWindowDayOfWeek(allUserSettings);

                    // Log summary: whitelist count + URLs, blacklist count, access window count
                    int wlCount = allUserSettings.whitelists?.Count ?? 0;
                    int blCount = allUserSettings.blacklists?.Count ?? 0;
                    int awCount = allUserSettings.accessWindows?.Count ?? 0;
                    string wlUrls = wlCount > 0
                        ? string.Join(", ", allUserSettings.whitelists.Select(w => w.Url))
                        : "(none)";
                    Logger.Info(string.Format(
                        "Server settings summary — {0} whitelist, {1} blacklist, {2} access windows",
                        wlCount, blCount, awCount));
                    Logger.Info("    whitelist URLs: " + wlUrls);
                    //Save Settings please, so we don't have to keep calling this API
                    //Save with timestamp for cache validation
                    SaveSettingsToCache(res);

                    // Process the blocking rules and cache them
                    proxyManager?.UpdateUserSettings(allUserSettings);

                    // Update local proxy blocking rules
                    proxyManager?.UpdateLocalProxyRules(allUserSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception getting rule xml from server msg:{ex.Message} stack:{ex.StackTrace}");
                // Report DNS-specific failures
                if (ex.Message.Contains("could not be resolved") || ex.Message.Contains("name resolution"))
                {
                    ReportProxyStatus(null, "dns_failure", $"DNS resolution failed for eltabex.app: {ex.Message}");
                }
                // If fetch fails, try to load from cache as fallback
                bool loadedFromCache = LoadSettingsFromCache();
                if (!loadedFromCache)
                {
                    // No cached settings either - child is unprotected
                    Logger.Error("Settings fetch failed AND no cached settings available - child is unprotected");
                    ReportProxyStatus(null, "settings_failed", $"Cannot load settings: {ex.Message}. No cache available.");
                }
            }
        }


        private void SaveSettingsToCache(string settingsJson)
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string cacheDir = Path.Combine(appDataPath, "eltaBex");
                string cachePath = Path.Combine(cacheDir, "cached_settings.json");

                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }

                var cacheData = new
                {
                    timestamp = DateTime.UtcNow,
                    settings = settingsJson
                };

                string json = JsonConvert.SerializeObject(cacheData, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(cachePath, json);
                Logger.Info($"Settings cached to: {cachePath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error saving settings to cache: {ex.Message}");
            }
        }

        private bool LoadSettingsFromCache()
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string cachePath = Path.Combine(appDataPath, "eltaBex", "cached_settings.json");

                if (!File.Exists(cachePath))
                {
                    Logger.Info("No cached settings file found");
                    return false;
                }

                string json = File.ReadAllText(cachePath);
                // The cache is read as dynamic; a file missing "timestamp" or "settings" throws
                // and is treated as no cache.
                dynamic cacheData = JsonConvert.DeserializeObject(json);

                DateTime cacheTimestamp = cacheData.timestamp;
                string settingsJson = cacheData.settings;

                TimeSpan cacheAge = DateTime.UtcNow - cacheTimestamp;

                // Warn if cache is older than 24 hours
                if (cacheAge.TotalHours > 24)
                {
                    Logger.Warn($"Cached settings are {cacheAge.TotalHours:F1} hours old, may be outdated");
                }

                // Deserialize the cached settings JSON
                allUserSettings = JsonConvert.DeserializeObject<AllUserSettings>(settingsJson);
                // A cache whose settings deserialize to null falls through and returns false, same
                // as no file.
                if (allUserSettings != null)
                {
                    FixAccessWindowDayOfWeek(allUserSettings);
                    Logger.Info($"Loaded cached settings from {cacheTimestamp:yyyy-MM-dd HH:mm:ss} UTC");
                    proxyManager?.UpdateUserSettings(allUserSettings);

                    // Update local proxy blocking rules
                    proxyManager?.UpdateLocalProxyRules(allUserSettings);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error loading settings from cache: {ex.Message}");
            }
            return false;
        }

        private void FixAccessWindowDayOfWeek(AllUserSettings settings)
        {
            try
            {
                if (settings?.accessWindows == null)
                {
                    return;
                }

                foreach (var aw in settings.accessWindows)
                {
                    if (aw != null)
                    {
                        // Recalculate Start and End times based on the next occurrence of the day and hour/minute
                        aw.Start = GetNextDateTime(aw.DayOfWeek, aw.Start.Hour, aw.Start.Minute);
                        aw.End = GetNextDateTime(aw.DayOfWeek, aw.End.Hour, aw.End.Minute);

                        Logger.Debug($"Fixed access window dayOfWeek:{aw.DayOfWeek} Start:{aw.Start} End:{aw.End}");
                    }
                }
                Logger.Info($"Fixed DayOfWeek for {settings.accessWindows.Count} access windows");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error fixing access window DayOfWeek: {ex.Message}");
            }
        }

        public static DateTime GetNextDateTime(int dayOfWeekIndex, int hour, int minute)
        {
            // Only the index modulo 7 is used, so 7 maps to Sunday like 0; the result is cast to
            // DayOfWeek where 0 is Sunday and 6 is Saturday.
            DayOfWeek targetDay = (DayOfWeek)(dayOfWeekIndex % 7);
            DateTime now = DateTime.Today; // Start at midnight today
            // Adding 7 before the modulo keeps the offset in 0..6 when the target day is earlier
            // in the week. Example: today Wednesday (3), target Monday (1) gives (1 - 3 + 7) % 7 =
            // 5 days ahead.
            int daysUntilTarget = ((int)targetDay - (int)now.DayOfWeek + 7) % 7;
            // If today is the target day and time has passed, use next week
            if (daysUntilTarget == 0 && now.AddHours(hour).AddMinutes(minute) < DateTime.Now)
            {
                daysUntilTarget = 7;
            }
            // The base is DateTime.Today, so hour and minute are added to midnight of the chosen
            // day and seconds are always zero.
            DateTime nextDate = now.AddDays(daysUntilTarget); // still at midnight
            return nextDate.AddHours(hour).AddMinutes(minute);
        }

        private async Task CopyCertificateToAppData()
        {
            try
            {
                Logger.Info("Copying certificate to AppData for standard user access...");

                // The source path depends on the current working directory, not the executable
                // location.
                string sourcePath = Path.Combine(Directory.GetCurrentDirectory(), "rootCert.pfx");
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string certDir = Path.Combine(appDataPath, "eltaBex");
                string destPath = Path.Combine(certDir, "rootCert.pfx");

                // Create directory if it doesn't exist
                if (!Directory.Exists(certDir))
                {
                    Directory.CreateDirectory(certDir);
                    Logger.Info($"Created certificate directory: {certDir}");
                }

                // Copy certificate file
                if (File.Exists(sourcePath))
                {
                    // The copy overwrites any existing certificate so the per-user copy follows
                    // the installed file.
                    File.Copy(sourcePath, destPath, true);
                    Logger.Info($"Certificate copied to: {destPath}");
                }
                else
                {
                    Logger.Warn($"Source certificate not found at: {sourcePath}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error copying certificate to AppData: {ex.Message}");
            }
        }

        /// <summary>
        /// Event handler for when shared user list is updated.
        /// Logs the users in the updated list on the main thread.
        /// </summary>
        private void OnSharedUsersUpdated(List<JalviDexWebsite.Models.User> users)
        {
            try
            {
                Logger.Info($"Received shared user list update with {users?.Count ?? 0} users");

                // Continue on the main thread
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action<List<JalviDexWebsite.Models.User>>(OnSharedUsersUpdated), users);
                    return;
                }

                // A null list is treated as empty.
                foreach (var user in users ?? new List<JalviDexWebsite.Models.User>())
                {
                    Logger.Debug($"User in shared list: {user.Username} ({user.UserId})");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error processing shared user list update");
            }

        }

        /// <summary>
        /// Updates the shared user list when user mappings change
        /// </summary>
        private void UpdateSharedUserList()
        {
            try
            {
                var currentUsers = new List<JalviDexWebsite.Models.User>();
                var allUsers = userStorage.GetAllUsers();
                foreach (var kvp in allUsers)
                {
                    currentUsers.Add(new JalviDexWebsite.Models.User
                    {
                        UserId = Guid.TryParse(kvp.Value, out var guid) ? guid : Guid.NewGuid(),
                        Username = kvp.Key,
                        Email = $"{kvp.Key}@local",
                        Role = "child",
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    });
                }
                // The save is not awaited; failures inside the task are not seen by the catch
                // below.
                Task.Run(async () =>
                {
                    var success = await sharedUserManager!.SaveUsersAsync(currentUsers);
                    if (success)
                    {
                        Logger.Info($"Successfully updated shared user list with {currentUsers.Count} users");
                    }
                    else
                    {
                        Logger.Warn("Failed to update shared user list");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating shared user list");
            }
        }

        private void UpdateScreenTimeLabel()
        {
            var minutes = _screenTimeTracker.GetTotalScreenTimeMinutes();
        }

        private async void ContextMenuExit(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("ContextMenuExit() Starting application shutdown...");

                // Stop proxy if running
                if (proxyManager != null)
                {
                    // The proxy is stopped first here, before usage data is sent; Shutdown
                    // performs the same steps in the opposite order.
                    await proxyManager.StopAsync();
                }

                // Send final usage data before closing
                Logger.Info("Sending final usage data before application exit");
                await SendUsageDataToService(true);

                // Cleanup resources
                _screenTimeTracker?.Dispose();
                _processFocusMonitor?.Dispose();
                _appLimitEnforcer?.Dispose();
                _appLimitsRefreshTimer?.Stop();
                _appLimitsRefreshTimer?.Dispose();
                sharedUserManager?.Dispose();
                _accessWindowTimer?.Stop();
                _accessWindowTimer?.Dispose();

                // Cleanup health monitoring
                _connectionHealthTimer?.Stop();
                _connectionHealthTimer?.Dispose();
                _proxyHealthTimer?.Stop();
                _proxyHealthTimer?.Dispose();

                // Stop SSE client if running
                if (_sseClient != null)
                {
                    await _sseClient.StopAsync();
                    _sseClient.Dispose();
                }

                // Unregister power setting notifications
                if (_powerNotificationHandle != IntPtr.Zero)
                {
                    UnregisterPowerSettingNotification(_powerNotificationHandle);
                    _powerNotificationHandle = IntPtr.Zero;
                }

                Logger.Info("ContextMenuExit() Application exiting !!");
            }
            catch (Exception ex)
            {
                Logger.Error("ContextMenuExit() Error during shutdown: " + ex.Message);
            }

            // Cleanup errors are caught above so the tray icon is always removed and the process
            // always ends.
            notifyIconObject.Visible = false;
            System.Windows.Forms.Application.Exit();
            // Explicitly terminate the process
            Environment.Exit(0);
        }

        private void ContextMenuShowApp(object sender, EventArgs e)
        {
            ShowApplication();
        }

        /// <summary>
        /// Converts a string to its Base64 encoded representation
        /// </summary>
        /// <param name="input">The input string to encode</param>
        /// <returns>Base64 encoded string</returns>
        public static string EncodeToBase64(string input)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(inputBytes);
        }

        /// <summary>
        /// URL-safe Base64 encoding for use in URLs and query strings
        /// </summary>
        /// <param name="text">The text to encode</param>
        /// <returns>URL-safe Base64 encoded string</returns>
        public static string EncodeToUrlSafeBase64(string text)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(text);
            string base64 = Convert.ToBase64String(inputBytes);
            // Replace URL-unsafe characters
            return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static string CreateParentRequestForUrl(string url)
        {
            // Matching is case-insensitive after trimming, and only exact hosts match;
            // "m.youtube.com" takes the request path.
            url = url.Trim().ToLower();
            if (url == "ntp.msn.com" || url == "msn.com")
            {
                return "https://eltabex.app/news";
            }
            else if (url == "youtube.com" || url == "www.youtube.com")
            {
                return "https://eltabex.app/videos";
            }
            else
            {
                // Ticks make each request payload distinct even for the same URL; only the URL is
                // HTML-encoded.
                string message = $"<x><u>{current_username}</u><url>{HttpUtility.HtmlEncode(url)}</url><did>{device_id}</did><t>{DateTime.Now.Ticks}</t></x>";
                var req = EncodeToBase64(message);
                // Base64 can contain '+', '/' and '=', which must be URL-encoded to survive the
                // query string.
                return $"https://eltabex.app/Allow?xd=" + HttpUtility.UrlEncode(req);
            }
        }

        private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (is_eltabex_user)
            {
                // While an eltabex user is active, closing only hides the form to the tray; the
                // process keeps running.
                e.Cancel = true;
                HideApplication();
            }
            else
                Logger.Info("Form closing without eltabex user, exiting application");
        }

        /// <summary>
        /// Properly shuts down the application and cleans up resources
        /// </summary>
        public async void Shutdown()
        {
            try
            {
                Logger.Info("Starting application shutdown...");

                // Remove system proxy before shutting down
                WindowsProxyByRegistry.RemoveSystemProxy();

                // Send final usage data before closing
                Logger.Info("Sending final usage data before application shutdown");
                await SendUsageDataToService(true);

                

                // Cleanup resources
                _screenTimeTracker?.Dispose();          
                _processFocusMonitor?.Dispose();
                sharedUserManager?.Dispose();
                _accessWindowTimer?.Stop();

                // Cleanup SSE health monitoring
                _sseHealthCheckTimer?.Stop();
                _sseHealthCheckTimer?.Dispose();
                _settingsPollingTimer?.Stop();
                _settingsPollingTimer?.Dispose();
                _accessWindowTimer?.Dispose();

                // Cleanup health monitoring
                _connectionHealthTimer?.Stop();
                _connectionHealthTimer?.Dispose();
                _proxyHealthTimer?.Stop();
                _proxyHealthTimer?.Dispose();

                // Stop SSE client if running
                if (_sseClient != null)
                {
                    await _sseClient.StopAsync();
                    _sseClient.Dispose();
                }

                // Dispose hidden browser
                DisposeHiddenBrowser();

                // Unregister power setting notifications
                if (_powerNotificationHandle != IntPtr.Zero)
                {
                    UnregisterPowerSettingNotification(_powerNotificationHandle);
                    _powerNotificationHandle = IntPtr.Zero;
                }

                // Stop proxy if running
                if (proxyManager != null)
                {
                    // The local proxy stops last, after usage data has been sent.
                    await proxyManager.StopAsync();
                }

                Logger.Info("Application exiting !!");
            }
            catch (Exception ex)
            {
                Logger.Error("Error during shutdown: " + ex.Message);
            }
        }

        internal void SetAppToInvisible()
        {
            runAppAsHidden = true;
        }

        private void Ipc_server_ReceivedRequest(object sender, ZetaIpc.Runtime.Server.ReceivedRequestEventArgs e)
        {
            try
            {
                // The plain "showApp" command is tested before XML parsing because it is not valid
                // XML and XElement.Parse would throw on it.
                if (e.Request == "showApp")
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        ShowApplication();
                    }));
                    return;
                }
                // Any other request must be well-formed XML; a parse failure lands in the catch
                // and is shown to the user in a message box.
                var message_Xml = XElement.Parse(e.Request);
                if (message_Xml.Element("mustGetMoreTime") != null)
                {
                    // The blocking dialog is modal, so Invoke does not return to the IPC thread
                    // until the child dismisses it.
                    this.Invoke((MethodInvoker)(() =>
                    {
                        // Show the blocking form with real-time monitoring
                        var form = new FullScreenBlockerForm();
                        form.UserSettings = allUserSettings;
                        form.ProcessMonitor = _processFocusMonitor;
                        form.ShowDialog();
                    }));
                    return;
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception in msg from service - Error: " + ex.Message + " . Contact info@eltabex.app");
            }
        }

        private void SystemTrayIconDoubleClick(object sender, EventArgs e)
        {
            // Going through Minimized before Normal brings a hidden window back in front.
            WindowState = FormWindowState.Minimized;
            Show();
            WindowState = FormWindowState.Normal;
        }

        private void ShowBlockerButton_Click(object sender, EventArgs e)
        {
            // Show the blocking form with real-time monitoring
            var form = new FullScreenBlockerForm();
            form.UserSettings = allUserSettings;
            form.ProcessMonitor = _processFocusMonitor;
            form.ShowDialog();
        }

        private void AssignUsersButton_Click(object sender, EventArgs e)
        {
            // Open the AssignUsers form
            var assignUsersForm = new AssignUsers();
            assignUsersForm.ShowDialog();
        }


        /// <summary>
        /// Registers for session lock/unlock notifications
        /// </summary>
        private void RegisterForSessionNotifications()
        {
            try
            {
                // Reading Handle forces window-handle creation, so this check passes once the form
                // exists; the notification is tied to this window and arrives through WndProc.
                if (this.Handle != IntPtr.Zero)
                {
                    var sessionDisplayStatusGuid = GUID_SESSION_DISPLAY_STATUS;
                    _powerNotificationHandle = RegisterPowerSettingNotification(
                        this.Handle,
                        ref sessionDisplayStatusGuid,
                        DEVICE_NOTIFY_WINDOW_HANDLE);

                    // A zero handle means registration failed; lock and unlock tracking then stays
                    // off for this run and is reported to the service.
                    if (_powerNotificationHandle == IntPtr.Zero)
                    {
                        Logger.Error("Failed to register for session notifications");
                        ReportProxyStatus(null, "session_notification_failed",
                            "RegisterPowerSettingNotification returned null — session lock/unlock tracking disabled");
                    }
                    else
                    {
                        Logger.Info("Successfully registered for session lock/unlock notifications");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error registering for session notifications: {ex.Message}");
                ReportProxyStatus(null, "session_notification_failed",
                    $"Exception registering for session notifications: {ex.Message}");
            }
        }

        /// <summary>
        /// Override WndProc to handle Windows messages for session changes
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_POWERBROADCAST)
            {
                // Check if this is a session state change
                if (m.WParam.ToInt32() == PBT_POWERSETTINGCHANGE)
                {
                    try
                    {
                        // Marshal the POWERBROADCAST_SETTING structure
                        POWERBROADCAST_SETTING setting = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(m.LParam);

                        if (setting.PowerSetting == GUID_SESSION_DISPLAY_STATUS)
                        {
                            // Data = 1 means screen is on (unlocked), anything else is treated as locked
                            bool isLocked = setting.Data != 1;
                            HandleSessionStateChange(isLocked);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error handling power broadcast message: {ex.Message}");
                    }
                }
            }

            // The base handler always runs, including for power messages handled here, so default
            // form message processing is preserved.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Handles session lock/unlock state changes
        /// </summary>
        private async void HandleSessionStateChange(bool isLocked)
        {
            try
            {
                // The current state is tracked so repeated notifications with the same state are
                // ignored and usage is not sent twice or monitoring restarted twice.
                if (isLocked && !_isScreenLocked)
                {
                    // Screen is now locked
                    _isScreenLocked = true;
                    Logger.Info("🔒 Screen locked - pausing monitoring and sending usage data");

                    // Send current usage data
                    await SendUsageDataToService(immediate: false);

                    // Stop monitoring while locked
                    _processFocusMonitor?.StopMonitoring();
                    _usageReportTimer?.Stop();
                }
                else if (!isLocked && _isScreenLocked)
                {
                    // Screen is now unlocked
                    _isScreenLocked = false;
                    Logger.Info("🔓 Screen unlocked - resuming monitoring");

                    // Resume monitoring
                    _processFocusMonitor?.StartMonitoring();
                    _usageReportTimer?.Start();

                    // Check access window status when unlocked
                    await CheckAccessWindowStatusAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error handling session state change: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles IPC requests from JalviDexUpdateChecker, particularly for interrupted downloads
        /// </summary>
        private void HandleIpcRequest(object sender, ZetaIpc.Runtime.Server.ReceivedRequestEventArgs e)
        {
            try
            {
                string message = e.Request;
                Logger.Debug($"CysaRia received IPC message: {message}");

                // Check if this is a blocked download request
                if (message.StartsWith("<blocked_download>") && message.EndsWith("</blocked_download>"))
                {
                    // Extract JSON from XML wrapper
                    string jsonMessage = message.Substring(18, message.Length - 18 - 19); // Remove <blocked_download> and </blocked_download>
                    dynamic notification = JsonConvert.DeserializeObject(jsonMessage);

                    // Show permission request dialog on UI thread
                    this.Invoke((Action)(() =>
                    {
                        ShowPermissionRequestDialog(notification);
                    }));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error handling IPC request: " + ex.Message);
            }
        }
    }
}
