/*
 * Keeps the form in touch with the server and keeps the local filtering proxy running. An SSE
 * client delivers XML messages whose action element selects a screen-time extension, a settings
 * refresh, an update trigger file or an app-limit refresh. Its receive, open, close and error
 * handlers write shared health fields, which a periodic health-check timer reads to start or stop
 * an HTTP settings-polling fallback. Other timer ticks restart the proxy when its process is gone,
 * and send one allowed and one blocked request through it whenever its PID changes. Problems are
 * posted through ReportProxyStatus, which drops repeats within a UTC day, and WebView2 messages
 * drive device registration and user assignment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Management;
using System.Diagnostics;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using JalviDexManager;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.DirectoryServices;
using System.Security.Principal;
using HtmlAgilityPack;
using System.Security.Cryptography;
using System.Xml.Linq;
using JalviDexWebsite.Models;

namespace CysaRia
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Replaces allUserSettings as a whole with the deserialized payload. On a null result or
        /// any exception the previous settings object stays in place, so a bad push never clears
        /// the active lists.
        /// </summary>
        private void OnUserSettingsUpdated(string json)
        {
            try
            {
                Logger.Info($"OnUserSettingsUpdated called with JSON: {json}");

                // A JSON body of the literal null deserializes to null rather than throwing, which
                // the check below handles.
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<AllUserSettings>(json);
                
                if (settings == null)
                {
                    Logger.Error("Deserialized AllUserSettings is null");
                    return;
                }

                Logger.Info($"Successfully deserialized AllUserSettings object");
                // Each count uses ?. with ?? 0 so a list missing from the payload logs as zero
                // instead of throwing.
                Logger.Info($"Blacklists count: {settings.blacklists?.Count ?? 0}");
                Logger.Info($"Whitelists count: {settings.whitelists?.Count ?? 0}");
                Logger.Info($"ComputerUsers count: {settings.computerUsers?.Count ?? 0}");
                Logger.Info($"AccessWindows count: {settings.accessWindows?.Count ?? 0}");
                
                // Log first few items for debugging
                if (settings.whitelists != null && settings.whitelists.Count > 0)
                {
                    Logger.Info($"First whitelist URL: {settings.whitelists[0]?.Url ?? "null"}");
                }
                if (settings.blacklists != null && settings.blacklists.Count > 0)
                {
                    Logger.Info($"First blacklist URL: {settings.blacklists[0]?.Url ?? "null"}");
                }

                // A single reference assignment made only after all checks pass, so code reading
                // allUserSettings sees either the old object or the new one.
                allUserSettings = settings;
                Logger.Info("Settings assigned to allUserSettings");
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception in OnUserSettingsUpdated: {ex.Message}");
                Logger.Error($"Stack trace: {ex.StackTrace}");
            }
        }



        /// <summary>
        /// Builds the per-user, per-device stream URL, creates the client, attaches the four
        /// handlers and starts it. Failures are only logged, so callers such as RecreateSSEClient
        /// continue either way; if StartAsync throws, _sseClient stays assigned and the health
        /// check later finds no events.
        /// </summary>
        private async Task InitializeSseClient()
        {
            try
            {
                Logger.Info("Initializing SSE client...");

                // Both query values are escaped so a space, & or = in the Windows user name or
                // device id cannot split the query; for example a user name "a b" is sent as
                // "a%20b".
                string sseUrl = $"{websiteRoot}/api/notifications/sse-direct?userId={Uri.EscapeDataString(Environment.UserName)}&deviceId={Uri.EscapeDataString(device_id)}";

                _sseClient = new ServerSentEventsClient(sseUrl, TimeSpan.FromMinutes(30));
                
                // Subscribe to events
                _sseClient.EventReceived += OnSseEventReceived;
                // RecreateSSEClient detaches exactly these four handlers before disposing; any
                // handler added here must also be removed there.
                _sseClient.ConnectionOpened += OnSseConnectionOpened;
                _sseClient.ConnectionClosed += OnSseConnectionClosed;
                _sseClient.ConnectionError += OnSseConnectionError;
                
                // Handlers are attached before StartAsync so they are already in place when the
                // connection begins delivering.
                await _sseClient.StartAsync();
                Logger.Info("SSE client started successfully");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to initialize SSE client: {ex.Message}");
            }
        }

        /// <summary>
        /// Records liveness first and then hands the payload to the UI thread. Liveness is recorded
        /// even for payloads that later fail to parse, because any received event proves the stream
        /// works.
        /// </summary>
        private void OnSseEventReceived(object sender, SseEventArgs e)
        {
            try
            {
                _lastSseEventReceived = DateTime.Now;
                _sseIsHealthy = true;
                // Any received event refills the retry budget, so MAX_SSE_RECREATION_ATTEMPTS
                // limits consecutive failed recreations rather than the total over the process
                // lifetime.
                _sseRecreationAttempts = 0; // Reset on successful event
                
                var sseEvent = e.Event;
                // BeginInvoke queues HandleNewServerSetEvent and returns at once, so the SSE
                // client is not held up while the action runs. Exceptions in that handler are
                // caught inside it rather than here.
                Logger.Info($"SSE Event received - Type: {sseEvent.EventType}, ID: {sseEvent.Id} SSE event data: {sseEvent.Data}");

                // Process the event on the main UI thread
                this.BeginInvoke(new Action(() => HandleNewServerSetEvent(sseEvent.Data)));
            }
            catch (Exception ex)
            {
                Logger.Error($"Error processing SSE event: {ex.Message}");
            }
        }

        /// <summary>
        /// Expects XML with an action element and, for extend_time, a data element carrying an
        /// approvedMinutes attribute, and dispatches on the action text. Malformed XML, a missing
        /// data element or missing attribute, and a null data string all end in the catch, which
        /// logs the error and reports sse_parse_error.
        /// </summary>
        private void HandleNewServerSetEvent(string data)
        {
            try
            {
                // Reject JSON events; only XML is expected
                if (data.StartsWith("{"))
                {
                    // JSON payloads are dropped with only a log line. Unlike malformed XML, they
                    // produce no server report.
                    Logger.Info($"Received JSON data in SSE event, expected XML. Ignoring data:" + data);
                    return;
                }

                // Parse the XML data
                XElement xmlData = XElement.Parse(data);
                
                // Get the action type
                string action = xmlData.Element("action")?.Value;
                
                // A message without an action element yields null here and falls through to the
                // unknown-action branch.
                if (action == "extend_time")
                {
                    // Stale event guard: on reconnect the server may replay a queued
                    // extend_time event that was sent while we were disconnected.
                    // Ignore events that arrive within 10 s of connection open.
                    if (_sseFirstConnectedTime.HasValue && !_sseInitialBurstProcessed)
                    {
                        // Worked example: the connection opens at t=0 and an extend_time event
                        // arrives at t=4 s, giving 4.0, which is below 10, so it is dropped. An
                        // event at t=12 s passes and sets _sseInitialBurstProcessed, so later
                        // events skip this check until the next connection open.
                        double secsSinceConnect = (DateTime.Now - _sseFirstConnectedTime.Value).TotalSeconds;
                        if (secsSinceConnect < 10)
                        {
                            Logger.Warn($"Ignoring stale extend_time event (arrived {secsSinceConnect:F1}s after SSE connect — queued from previous session)");
                            return;
                        }
                        // Stays true until OnSseConnectionOpened clears it on the next connect, so
                        // the 10 s window applies only to the start of each connection.
                        _sseInitialBurstProcessed = true;
                    }

                    // A missing data element or approvedMinutes attribute throws
                    // NullReferenceException here, which the outer catch reports as a parse error.
                    string approvedMinutes = xmlData.Element("data").Attribute("approvedMinutes").Value;
                    int extend_time_num_minutes = 0;
                    // "15" extends by 15 minutes. "0", "-5", "abc" and values beyond the int range
                    // all fail this test and only log a warning.
                    if (int.TryParse(approvedMinutes, out extend_time_num_minutes) && extend_time_num_minutes > 0)
                    {
                        Logger.Info($"Extending screen time by {extend_time_num_minutes} minutes as approved by parent");
                        HandleMoreTimeApproval(extend_time_num_minutes);
                    }
                    else
                    {
                        Logger.Warn($"Invalid approvedMinutes value received: {approvedMinutes}");
                    }
                }
                else if (action == "settings_update")
                {
                    Logger.Info("Settings update received");
                    // This is the same fetch the polling and safety-net timers use, so a pushed
                    // change and a timed refresh follow one code path.
                    GetLatestUserSettings();
                }
                else if (action == "force_update")
                {
                    Logger.Info("Force update command received from server via SSE");
                    // WriteTriggerUpdateFile reports both success and failure itself, so no report
                    // is sent from here.
                    WriteTriggerUpdateFile();
                }
                else if (action == "app_limits_update")
                {
                    Logger.Info("App-limits update received via SSE — refreshing now");
                    RefreshAppLimits();
                }
                else
                {
                    Logger.Warn($"Unknown action received in SSE event: {action}");
                }
            }
            catch (Exception ex)
            {
                // Reports go through the per-day deduplication in ShouldReportError, so the same
                // malformed event repeated within a UTC day is posted only once.
                Logger.Error($"Error parsing SSE event data: {ex.Message} Stack: {ex.StackTrace}");
                // Report to server - a malformed event could mean server-side issues
                ReportProxyStatus(null, "sse_parse_error", $"Malformed SSE event — {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Each open, including a reconnect made inside the client, restarts the stale extend_time
        /// window. Opening does not mark the stream healthy; only received events and the health
        /// check set that.
        /// </summary>
        private void OnSseConnectionOpened(object sender, string message)
        {
            Logger.Info($"SSE connection opened: {message}");
            _sseFirstConnectedTime = DateTime.Now;
            _sseInitialBurstProcessed = false;
        }

        /// <summary>
        /// Only clears the flag. Starting the polling fallback is left to SseHealthCheckTimer_Tick,
        /// which reads the flag on its next tick.
        /// </summary>
        private void OnSseConnectionClosed(object sender, string message)
        {
            Logger.Warn($"SSE connection closed: {message}");
            _sseIsHealthy = false;
        }

        /// <summary>
        /// Like the close handler, this only clears the flag and leaves recovery to the
        /// health-check tick.
        /// </summary>
        private void OnSseConnectionError(object sender, Exception ex)
        {
            Logger.Error($"SSE connection error: {ex.Message}");
            _sseIsHealthy = false;
        }

        /// <summary>
        /// Creates three Windows Forms timers, whose ticks run on the UI thread and so are
        /// serialized with the SSE handlers queued by BeginInvoke. The health-check and safety-net
        /// timers start immediately. The polling timer is only created here and is started and
        /// stopped by the health check.
        /// </summary>
        private void InitializeResilienceTimers()
        {
            try
            {
                // Initialize and start SSE health check timer
                _sseHealthCheckTimer = new System.Windows.Forms.Timer();
                // Interval is in milliseconds while the constants are in seconds. An interval
                // below 1 throws, and the catch then leaves the polling and safety-net timers
                // uncreated.
                _sseHealthCheckTimer.Interval = SSE_HEALTH_CHECK_INTERVAL_SECONDS * 1000;
                _sseHealthCheckTimer.Tick += SseHealthCheckTimer_Tick;
                _sseHealthCheckTimer.Start();
                Logger.Info($"SSE health check timer started (interval: {SSE_HEALTH_CHECK_INTERVAL_SECONDS}s)");

                // Initialize settings polling fallback timer
                _settingsPollingTimer = new System.Windows.Forms.Timer();
                // Left stopped on purpose; SseHealthCheckTimer_Tick starts it when the stream
                // turns unhealthy.
                _settingsPollingTimer.Interval = SETTINGS_POLLING_INTERVAL_SECONDS * 1000;
                _settingsPollingTimer.Tick += SettingsPollingTimer_Tick;
                Logger.Info($"Settings polling timer initialized (interval: {SETTINGS_POLLING_INTERVAL_SECONDS}s)");

                // Safety-net fetch: always pull settings from server every 10 minutes
                // regardless of SSE health. Guards against missed pushes or stuck SSE.
                _settingsSafetyRefreshTimer = new System.Windows.Forms.Timer();
                // Started unconditionally, so this refresh keeps running even while SSE is healthy
                // and polling is off.
                _settingsSafetyRefreshTimer.Interval = SETTINGS_SAFETY_REFRESH_INTERVAL_SECONDS * 1000;
                _settingsSafetyRefreshTimer.Tick += SettingsSafetyRefreshTimer_Tick;
                _settingsSafetyRefreshTimer.Start();
                Logger.Info($"Settings safety-net refresh timer started (interval: {SETTINGS_SAFETY_REFRESH_INTERVAL_SECONDS}s)");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error initializing resilience timers: {ex.Message}");
            }
        }

        /// <summary>
        /// Recomputes health purely from the age of the last event and acts only on transitions. On
        /// healthy to unhealthy it starts polling, reports if the proxy is running, and launches
        /// TryStartProxyAndEnableSettings in the background. On unhealthy to healthy it stops
        /// polling.
        /// </summary>
        private void SseHealthCheckTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The close and error handlers clear the flag between checks. Events received and
                // no polling running means the last check found SSE healthy.
                bool wasHealthy = _sseIsHealthy || (_lastSseEventReceived.HasValue && _settingsPollingTimer?.Enabled == false);

                // Check if SSE is healthy - no events in last 2 minutes indicates problem
                bool sseTimedOut = false;
                if (_lastSseEventReceived.HasValue)
                {
                    var timeSinceLastEvent = DateTime.Now - _lastSseEventReceived.Value;
                    // The comparison is strict: an age exactly equal to SSE_TIMEOUT_SECONDS is
                    // still healthy, and one second more times out.
                    sseTimedOut = timeSinceLastEvent.TotalSeconds > SSE_TIMEOUT_SECONDS;
                    if (sseTimedOut)
                    {
                        // Warns only on the first tick that finds the timeout while the flag was
                        // still set. Later ticks log at Debug to keep repeated outages quiet.
                        if (_sseIsHealthy)
                            Logger.Warn($"SSE timeout detected - no events received for {timeSinceLastEvent.TotalSeconds:F0} seconds");
                        else
                            Logger.Debug($"SSE still down - {timeSinceLastEvent.TotalSeconds:F0}s since last event");
                    }
                }
                else
                {
                    // Never received any events
                    sseTimedOut = true;
                    // _sseNeverConnectedLogged is set here and not cleared in this code, so the
                    // never-received warning is logged once and later ticks log at Debug.
                    if (_sseIsHealthy || !_sseNeverConnectedLogged)
                    {
                        Logger.Warn("SSE health check - no events ever received");
                        _sseNeverConnectedLogged = true;
                    }
                    else
                    {
                        Logger.Debug("SSE health check - still no events ever received");
                    }
                }

                // Overwrites whatever the event, close or error handlers last wrote. After each
                // tick the flag reflects only whether the last event is within the timeout.
                _sseIsHealthy = !sseTimedOut;

                if (wasHealthy && !_sseIsHealthy)
                {
                    Logger.Warn("SSE became unhealthy - starting settings polling fallback");
                    // Null-conditional because InitializeResilienceTimers may have failed before
                    // creating this timer.
                    _settingsPollingTimer?.Start();

                    // If proxy is running, notify central manager of potential proxy-SSE issue
                    if (proxyManager?.IsExternalProxyRunning == true)
                    {
                        // Only reported while the proxy is running, since then all traffic,
                        // including the stream, may pass through it.
                        ReportProxyStatus(null, "sse_unhealthy", "SSE connection became unhealthy while proxy is running - possible proxy interference");
                    }

                    // Runs on a thread-pool thread and is not awaited, so the UI-thread tick
                    // returns without waiting for the proxy work.
                    _ = Task.Run(async () => await TryStartProxyAndEnableSettings());
                }
                else if (!wasHealthy && _sseIsHealthy)
                {
                    Logger.Info("SSE became healthy - stopping settings polling fallback");
                    // Polling stops here, but the safety-net timer keeps its own schedule
                    // regardless.
                    _settingsPollingTimer?.Stop();
                }

                // Log current status
                Logger.Debug($"SSE health check - Healthy: {_sseIsHealthy}, Last event: {(_lastSseEventReceived.HasValue ? _lastSseEventReceived.Value.ToString("HH:mm:ss") : "never")}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in SSE health check timer: {ex.Message}");
            }
        }

        /// <summary>
        /// Independent of SSE health; it pulls settings on every tick even when pushes appear to be
        /// arriving.
        /// </summary>
        private void SettingsSafetyRefreshTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                Logger.Debug("Safety-net settings refresh tick — fetching latest settings from server");
                // Exceptions thrown inside GetLatestUserSettings are caught here and only logged,
                // so the timer keeps ticking.
                GetLatestUserSettings();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in safety-net settings refresh: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches settings while the flag is down. It also stops itself once the flag is up, so
        /// polling ends even if the health check's stop transition was not reached.
        /// </summary>
        private void SettingsPollingTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Reads the flag the health check last wrote; the event handler can also set it
                // between ticks, which stops polling early.
                if (!_sseIsHealthy)
                {
                    Logger.Info("SSE is unhealthy - polling settings via HTTP fallback");
                    GetLatestUserSettings();
                }
                else
                {
                    Logger.Info("SSE is healthy - stopping settings polling");
                    _settingsPollingTimer?.Stop();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in settings polling timer: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs periodically to verify the proxy is actually filtering, not just running.
        /// When the PID changes (new proxy started), tests that the service site is reachable through
        /// the proxy and that nginx.org is blocked. If the test fails, force-restarts the proxy.
        /// </summary>
        private void ProxyFilterTest_Tick(object sender, EventArgs e)
        {
            // The network checks run on a thread-pool thread so the UI-thread tick is not blocked
            // for up to three HTTP timeouts. _lastTestedProxyPid is therefore read and written off
            // the UI thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (proxyManager == null || !proxyManager.IsExternalProxyRunning) return;

                    int currentPid = proxyManager.ExternalProxyPid;
                    // A PID of 0 is treated as unknown and skips the test.
                    if (currentPid == 0) return;

                    // A PID is recorded only after a passing test, so a PID that failed, or that
                    // was skipped for lack of connectivity, is tested again on the next tick.
                    if (currentPid == _lastTestedProxyPid)
                    {
                        Logger.Debug($"Proxy PID {currentPid} unchanged — skipping filter test");
                        return;
                    }

                    Logger.Info($"Proxy PID changed ({_lastTestedProxyPid} → {currentPid}) — running filter test");

                    // Without this check, an offline device would fail the allowed-URL test and
                    // trigger a needless proxy restart.
                    bool hasInternet = await HasInternetConnectivity();
                    if (!hasInternet)
                    {
                        Logger.Info("Skipping proxy filter test — no internet connectivity (will retry when proxy PID changes again or network returns)");
                        return;
                    }

                    // Both requests go through the local proxy one after the other, each with its
                    // own 15 s timeout.
                    bool allowedOk = await TestProxyAllowsUrl(websiteRoot + "/");
                    // The blocked check uses a fixed outside site that the proxy is expected to
                    // refuse.
                    bool blockedOk = await TestProxyBlocksUrl("https://nginx.org/");

                    if (allowedOk && blockedOk)
                    {
                        // Recording the PID here is what stops further tests for this process.
                        _lastTestedProxyPid = currentPid;
                        Logger.Info($"Proxy filter test PASSED for PID {currentPid} ({websiteRoot} reachable, nginx.org blocked)");
                        return;
                    }

                    string failDetail = $"PID={currentPid}, allowedOk={allowedOk}, blockedOk={blockedOk}";
                    Logger.Error($"Proxy filter test FAILED — forcing restart: {failDetail}");
                    // The message includes the PID, so each new failing process produces a
                    // separate, non-deduplicated report.
                    ReportProxyStatus(null, "proxy_filter_broken", $"Proxy process alive but not filtering correctly: {failDetail}");

                    try
                    {
                        proxyManager?.StopExternalProxy();
                        // Blocks the pool thread, not the UI, for a 1 s gap between stopping and
                        // starting the proxy.
                        System.Threading.Thread.Sleep(1000);
                        // Null-conditional calls leave result null if proxyManager was cleared
                        // meanwhile, in which case nothing below runs.
                        var result = proxyManager?.StartProxyWithDiagnostics(current_username, device_id, websiteRoot);
                        if (result != null && result.ProxyRunning)
                        {
                            Logger.Info("Proxy restarted after failed filter test — new PID will be tested on next tick");
                            _lastTestedProxyPid = 0; // force re-test on next tick
                        }
                    }
                    catch (Exception restartEx)
                    {
                        Logger.Error($"Exception during forced proxy restart: {restartEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error in ProxyFilterTest_Tick: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Performs a quick HEAD request directly (no proxy) to check if the device has internet.
        /// 8 second timeout - short enough to not block the health check for too long.
        /// </summary>
        private static async Task<bool> HasInternetConnectivity()
        {
            try
            {
                // UseProxy false bypasses the system proxy setting, which this code points at its
                // own proxy, so this check measures the raw connection.
                var handler = new HttpClientHandler { UseProxy = false };
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) })
                {
                    var req = new HttpRequestMessage(HttpMethod.Head, websiteRoot + "/");
                    var resp = await client.SendAsync(req).ConfigureAwait(false);
                    // A 404 counts as online and a 503 as offline. Timeouts and DNS or socket
                    // errors throw and land in the catch, which returns false.
                    return (int)resp.StatusCode < 500; // Any non-500 response means we have internet
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a GET through the local proxy and treats 2xx or 3xx as allowed. Redirects are
        /// followed by default, so the final status is the one tested. Any exception, including the
        /// 15 s timeout, counts as not allowed.
        /// </summary>
        private static async Task<bool> TestProxyAllowsUrl(string url)
        {
            try
            {
                var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy("http://127.0.0.1:8080", false),
                    UseProxy = true,
                    ServerCertificateCustomValidationCallback = (m, c, ch, er) => true
                };
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var resp = await client.GetAsync(url).ConfigureAwait(false);
                    // For example, 200 returns true, while a 403 from the proxy's block path
                    // returns false.
                    return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 400;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"TestProxyAllowsUrl({url}) threw: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends a GET through the local proxy with redirects off and treats the URL as blocked if
        /// the proxy answers 403 or if the returned body contains the service's own domain text. A
        /// timeout or error returns false, so an unreachable proxy fails this test.
        /// </summary>
        private static async Task<bool> TestProxyBlocksUrl(string url)
        {
            try
            {
                var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy("http://127.0.0.1:8080", false),
                    UseProxy = true,
                    AllowAutoRedirect = false,
                    ServerCertificateCustomValidationCallback = (m, c, ch, er) => true
                };
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var resp = await client.GetAsync(url).ConfigureAwait(false);
                    if (resp.StatusCode == HttpStatusCode.Forbidden)
                        return true;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Reached for any status other than 403, including a redirect, because
                    // AllowAutoRedirect is false; only the body text then decides.
                    return body != null && body.Contains("portal.example");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"TestProxyBlocksUrl({url}) threw: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs on the UI thread. A running proxy resets the failure count and interval. A missing
        /// proxy triggers a synchronous restart with diagnostics, then either restores the system
        /// proxy or removes it, reports, and backs off after repeated failures.
        /// </summary>
        private void ProxyHealthCheck_Tick(object sender, EventArgs e)
        {
            try
            {
                if (proxyManager == null) return;

                if (proxyManager.IsExternalProxyRunning)
                {
                    // Proxy is healthy - reset failure count and restore normal interval
                    if (_proxyFailureCount > 0)
                    {
                        Logger.Info("Proxy recovered - resetting failure count");
                        _proxyFailureCount = 0;
                        _proxyHealthTimer.Interval = PROXY_HEALTH_CHECK_INTERVAL_SECONDS * 1000; // Back to normal 30s check
                    }
                    return;
                }

                // Proxy is not running - attempt restart with full diagnostics
                _proxyFailureCount++;
                Logger.Warn($"Proxy health check: proxy is NOT running (failure #{_proxyFailureCount})");

                // Synchronous, so the UI thread waits for the whole restart attempt.
                var diagnosticResult = proxyManager.StartProxyWithDiagnostics(current_username, device_id, websiteRoot);

                // After a few failures, skip the repetitive diagnostic log output
                // (the one-line warning below captures the essential info at WARN level)
                if (_proxyFailureCount <= 1 || diagnosticResult.ProxyRunning)
                {
                    foreach (var diagLine in diagnosticResult.DiagnosticLog)
                    {
                        Logger.Info($"[ProxyDiag] {diagLine}");
                    }
                }
                else
                {
                    Logger.Warn($"Proxy restart attempt #{_proxyFailureCount}: {diagnosticResult.Summary}");
                }

                if (diagnosticResult.ProxyRunning)
                {
                    Logger.Info("Proxy restarted successfully");
                    _proxyFailureCount = 0;
                    _proxyHealthTimer.Interval = PROXY_HEALTH_CHECK_INTERVAL_SECONDS * 1000;
                    // Re-enable Windows proxy settings now that proxy is back up
                    QuadeDor.WindowsProxyByRegistry.CreateProxySettingsInWindowsRegistry(ProxyServerManager.ProxyPort);
                    Logger.Info("Windows proxy re-enabled after successful restart");
                }
                else
                {
                    Logger.Error($"Proxy restart failed: {diagnosticResult.Summary}");
                    // IMPORTANT: Remove the Windows system proxy setting so that the child
                    // device does NOT route internet traffic through a non-existent proxy.
                    // Without this, the Windows proxy setting (set at startup) points to
                    // 127.0.0.1:8080 which nothing is listening on → all internet breaks.
                    QuadeDor.WindowsProxyByRegistry.RemoveSystemProxy();
                    Logger.Warn("Windows proxy removed - internet unfiltered until proxy is fixed");

                    // Report to central manager
                    if (diagnosticResult.CertificateFound == false)
                    {
                        // Certificate couldn't be installed - critical issue
                        ReportProxyStatus(diagnosticResult, "cert_not_found", "Certificate not found during proxy health restart");
                    }
                    else
                    {
                        // With no message passed, the report text comes from
                        // diagnosticResult.FailureReason, so different failure reasons are
                        // reported separately within a day.
                        ReportProxyStatus(diagnosticResult, "proxy_down");
                    }

                    // After repeated failures, back off to reduce noise in logs and server
                    if (_proxyFailureCount >= MAX_PROXY_FAILURES_BEFORE_BACKOFF)
                    {
                        Logger.Warn($"Proxy failed {_proxyFailureCount} times - backing off to {PROXY_HEALTH_CHECK_BACKOFF_SECONDS}s checks");
                        _proxyHealthTimer.Interval = PROXY_HEALTH_CHECK_BACKOFF_SECONDS * 1000;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in proxy health check: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true the first time a key is seen within the current UTC day and false for
        /// repeats, since HashSet.Add returns false for an existing entry. The lock is needed
        /// because callers run on both the UI thread and thread-pool threads.
        /// </summary>
        private bool ShouldReportError(string errorKey)
        {
            lock (_reportedErrorsLock)
            {
                // UTC is used, so the set clears at UTC midnight rather than local midnight. A key
                // reported at 10:00 and again at 14:00 UTC on the same day goes out once; after
                // midnight it goes out again.
                string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                if (_reportedErrorsDate != today)
                {
                    _reportedErrorsToday.Clear();
                    _reportedErrorsDate = today;
                }
                return _reportedErrorsToday.Add(errorKey);
            }
        }

        /// <summary>
        /// Builds a dedup key, posts a JSON problem report in the background, and always returns
        /// immediately.
        /// </summary>
        private void ReportProxyStatus(ProxyDiagnosticResult diagnosticResult = null, string problemType = "proxy_down", string message = null)
        {
            try
            {
                // Precedence is message, then FailureReason, then "Unknown problem". For example,
                // problem type proxy_down, a null message and FailureReason "Port in use" give the
                // key "proxy_down:Port in use".
                string errorDetail = message ?? diagnosticResult?.FailureReason ?? "Unknown problem";
                string key = $"{problemType}:{errorDetail}";

                // The key is recorded before the POST is attempted, so a report whose send fails
                // is not retried for the rest of that UTC day.
                if (!ShouldReportError(key))
                {
                    Logger.Debug($"Skipping duplicate error report: {key}");
                    return;
                }

                // Property names of this anonymous object become the JSON field names exactly, so
                // renaming one changes the format the server receives. A null diagnostic
                // serializes as null.
                var statusReport = new
                {
                    device_id = device_id,
                    current_user = current_username,
                    timestamp = DateTime.UtcNow.ToString("o"),
                    problem_type = problemType,
                    error_message = errorDetail,
                    proxy_running = proxyManager?.IsExternalProxyRunning ?? false,
                    settings_loaded = allUserSettings != null,
                    diagnostic = diagnosticResult != null ? new
                    {
                        filesReady = diagnosticResult.FilesReady,
                        certificateFound = diagnosticResult.CertificateFound,
                        certificateDownloaded = diagnosticResult.CertificateDownloaded,
                        processStarted = diagnosticResult.ProcessStarted,
                        processStillAlive = diagnosticResult.ProcessStillAlive,
                        failureReason = diagnosticResult.FailureReason,
                        log = diagnosticResult.DiagnosticLog
                    } : null
                };

                string jsonPayload = JsonConvert.SerializeObject(statusReport);
                string url = websiteRoot + "/api/ReportChildStatusProblem";

                // Send to server asynchronously (fire and forget for health checks)
                _ = Task.Run(() =>
                {
                    try
                    {
                        using (HttpClient client = CreateDirectHttpClient(30))
                        {
                            // Set on a fresh client before its first request; HttpClient only
                            // allows Timeout to change before any request starts.
                            client.Timeout = TimeSpan.FromSeconds(15);
                            var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
                            var response = client.PostAsync(url, content).Result;
                            Logger.Info($"Reported error to server ({problemType}): {response.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Failed to report error to server: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error preparing error report: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the current UTC time in ISO 8601 round-trip form to a fixed file under
        /// CommonApplicationData, replacing any earlier content, and reports the outcome. The
        /// success report text is fixed, so repeated force updates within a UTC day report success
        /// only once.
        /// </summary>
        private void WriteTriggerUpdateFile()
        {
            try
            {
                // Define trigger file path (C:\ProgramData\3Eyes\trigger_update.txt, where the service looks for it)
                string defaultDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes");
                // Ensure directory exists
                if (!Directory.Exists(defaultDataDir))
                {
                    // CreateDirectory also creates missing parent folders.
                    Directory.CreateDirectory(defaultDataDir);
                }
                
                string triggerFilePath = Path.Combine(defaultDataDir, "trigger_update.txt");
                
                // Write timestamp to trigger file
                File.WriteAllText(triggerFilePath, DateTime.UtcNow.ToString("o"));
                Logger.Info($"Wrote update trigger file: {triggerFilePath}");
                
                // Send notification to server that trigger was received
                ReportProxyStatus(null, "force_update_received", "Force update command received and trigger file written successfully");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to write update trigger file: {ex.Message}");
                // Send notification to server about the failure
                ReportProxyStatus(null, "force_update_failed", $"Failed to write trigger file for force update: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts a startup snapshot to the same endpoint as problem reports. It does not pass
        /// through ShouldReportError, so every call sends one. Counts and flags are read at the
        /// moment of the call, so they show whether settings and SSE were ready at that point.
        /// </summary>
        private void SendStartupReport()
        {
            try
            {
                var report = new
                {
                    device_id = device_id,
                    current_user = current_username,
                    timestamp = DateTime.UtcNow.ToString("o"),
                    problem_type = "startup_report",
                    event_type = "child_startup",
                    error_message = "CysaRia started",
                    proxy_running = proxyManager?.IsExternalProxyRunning ?? false,
                    settings_loaded = allUserSettings != null,
                    whitelist_count = allUserSettings?.whitelists?.Count ?? 0,
                    blacklist_count = allUserSettings?.blacklists?.Count ?? 0,
                    sse_healthy = _sseIsHealthy,
                    self_version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
                    component_versions = ComponentVersionInfo.GetVersionXml("CysaRia")
                };

                string jsonPayload = JsonConvert.SerializeObject(report);
                string url = websiteRoot + "/api/ReportChildStatusProblem";

                _ = Task.Run(() =>
                {
                    try
                    {
                        using (HttpClient client = CreateDirectHttpClient(15))
                        {
                            var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
                            var response = client.PostAsync(url, content).Result;
                            Logger.Info($"Startup report sent to server: {response.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Failed to send startup report: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error preparing startup report: {ex.Message}");
            }
        }

        /// <summary>
        /// Detaches and disposes the current client, waits longer on each attempt, and starts a new
        /// one. Once the budget is spent, each call only reports, which is deduplicated per day,
        /// and leaves the client alone until a received event resets the count.
        /// </summary>
        private async Task RecreateSSEClient()
        {
            try 
            {
                if (_sseRecreationAttempts >= MAX_SSE_RECREATION_ATTEMPTS)
                {
                    Logger.Error($"Max SSE recreation attempts ({MAX_SSE_RECREATION_ATTEMPTS}) reached - stopping recreation attempts");
                    ReportProxyStatus(null, "sse_connection_exhausted", $"SSE connection failed permanently after {MAX_SSE_RECREATION_ATTEMPTS} recreation attempts");
                    return;
                }

                // Counted before disposing, so an attempt that fails later still uses up budget.
                _sseRecreationAttempts++;
                Logger.Info($"Attempting to recreate SSE client (attempt {_sseRecreationAttempts}/{MAX_SSE_RECREATION_ATTEMPTS})");

                // Dispose of old client if it exists
                if (_sseClient != null)
                {
                    try
                    {
                        // Handlers are detached before Dispose so a late callback from the old
                        // client cannot update the shared health fields.
                        _sseClient.EventReceived -= OnSseEventReceived;
                        _sseClient.ConnectionOpened -= OnSseConnectionOpened;
                        _sseClient.ConnectionClosed -= OnSseConnectionClosed;
                        _sseClient.ConnectionError -= OnSseConnectionError;
                        _sseClient.Dispose();
                        // Set to null only if Dispose succeeds; otherwise InitializeSseClient
                        // later replaces the reference anyway.
                        _sseClient = null;
                        Logger.Info("Old SSE client disposed");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error disposing old SSE client: {ex.Message}");
                    }
                }

                // Wait longer with each attempt (5s per attempt) before reconnecting
                await Task.Delay(5000 * _sseRecreationAttempts);

                // Try to initialize new client
                await InitializeSseClient();
                // InitializeSseClient catches its own errors, so this line is reached even when
                // the new connection did not start.
                Logger.Info("SSE client recreated successfully");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error recreating SSE client: {ex.Message}");
            }
        }




        public static string GetCurrentWindowsUser()
        {
            try
            {
                // WindowsIdentity.GetCurrent() returns the current user's identity.
                // Returns null if there is no authenticated user (should not happen on Windows).
                WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
                return currentIdentity?.Name; // Access Name property safely using null conditional operator
            }
            catch (SecurityException ex)
            {
                // Handle potential security exceptions, although less common for GetCurrent()
                Console.Error.WriteLine($"Security error retrieving current user: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                // Catch any other unexpected errors
                Console.Error.WriteLine($"An error occurred retrieving current user: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Only microphone requests are granted. Other permission kinds are left unhandled, so
        /// WebView2's default handling applies.
        /// </summary>
        private void WebView2_PermissionRequested(object obj, CoreWebView2PermissionRequestedEventArgs args)
        {
            if (args.PermissionKind == CoreWebView2PermissionKind.Microphone)
            {
                args.State = CoreWebView2PermissionState.Allow;
                args.Handled = true;
            }
        }

        /// <summary>
        /// Handles strings posted by the hosted page. A "closeApp" prefix ends the process at once;
        /// "updateData|token" registers the device; "userCreated|..." loads the account's child
        /// users. Any other text, including one with a second '|', shows an error box.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message = e.TryGetWebMessageAsString();
            if (message.StartsWith("closeApp"))
            {
                Environment.Exit(0);
            }
            else
            {
                string[] parts = message.Split('|');
                // Exactly two parts are required, so a token containing '|' is rejected.
                if (parts.Length == 2 && parts[0] == "updateData")
                {
                    UpdateUserSettings(parts[1]); // send token to update settings
                }
                else if (parts.Length == 2 && parts[0] == "userCreated") // only meant for eltaBex mobile
                {
                    try
                    {
                        Logger.Info("Fetching user info from eltaBex API...");
                        
                        using (HttpClient client = CreateDirectHttpClient(30))
                        {
                            // Uses accountInfo.token set by an earlier updateData message, not
                            // parts[1]. If accountInfo is null, the resulting exception is caught
                            // below and shown in a message box.
                            string url = websiteRoot + "/api/GetChildAccountDevices?token=" + accountInfo.token;
                            var response = client.GetAsync(url).Result;
                            
                            if (response.IsSuccessStatusCode)
                            {
                                string responseContent = response.Content.ReadAsStringAsync().Result;
                                // Expects a JSON object mapping each child id to a name. Every
                                // pair is stored, the store is saved once, and the shared list is
                                // refreshed after that.
                                Dictionary<String,String> dictChildenIds2Names = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseContent);
                               
                                if (dictChildenIds2Names != null)
                                {
                                    // Save the response in userStorage dictionary
                                    foreach (var row in dictChildenIds2Names)
                                    {
                                        userStorage.SetUser(row.Key, row.Value);
                                    }
                                    // Saving once after the loop avoids writing the file once per
                                    // user.
                                    userStorage.SaveToDisk();
                                    UpdateSharedUserList();
                                }
                              
                             }
                            else
                            {
                                MessageBox.Show("Failed to fetch user info from eltaBex. Contact support@portal.example");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error fetching user info: {ex.Message}");
                    }
                }
                else
                {
                    MessageBox.Show("Invalid response from eltaBex. Contact support@portal.example");
                }
            }
        }

        /// <summary>
        /// async void, so callers cannot await it and every exception has to be caught inside. It
        /// builds accountInfo before the POST, so a later userCreated message has the token even if
        /// this POST fails. On success it navigates the main view and installs the certificate in
        /// the background.
        /// </summary>
        private async void UpdateUserSettings(string _token)
        {

            try
            {
                using (HttpClient client = CreateDirectHttpClient(30))
                {
                    // Get all regular local users from this computer
                    List<string> all_users = GetComputerUsers();
                    accountInfo = new AccountInfo();
                    accountInfo.token = _token; // set the token
                    accountInfo.deviceId = device_id; // set the device id

                    var updatedSettingsObj = new
                    {
                        deviceId = device_id,
                        deviceName = GetComputerName(),
                        allUsers = all_users,
                        deviceType = "windows",
                        token = _token
                    };

                    string json = JsonConvert.SerializeObject(updatedSettingsObj);
                    string url = websiteRoot + "/api/SetDesktopSettings";

                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    // Send the POST request
                    HttpResponseMessage response = await client.PostAsync(url, content);

                    // Read and output response
                    if (response.IsSuccessStatusCode)
                    {
                        string responseContent = await response.Content.ReadAsStringAsync();

                        // The preceding awaits resume on the UI thread's context, which this
                        // WebView2 property assignment needs.
                        webViewMain.Source = new System.Uri("https://portal.example/AssignDesktopUsers?from=desktop");

                        _ = Task.Run(async () =>
                        {
                            // Wait 4 s for the page to load before installing the certificate
                            await Task.Delay(4_000);
                            await InstallProxyCertificate();
                            await CopyCertificateToAppData();
                        });
                    }
                    else
                    {
                        Logger.Error($"UpdateUserSettings API call failed with status code: {response.StatusCode}");
                        MessageBox.Show($"Can not assign users - Invalid response from eltaBex. Contact support@portal.example");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"UpdateUserSettings exception: {ex.Message}");
            }
            
        }

        /// <summary>
        /// Tries the machine name, then the DNS host name, then the COMPUTERNAME variable, and
        /// returns null only if all three are blank. Dns.GetHostName can throw a socket error,
        /// which is not caught here.
        /// </summary>
        private string GetComputerName()
        {
            // Method 1: Use Environment.MachineName
            string computerName = Environment.MachineName;

            if (!string.IsNullOrWhiteSpace(computerName))
                return computerName;

            // Method 2: Use Dns.GetHostName() as fallback
            computerName = System.Net.Dns.GetHostName();
            if (!string.IsNullOrWhiteSpace(computerName))
                return computerName;

            // Method 3: Use environment variable as last resort
            computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            if (!string.IsNullOrWhiteSpace(computerName))
                return computerName;

            return null; // Could not retrieve computer name
        }

        /// <summary>
        /// Lists local accounts through the WinNT directory provider, keeping entries whose schema
        /// class is "User" and skipping four built-in account names. The name comparisons are
        /// case-sensitive, and errors propagate to the caller.
        /// </summary>
        public static List<string> GetComputerUsers()
        {
            List<string> users = new List<string>();

            // Get the local computer's name
            string computerName = $"WinNT://{Environment.MachineName},computer";

            // Create a DirectoryEntry for the local computer
            using (DirectoryEntry computerEntry = new DirectoryEntry(computerName))
            {
                // Enumerate all children (user accounts)
                foreach (DirectoryEntry child in computerEntry.Children)
                using (child)
                {
                    // Check if the entry is a user account
                    if (child.SchemaClassName == "User" && child.Name != "WDAGUtilityAccount" 
                        && child.Name != "DefaultAccount" && child.Name != "Administrator" && child.Name != "Guest")
                    {
                        // Names are added in enumeration order with no sorting, and each child
                        // entry is disposed through the using.
                        users.Add(child.Name);
                    }
                }
            }
            
            return users;
        }

        public string GetCurrentUsername()
        {
            try
            {
                // Returns the bare user name without a domain, unlike GetCurrentWindowsUser.
                return Environment.UserName;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get current username");
                return "Unknown";
            }
        }

        /// <summary>
        /// Reports Administrator only when the current token is in the built-in Administrators
        /// role. Under UAC an unelevated administrator has a filtered token and gets Standard, as
        /// does any error.
        /// </summary>
        public UserType GetCurrentUserType()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator)
                    ? UserType.Administrator
                    : UserType.Standard;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to determine user type");
                return UserType.Standard; // Default to standard user if there's an error
            }
        }
    }
}
