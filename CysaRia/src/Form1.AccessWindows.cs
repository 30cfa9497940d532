using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using JalviDexWebsite.Models;
using ZetaIpc.Runtime.Client;
using ZetaIpc.Runtime.Server;

namespace CysaRia
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        // Helper method to check if current time is within an access window
        private bool IsCurrentTimeInAccessWindow(dynamic window, DateTime now)
        {
            // A missing Start or End member on the dynamic window throws at run time, and the
            // catch below turns that into "outside the window".
            try
            {
                // Get start and end day of the window
                DayOfWeek startDay = window.Start.DayOfWeek;
                DayOfWeek endDay = window.End.DayOfWeek;

                // Get window times
                TimeSpan windowStart = window.Start.TimeOfDay;
                TimeSpan windowEnd = window.End.TimeOfDay;

                // Get current day and time
                var currentDay = now.DayOfWeek;
                var currentTime = now.TimeOfDay;

                Logger.Debug($"Checking access window: {startDay} {windowStart:hh\\:mm} - {endDay} {windowEnd:hh\\:mm} vs current {currentDay} {currentTime:hh\\:mm}");

                // Check if current day is within the window
                bool isCurrentDayInWindow = false;
                // DayOfWeek runs from Sunday = 0 to Saturday = 6, so a range that crosses Sunday
                // has startDay greater than endDay and needs the wrap branch. For example, Friday
                // (5) to Sunday (0) matches 5, 6 and 0.
                if (startDay == endDay)
                {
                    // Same day window (e.g., Monday)
                    isCurrentDayInWindow = (currentDay == startDay);
                }
                else
                {
                    // Multi-day window (e.g., Friday to Sunday)
                    if (startDay <= endDay)
                    {
                        // Normal case: Monday to Friday
                        isCurrentDayInWindow = (currentDay >= startDay && currentDay <= endDay);
                    }
                    else
                    {
                        // Weekend case: Friday to Sunday
                        isCurrentDayInWindow = (currentDay >= startDay || currentDay <= endDay);
                    }
                }

                // The day and the time are checked separately. In a multi-day window the time
                // range applies on each matching day, not from the start moment through to the end
                // moment.
                if (!isCurrentDayInWindow)
                    return false;

                // Check if current time is within the window
                if (windowStart <= windowEnd)
                {
                    // Normal case: 16:00 - 17:00
                    return (currentTime >= windowStart && currentTime <= windowEnd);
                }
                else
                {
                    // Overnight case: 22:00 - 06:00
                    return (currentTime >= windowStart || currentTime <= windowEnd);
                }
            }
            catch (Exception ex)
            {
                // Any failure counts as "not in window", so no warnings are raised for a window
                // that cannot be read.
                Logger.Error($"Error checking access window: {ex.Message}");
                return false;
            }
        }

        // Helper method to calculate minutes until window ends
        private double CalculateMinutesUntilWindowEnd(dynamic window, DateTime now)
        {
            try
            {
                // Only the time of day of End is used, and the date is ignored. The result is
                // therefore always under 24 hours, even for a multi-day window.
                TimeSpan windowEnd = window.End.TimeOfDay;
                var currentTime = now.TimeOfDay;

                // The equal case returns 0, not a full day, so exactly at the end time the window
                // counts as ending now.
                if (windowEnd >= currentTime)
                {
                    // Window ends today
                    return (windowEnd - currentTime).TotalMinutes;
                }
                else
                {
                    // Window ends tomorrow
                    return (TimeSpan.FromDays(1) - currentTime + windowEnd).TotalMinutes;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error calculating minutes until window end: {ex.Message}");
                return 0;
            }
        }

        // Method to check access window and trigger warnings
        private void CheckAccessWindowWarning(JalviDexWebsite.Models.WebsiteAccessWindow window, DateTime now)
        {
            // The typed window is passed into the dynamic helpers, so member binding happens at
            // run time against WebsiteAccessWindow.
            try
            {
                // Only check if currently within the window
                if (IsCurrentTimeInAccessWindow(window, now))
                {
                    // Exactly 0 minutes left gives no warning, because the check below needs more
                    // than 0.
                    double minutesRemaining = CalculateMinutesUntilWindowEnd(window, now);

                    // Check for warning intervals
                    if (minutesRemaining > 0 && minutesRemaining <= 15)
                    {
                        // Each level covers a band of remaining time. For example, 3.2 minutes
                        // falls in the 5 band and 0.5 falls in the 1 band, so each band is shown
                        // at most once.
                        int warningLevel = GetWarningLevel(minutesRemaining);
                        if (warningLevel > 0 && ShouldShowWarning(warningLevel))
                        {
                            ShowTimeWarningPopup(warningLevel);
                            MarkWarningShown(warningLevel);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error checking access window warning: {ex.Message}");
            }
        }

        // Helper method to determine warning level
        private int GetWarningLevel(double minutesRemaining)
        {
            // The order matters: the smallest threshold is tested first so that each value lands
            // in the tightest band.
            if (minutesRemaining <= 1)
                return 1;  // 1-minute warning
            else if (minutesRemaining <= 5)
                return 5;  // 5-minute warning
            else if (minutesRemaining <= 15)
                return 15; // 15-minute warning
            else
                return 0;  // No warning needed
        }

        // Helper method to check if warning should be shown
        private bool ShouldShowWarning(int warningMinutes)
        {
            // Warnings come in the last 15 minutes of a window, so levels first shown longer ago
            // than that belong to an earlier window or day and are cleared.
            if (_shownWarnings.Count > 0 && DateTime.Now - _firstWarningShownAt > TimeSpan.FromMinutes(15))
            {
                _shownWarnings.Clear();
            }

            // Check if warning hasn't been shown yet
            return !_shownWarnings.Contains(warningMinutes);
        }

        // Helper method to mark warning as shown
        private void MarkWarningShown(int warningMinutes)
        {
            if (_shownWarnings.Count == 0) _firstWarningShownAt = DateTime.Now;
            _shownWarnings.Add(warningMinutes);
        }

        // Method to show time warning popup
        private void ShowTimeWarningPopup(int minutesLeft)
        {
            try
            {
                Logger.Info($"Showing time warning popup: {minutesLeft} minutes left");

                // Warning checks may come from a non-UI thread, and forms must be created on the
                // UI thread. This re-enters the method there and returns.
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action<int>(ShowTimeWarningPopup), minutesLeft);
                    return;
                }

                // The popup is modeless, so the check loop keeps running. A new popup and a new
                // subscription are created each time a level fires.
                var warningPopup = new TimeWarningPopup(minutesLeft);
                
                // Subscribe to the request more time event
                warningPopup.RequestMoreTimeClicked += OnRequestMoreTimeClicked;
                
                warningPopup.Show();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error showing time warning popup: {ex.Message}");
            }
        }

        // Event handler for when user clicks "Request More Time"
        private async void OnRequestMoreTimeClicked(object sender, EventArgs e)
        {
            try
            {
                // This is an async void handler, so everything must stay inside the try. An
                // escaping exception would not reach the caller.
                Logger.Info("User clicked 'Request More Time'");

                // Mark that a request is pending
                _moreTimeRequestPending = true;

                // The flag is set before the request is sent, so the poll tick treats the request
                // as pending even if the POST fails.
                var requestData = new
                {
                    device_id = device_id,  
                    username = Environment.UserName,
                    request_type = "more_time",  
                    timestamp = DateTime.UtcNow,
                    requested_minutes = 30,  
                    reason = "User requested more time"
                };

                var json = JsonConvert.SerializeObject(requestData);
                string url = $"{websiteRoot}/api/RequestMoreTime";

                using (var client = CreateDirectHttpClient(30))
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    // The request asks for 30 minutes. The granted amount comes back separately
                    // through approvedMinutes.
                    var response = await client.PostAsync(url, content);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        Logger.Info("More time request sent successfully");

                        // SSE push will deliver "more_time_approved" when parent approves.
                        // Poll timer is the fallback if push doesn't arrive.
                    }
                    else
                    {
                        Logger.Warn($"More time request returned status: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                // This confirmation is shown only on the exception path. A non-success status is
                // just logged.
                Logger.Error($"Error handling more time request: {ex.Message}");
                
                // Fallback: show confirmation popup
                MessageBox.Show(
                    "📱 MORE TIME REQUESTED\n\n" +
                    "Your request for more time has been sent to your parent.\n\n" +
                    "You will be notified when they respond.",
                    "Request Sent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        // Start polling the server for more-time approval (called when blocker is shown)
        private void StartMoreTimePollTimer()
        {
            // Stopping the old timer first keeps at most one poll timer and one Tick subscription
            // alive.
            StopMoreTimePollTimer();
            // A Windows Forms timer ticks on the UI thread, including while the blocker's modal
            // dialog loop is running.
            _moreTimePollTimer = new System.Windows.Forms.Timer();
            _moreTimePollTimer.Interval = 30000; // poll every 30s (SSE should deliver instantly)
            _moreTimePollTimer.Tick += MoreTimePollTimer_Tick;
            _moreTimePollTimer.Start();
            Logger.Info("More-time poll timer started (30s interval, SSE fallback)");
        }

        // Stop the poll timer
        private void StopMoreTimePollTimer()
        {
            if (_moreTimePollTimer != null)
            {
                _moreTimePollTimer.Stop();
                _moreTimePollTimer.Dispose();
                _moreTimePollTimer = null;
            }
        }

        // Poll timer tick: check server for pending approval
        private async void MoreTimePollTimer_Tick(object sender, EventArgs e)
        {
            // Only poll if we have a pending request and blocker is showing
            if (!_moreTimeRequestPending || _currentBlocker == null)
                return;

            // Polling stops doing work once an approval is handled or the blocker is gone. The
            // timer itself is stopped by the blocker's FormClosed handler.
            try
            {
                Logger.Debug("Polling server for more-time approval (SSE fallback)...");
                string url = $"{websiteRoot}/api/CheckMoreTimeApproval?deviceId={Uri.EscapeDataString(device_id)}&username={Uri.EscapeDataString(Form1.current_username)}";

                using (var client = CreateDirectHttpClient(30))
                {
                    // The client is new and has not sent anything yet, so Timeout can still be
                    // changed. It replaces the 30 seconds with 10 so that a slow call ends before
                    // the next tick.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        dynamic result = JsonConvert.DeserializeObject(json);
                        // A missing body or field, or a null value, becomes 0, which means "no
                        // approval yet", and polling continues.
                        int approvedMinutes = (int)(result?.approvedMinutes ?? 0);

                        if (approvedMinutes > 0)
                        {
                            Logger.Info($"More-time approval found via polling: {approvedMinutes} minutes");
                            // The flag is cleared before handling so that a later tick cannot
                            // grant the same approval twice.
                            _moreTimeRequestPending = false;
                            HandleMoreTimeApproval(approvedMinutes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently ignore poll failures - will retry next tick
                Logger.Debug($"More-time poll failed (will retry): {ex.Message}");
            }
        }

        // Handle more time approval response
        private void HandleMoreTimeApproval(int approvedMinutes)
        {
            try
            {
                Logger.Info($"More time approval: approved minutes={approvedMinutes}");

                if (approvedMinutes > 0)
                {
                    // Grant temporary access for the approved amount of time
                    _temporaryAccessUntil = DateTime.Now.AddMinutes(approvedMinutes);
                    Logger.Info($"Temporary access granted until: {_temporaryAccessUntil:yyyy-MM-dd HH:mm:ss}");
                    
                    // Close the access blocker if it's showing
                    if (_currentBlocker != null)
                    {
                        Logger.Info("Closing access blocker due to approved more time");
                        // Invoke runs synchronously. Closing the blocker raises its FormClosed
                        // handler, which also clears the reference, resets the pending flag and
                        // stops the poll timer.
                        this.Invoke((Action)(() =>
                        {
                            _currentBlocker?.Close();
                            _currentBlocker = null;
                        }));
                    }
                    
                    // Show countdown timer popup for parent-approved time
                    this.Invoke((Action)(() =>
                    {
                        ShowMoreTimeApprovalPopup(approvedMinutes);
                    }));
                }
                else
                {
                    // Was denied
                    this.Invoke((Action)(() =>
                    {
                        MessageBox.Show(
                            "⏰ MORE TIME DENIED\n\n" +
                            "Your parent has denied your request for more time.\n\n" +
                            "Request Denied",
                            "Request Denied",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }));
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error processing more time approval: {ex.Message}");
            }
        }

        // Show approval/denial popup (separate from the countdown timer popup)
        private void ShowMoreTimeApprovalPopup(int approvedMinutes)
        {
            try
            {
                Logger.Info($"Showing more time approval popup: {approvedMinutes} minutes approved");
                var resultPopup = new MoreTimeApprovalPopup(approvedMinutes);
                resultPopup.Show();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error showing more time approval popup: {ex.Message}");
            }
        }

        // Test method to show more time approval popup immediately
        private void ShowTestMoreTimeApprovalPopup()
        {
            try
            {
                Logger.Info("Showing test more time approval popup with 15 minutes");
                var countdownPopup = new MoreTimeApprovalPopup(15);
                countdownPopup.Show();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error showing test more time approval popup: {ex.Message}");
            }
        }

        // Test method to show time warning popup immediately
        private void ShowTestTimeWarningPopup()
        {
            try
            {
                Logger.Info("Showing test time warning popup with 5 minutes left");
                var warningPopup = new TimeWarningPopup(5);
                warningPopup.RequestMoreTimeClicked += OnRequestMoreTimeClicked;
                warningPopup.Show();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error showing test time warning popup: {ex.Message}");
            }
        }

        // Show access denied blocker fullscreen - BRUTE FORCE CLOSE EVERYTHING
        private void ShowAccessDeniedBlocker()
        {
            try
            {
                Logger.Info("Showing access denied blocker - user outside allowed time windows");

                // The modal ShowDialog below has to run on the UI thread, so calls from other
                // threads are re-entered there.
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(ShowAccessDeniedBlocker));
                    return;
                }

                // Check if blocker is already showing and still valid (not disposed/closed)
                if (_currentBlocker != null)
                {
                    // Check if the form is actually disposed or closed
                    if (_currentBlocker.IsDisposed)
                    {
                        // A disposed form cannot be shown again, so a stale reference is dropped
                        // and a new blocker is built.
                        Logger.Warn("Stale _currentBlocker reference (disposed) — clearing and creating new one");
                        _currentBlocker = null;
                        // Fall through to create new blocker
                    }
                    else if (!_currentBlocker.Visible)
                    {
                        // If not visible but not disposed, try to show it
                        Logger.Warn("Blocker exists but is NOT visible — forcing show");
                        // The null first argument is passed as it stands.
                        ReportProxyStatus(null, "blocker_not_visible", "Access blocker form was hidden — forced back to foreground");
                        
                        // Force show it again
                        try
                        {
                            // The order is restore to maximized, raise above other windows, then
                            // give it focus.
                            _currentBlocker.WindowState = FormWindowState.Maximized;
                            _currentBlocker.TopMost = true;
                            _currentBlocker.Show();
                            _currentBlocker.BringToFront();
                            _currentBlocker.Activate();
                        }
                        catch (Exception showEx)
                        {
                            Logger.Error($"Failed to bring hidden blocker to front: {showEx.Message} — recreating");
                            // If we can't show it, close it and recreate
                            try { _currentBlocker.Close(); } catch { }
                            _currentBlocker = null;
                        }
                        // Only a failed re-show reaches the code below, so an existing live
                        // blocker is never duplicated.
                        if (_currentBlocker != null)
                            return; // Still have a valid blocker, don't create a new one
                    }
                    else
                    {
                        // This guard keeps repeated access checks from stacking several blockers.
                        Logger.Debug("Access blocker already showing");
                        return;
                    }
                }

                // Create and show the full-screen blocker
                _currentBlocker = new FullScreenBlockerForm();

                // Pass user settings if needed
                _currentBlocker.UserSettings = allUserSettings;

                // Pass ProcessMonitor for force-open app functionality
                _currentBlocker.ProcessMonitor = _processFocusMonitor;

                // Hook up button events
                HookBlockerButtons(_currentBlocker);

                // Subscribe to form closed event to clear reference
                _currentBlocker.FormClosed += (s, e) =>
                {
                    // The handler clears state first and only then rechecks access, so the recheck
                    // sees no blocker and can show a new one if access is still denied.
                    _currentBlocker = null;
                    _moreTimeRequestPending = false;
                    StopMoreTimePollTimer();
                    // Check website access status immediately after blocker closes
                    CheckAccessWindowStatusAsync();
                };

                // Start polling for more-time approval (fallback if SSE push doesn't arrive)
                StartMoreTimePollTimer();

                // Show as modal dialog to block all interaction. A closed modal form is not
                // disposed by closing it.
                var blocker = _currentBlocker;
                blocker.ShowDialog();
                blocker.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error showing access denied blocker: {ex.Message}");
            }
        }

        // Hook up blocker button events
        private void HookBlockerButtons(FullScreenBlockerForm blocker)
        {
            // The controls are found by private field name. If a field is renamed, the lookup
            // returns null and that button keeps its default behavior with no error.
            try
            {
                // Get the controls using reflection since they're private fields
                var switchUsersButton = typeof(FullScreenBlockerForm).GetField("switchUsersButton",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(blocker) as Button;
                // The field name and the handler name below must match the designer names in
                // FullScreenBlockerForm exactly.
                var getMoreTimeButton = typeof(FullScreenBlockerForm).GetField("buttonGetMoreTime",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(blocker) as Button;

                // CreateDelegate gives a delegate with the same target and method as the
                // designer's, so -= removes the original handler. If the method is not found, ?.
                // gives null and -= does nothing.
                if (switchUsersButton != null)
                {
                    // Remove existing click handlers and add our custom one
                    switchUsersButton.Click -= (EventHandler)blocker.GetType().GetMethod("switchUsersButton_Click",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.CreateDelegate(typeof(EventHandler), blocker);

                    // The session is locked first and the blocker is closed afterwards. The close
                    // runs the FormClosed handler, which rechecks access.
                    switchUsersButton.Click += (s, e) =>
                    {
                        Logger.Info("Switch users button clicked - locking session");
                        LockUserSession();
                        blocker.Close();
                    };
                }

                if (getMoreTimeButton != null)
                {
                    // Remove existing click handlers and add our custom one
                    getMoreTimeButton.Click -= (EventHandler)blocker.GetType().GetMethod("GetMoreTimeButton_Click",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.CreateDelegate(typeof(EventHandler), blocker);

                    // This goes through the same request path as the warning popup, so it also
                    // sets the pending flag that the poll timer needs.
                    getMoreTimeButton.Click += (s, e) =>
                    {
                        Logger.Info("Get more time button clicked - requesting permission");
                        // This triggers the more time request process
                        OnRequestMoreTimeClicked(s, e);
                    };
                }

            }
            catch (Exception ex)
            {
                Logger.Error($"Error hooking blocker buttons: {ex.Message}");
            }
        }

        private void LockUserSession()
        {
            try
            {
                Logger.Info("Attempting to lock user session");

                // Each method is tried only if the one before it failed. The message box appears
                // only when neither one worked.
                bool success = false;

                // Try LockWorkStation API first
                if (LockWorkStation())
                {
                    Logger.Info("Successfully locked workstation using LockWorkStation");
                    success = true;
                }
                else
                {
                    // Fallback to WTSDisconnectSession
                    if (WTSDisconnectSession(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, false))
                    {
                        Logger.Info("Successfully disconnected session using WTSDisconnectSession");
                        success = true;
                    }
                }

                if (!success)
                {
                    Logger.Error("Failed to lock session using Windows APIs");

                    // Show instructions to user
                    MessageBox.Show(
                        "Unable to automatically lock session. Please manually lock your computer using Ctrl+Alt+Del or Windows+L",
                        "Session Lock Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error locking user session: {ex.Message}");
                // The user is given manual lock steps because the blocker may already be closing
                // when this runs.
                MessageBox.Show(
                    "Unable to lock session. Please manually lock your computer using Ctrl+Alt+Del or Windows+L",
                    "Session Lock Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
