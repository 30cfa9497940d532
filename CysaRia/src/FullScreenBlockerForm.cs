using System;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using JalviDexManager;
using NLog;
using JalviDexWebsite.Models;

namespace CysaRia
{
    public partial class FullScreenBlockerForm : Form
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private System.Windows.Forms.Timer _hideRequestLabelTimer;
        public AllUserSettings UserSettings { get; set; }
        public ProcessFocusMonitor ProcessMonitor { get; set; }
        
        public FullScreenBlockerForm()
        {
            try
            {
                InitializeComponent();
                
                // Configure form to be fullscreen and always on top
                this.FormBorderStyle = FormBorderStyle.None;
                this.WindowState = FormWindowState.Maximized;
                this.TopMost = true;
                this.KeyPreview = true;
                
                // Handle key events to prevent escape and alt+tab
                this.KeyDown += FullScreenBlockerForm_KeyDown;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in FullScreenBlockerForm constructor: {ex.Message}");
            }
        }
        
        
        private void GetMoreTimeButton_Click(object sender, EventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in GetMoreTimeButton_Click: {ex.Message}");
            }
        }
        
        private void CenterControls()
        {
            try
            {
                int formWidth = this.ClientSize.Width;
                int formHeight = this.ClientSize.Height;
                int centerX = formWidth / 2;
                int centerY = formHeight / 2;
                
                // Title label at top, left-aligned
                var titleLabel = this.Controls["titleLabel"] as Label;
                if (titleLabel != null)
                {
                    titleLabel.Left = 30;
                }
                
                // Message label below title, left-aligned
                var messageLabel = this.Controls["messageLabel"] as Label;
                if (messageLabel != null)
                {
                    messageLabel.Left = 30;
                }
                
                // "Switch users" button on right side
                var switchUsersButton = this.Controls["switchUsersButton"] as Button;
                if (switchUsersButton != null)
                {
                    switchUsersButton.Left = 330;
                }
                
                // "Get more time" button on left side, below message
                var buttonGetMoreTime = this.Controls["buttonGetMoreTime"] as Button;
                if (buttonGetMoreTime != null)
                {
                    buttonGetMoreTime.Left = 30;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in CenterControls: {ex.Message}");
            }
        }
        
        private void FullScreenBlockerForm_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Block alt+tab
                if (e.Alt && e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                
                // Block windows key
                if (e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                
                // Block alt+f4
                if (e.Alt && e.KeyCode == Keys.F4)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in FullScreenBlockerForm_KeyDown: {ex.Message}");
            }
        }
        
        protected override void OnDeactivate(EventArgs e)
        {
            try
            {
                base.OnDeactivate(e);
                // Don't force focus back - allow other system processes
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in OnDeactivate: {ex.Message}");
            }
        }
        
        protected override void WndProc(ref Message m)
        {
            try
            {
                // Block minimize and close commands at the window message level
                const int WM_SYSCOMMAND = 0x0112;
                const int SC_CLOSE = 0xF060;
                const int SC_MINIMIZE = 0xF020;
                
                if (m.Msg == WM_SYSCOMMAND)
                {
                    int command = m.WParam.ToInt32() & 0xFFF0;
                    if (command == SC_MINIMIZE || command == SC_CLOSE)
                    {
                        // Block these commands silently
                        return; // Don't call base to prevent the action
                    }
                }
                
                base.WndProc(ref m);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in WndProc: {ex.Message}");
                base.WndProc(ref m);
            }
        }
        
        public static void ShowFullScreenBlocker()
        {

        }

        private void switchUsersButton_Click(object sender, EventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in switchUsersButton_Click: {ex.Message}");
            }
        }

        private void FullScreenBlockerForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Install Windows key hook to prevent opening Start menu
                WindowsKeyInterceptor.InstallHook();
                
                CenterControls();
                
                // Initialize with basic message first, then update asynchronously
                if (messageLabel != null)
                    messageLabel.Text = "You have used up all your allowed computer time for today.\n\nPlease ask a parent for more time or wait until your next access window.";
                
                // Build detailed message asynchronously without blocking UI thread
                Task.Run(() =>
                {
                    try
                    {
                        string detailedMessage = BuildBlockerMessage();
                        
                        // Update message on UI thread with error handling
                        if (this.IsHandleCreated && !this.IsDisposed)
                        {
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                                if (messageLabel != null && !this.IsDisposed)
                                    messageLabel.Text = detailedMessage;
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error building blocker message: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in FullScreenBlockerForm_Load: {ex.Message}");
            }
        }

        private string BuildBlockerMessage()
        {
            try
            {
                var now = DateTime.Now;
                
                // Calculate next access window start time
                var nextAccessWindowStart = CalculateNextAccessWindowStart(now);
                
                // Get today's usage information
                var todaysUsage = GetTodaysUsageInfo();
                
                string message = "You have used up all your allowed computer time for today.\n\n";
                
                if (nextAccessWindowStart.HasValue)
                {
                    // Create a more discrete description of when access will be restored
                    var timeRemaining = GetTimeRemainingDescription(now, nextAccessWindowStart.Value);
                    var restoredTimeDescription = String.Format("Come back on {0:dddd, MMMM d} at {1:h:mm tt} ({2}). ", nextAccessWindowStart.Value, nextAccessWindowStart.Value, timeRemaining);
                        
                    message += restoredTimeDescription;
                }
                else
                {
                    message += "No upcoming access windows found.\n\n";
                }

                message += todaysUsage + " \n\n";
                
                message += "Please ask a parent for more time or wait until your next access window.";
                
                return message;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error building blocker message: {ex.Message}");
                return "You are outside your allowed computer time.\n\nPlease ask a parent for more time or wait until your next access window.";
            }
        }

        private void UpdateBlockerMessage()
        {
            try
            {
                var now = DateTime.Now;
                
                // Calculate next access window start time
                var nextAccessWindowStart = CalculateNextAccessWindowStart(now);
                
                // Get today's usage information
                var todaysUsage = GetTodaysUsageInfo();
                
                string message = "You have used up all your allowed computer time for today.\n\n";
                
                if (nextAccessWindowStart.HasValue)
                {
                    // Create a more discrete description of when access will be restored
                    var timeRemaining = GetTimeRemainingDescription(now, nextAccessWindowStart.Value);
                    var restoredTimeDescription = String.Format("Come back on {0:dddd, MMMM d} at {1:h:mm tt} ({2}). ", nextAccessWindowStart.Value, nextAccessWindowStart.Value, timeRemaining);
                        
                    message += restoredTimeDescription;
                }
                else
                {
                    message += "No upcoming access windows found.\n\n";
                }

                message += todaysUsage + " \n\n";

                message += "Please ask a parent for more time or wait until your next access window.";
                
                if (messageLabel != null)
                {
                    messageLabel.Text = message;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error updating blocker message: {ex.Message}");
                if (messageLabel != null)
                {
                    messageLabel.Text = "You are outside your allowed computer time.\n\nPlease ask a parent for more time or wait until your next access window.";
                }
            }
        }

        private DateTime? CalculateNextAccessWindowStart(DateTime now)
        {
            try
            {
                if (UserSettings?.accessWindows == null || !UserSettings.accessWindows.Any())
                {
                    return null;
                }

                DateTime? nextStart = null;

                foreach (var window in UserSettings.accessWindows)
                {
                    var windowStartTime = window.Start.TimeOfDay;
                    var windowEndTime = window.End.TimeOfDay;
                    
                    // Convert window times to today's DateTime objects
                    var todayWindowStart = now.Date.Add(windowStartTime);
                    var tomorrowWindowStart = now.Date.AddDays(1).Add(windowStartTime);
                    
                    // If today's window start hasn't happened yet, consider it
                    if (todayWindowStart > now)
                    {
                        if (!nextStart.HasValue || todayWindowStart < nextStart.Value)
                        {
                            nextStart = todayWindowStart;
                        }
                    }
                    else
                    {
                        // Today's window start has passed, consider tomorrow's start time
                        if (!nextStart.HasValue || tomorrowWindowStart < nextStart.Value)
                        {
                            nextStart = tomorrowWindowStart;
                        }
                    }
                }

                return nextStart;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error calculating next access window start: {ex.Message}");
                return null;
            }
        }

        private string GetTimeRemainingDescription(DateTime now, DateTime nextStart)
        {
            try
            {
                var timeSpan = nextStart - now;
                
                if (timeSpan.TotalDays >= 1)
                {
                    var days = (int)timeSpan.TotalDays;
                    var hours = timeSpan.Hours;
                    return days > 1 ? $"{days} days, {hours} hours from now" : $"1 day, {hours} hours from now";
                }
                else if (timeSpan.TotalHours >= 1)
                {
                    var hours = (int)timeSpan.TotalHours;
                    var minutes = timeSpan.Minutes;
                    return hours > 1 ? $"{hours} hours, {minutes} minutes from now" : $"1 hour, {minutes} minutes from now";
                }
                else
                {
                    var minutes = (int)timeSpan.TotalMinutes;
                    return minutes > 1 ? $"{minutes} minutes from now" : minutes == 1 ? "1 minute from now" : "less than 1 minute from now";
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error getting time remaining description: {ex.Message}");
                return "time calculation unavailable";
            }
        }

        private string GetTodaysUsageInfo()
        {
            try
            {
                if (ProcessMonitor == null)
                {
                    return "Usage tracking not available.";
                }

                var usageStats = ProcessMonitor.GetCurrentUsageStats();
                if (!usageStats.Any())
                {
                    return "No computer usage recorded today.";
                }

                // Calculate total focus time across all processes
                TimeSpan totalFocusTime = TimeSpan.Zero;
                int processCount = 0;
                
                foreach (var usage in usageStats.Values)
                {
                    totalFocusTime = totalFocusTime.Add(usage.TotalFocusTime);
                    processCount++;
                }

                // Format the time description
                string timeDescription;
                if (totalFocusTime.TotalHours >= 1)
                {
                    timeDescription = $"{(int)totalFocusTime.TotalHours} hours, {totalFocusTime.Minutes} minutes";
                }
                else if (totalFocusTime.TotalMinutes >= 1)
                {
                    timeDescription = $"{(int)totalFocusTime.TotalMinutes} minutes";
                }
                else
                {
                    timeDescription = "less than 1 minute";
                }

                return $"You have used the computer for {timeDescription} today.";
            }
            catch (Exception ex)
            {
                Logger.Error($"Error getting today's usage info: {ex.Message}");
                return "Usage information unavailable.";
            }
        }

        private void buttonGetMoreTime_Click(object sender, EventArgs e)
        {
            try
            {
                // Show the confirmation label
                if (labelRequestSent != null)
                {
                    labelRequestSent.Visible = true;
                    Logger.Info("Request sent label shown to user");
                }
                
                // Stop and dispose any existing timer
                if (_hideRequestLabelTimer != null)
                {
                    _hideRequestLabelTimer.Stop();
                    _hideRequestLabelTimer.Dispose();
                }
                
                // Create new timer to hide label after 20 seconds
                _hideRequestLabelTimer = new System.Windows.Forms.Timer();
                _hideRequestLabelTimer.Interval = 20000; // 20 seconds
                _hideRequestLabelTimer.Tick += (s, args) =>
                {
                    try
                    {
                        if (labelRequestSent != null)
                        {
                            labelRequestSent.Visible = false;
                            Logger.Info("Request sent label hidden after 20 seconds");
                        }
                        
                        // Stop and dispose the timer
                        _hideRequestLabelTimer?.Stop();
                        _hideRequestLabelTimer?.Dispose();
                        _hideRequestLabelTimer = null;
                    }
                    catch (Exception ex2)
                    {
                        Logger.Error($"Error hiding request label: {ex2.Message}");
                    }
                };
                _hideRequestLabelTimer.Start();
                
                Logger.Info("More time request initiated, waiting for parent response");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in buttonGetMoreTime_Click: {ex.Message}");
            }
        }

        private void FullScreenBlockerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Uninstall Windows key hook when blocker is closed
                WindowsKeyInterceptor.UninstallHook();
                
                // Clean up the hide request timer
                if (_hideRequestLabelTimer != null)
                {
                    _hideRequestLabelTimer.Stop();
                    _hideRequestLabelTimer.Dispose();
                    _hideRequestLabelTimer = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in FullScreenBlockerForm_FormClosing: {ex.Message}");
            }
        }
    }
}
