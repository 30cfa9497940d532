using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZetaIpc.Runtime.Client;
using NLog;
using Landedor;
using JalviDexWebsite;

namespace QuadeDor
{
    /// <summary>
    /// Monitors Windows interactive sessions for user login/logout events by polling
    /// the active console user. Fires events when the active console
    /// user changes, detecting user switches and logouts.
    /// </summary>
    public class ActiveUserDetector : IDisposable
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// Returns 0xFFFFFFFF when no session is attached to the console, for example during a
        /// session switch.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// ppBuffer is allocated by WTS and must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            uint sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        private enum WTS_INFO_CLASS
        {
            /// <summary>
            /// The value must match the native WTS_INFO_CLASS numbering, because it is passed
            /// straight to the API.
            /// </summary>
            WTSUserName = 5
        }

        // Event raised when a user logs in (session becomes active)
        public event Action<string> UserLoggedIn;

        // Event raised when a user logs out or switches away (session becomes inactive)
        public event Action<string> UserLoggedOut;

        /// <summary>
        /// Timer callbacks can overlap. The lock in PollActiveUser serializes them.
        /// </summary>
        private System.Threading.Timer _pollTimer;
        private string _lastActiveUser = null;
        private readonly object _lock = new object();
        private bool _isDisposed = false;

        /// <summary>
        /// The first poll runs on the caller's thread. If someone is already signed in,
        /// UserLoggedIn fires before this returns, so attach handlers first.
        /// </summary>
        public void StartMonitoring(int pollIntervalMs = 2000)
        {
            // StopMonitoring clears _pollTimer, so monitoring can restart. _lastActiveUser is
            // kept, so a restart only reports changes since the last poll.
            if (_isDisposed || _pollTimer != null)
            {
                Logger.Warn("ActiveUserDetector: StartMonitoring called but already monitoring or disposed");
                return;
            }

            Logger.Info($"🚀 ActiveUserDetector: Starting user monitoring with {pollIntervalMs}ms interval");

            // Get initial state
            PollActiveUser(null);

            // Start polling
            _pollTimer = new System.Threading.Timer(PollActiveUser, null, pollIntervalMs, pollIntervalMs);
            Logger.Info("✅ ActiveUserDetector: Monitoring started successfully");
        }

        public void StopMonitoring()
        {
            Logger.Info("🛑 ActiveUserDetector: Stopping monitoring");
            // Dispose() does not wait for a callback already running, so one poll in flight may
            // still raise events.
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        /// <summary>
        /// Handlers run inside the lock on a timer thread. A slow handler delays later polls, and
        /// an exception from one escapes the timer callback.
        /// </summary>
        private void PollActiveUser(object state)
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    Logger.Debug("ActiveUserDetector: PollActiveUser called but disposed, returning");
                    return;
                }

                // Use RobustUserDetector instead of simple WTS API check
                // This handles cases where WTS API fails but user is clearly active
                string currentUser = RobustUserDetector.GetActualConsoleUser();

                // Only a null from RobustUserDetector triggers the WTS fallback. Empty text from
                // it is used as returned.
                if (currentUser == null)
                {
                    Logger.Debug("⚠️ ActiveUserDetector: RobustUserDetector returned null, trying fallback");
                    // Fallback to the WTS API if robust detector fails
                    currentUser = GetActiveConsoleUsername();
                }

                Logger.Debug($"🔍 ActiveUserDetector: Poll result - Current user: '{currentUser}', Last user: '{_lastActiveUser}'");

                // Check for user state change
                if (currentUser != _lastActiveUser)
                {
                    // The comparison is ordinal and case-sensitive. The same account reported in
                    // different casing by the two sources counts as a switch.
                    Logger.Info($"👤 ActiveUserDetector: User change detected! Old: '{_lastActiveUser}' → New: '{currentUser}'");

                    if (currentUser != null && _lastActiveUser != null)
                    {
                        // User switch detected (both users exist)
                        Logger.Info($"🔄 ActiveUserDetector: Fast user switch - '{_lastActiveUser}' → '{currentUser}'");
                        // Logout is raised before login, so handlers see the old user leave first.
                        UserLoggedOut?.Invoke(_lastActiveUser);
                        UserLoggedIn?.Invoke(currentUser);
                    }
                    else if (currentUser != null && _lastActiveUser == null)
                    {
                        // User logged in (first login after boot or after all users logged out)
                        Logger.Info($"🔑 ActiveUserDetector: User login detected - '{currentUser}'");
                        UserLoggedIn?.Invoke(currentUser);
                    }
                    else if (currentUser == null && _lastActiveUser != null)
                    {
                        // User logged out
                        Logger.Info($"🚪 ActiveUserDetector: User logout detected - '{_lastActiveUser}'");
                        UserLoggedOut?.Invoke(_lastActiveUser);
                    }

                    // null here means no console user, so the next non-null poll counts as a
                    // login.
                    _lastActiveUser = currentUser;
                }
            }
        }

        /// <summary>
        /// Gets the username of the user currently active in the console session
        /// through the WTS API.
        /// </summary>
        /// <returns>Username of active console user, or null if no active session</returns>
        public static string GetActiveConsoleUsername()
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            Logger.Debug($"🔍 GetActiveConsoleUsername: Console session ID = {sessionId:X8}");

            if (sessionId == 0xFFFFFFFF)
            {
                Logger.Debug("❌ GetActiveConsoleUsername: No active console session (0xFFFFFFFF)");
                return null;
            }

            IntPtr buffer = IntPtr.Zero;
            string username = null;
            try
            {
                // The zero handle means the local server.
                bool success = WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, WTS_INFO_CLASS.WTSUserName, out buffer, out uint bytesReturned);
                Logger.Debug($"🔍 GetActiveConsoleUsername: WTSQuerySessionInformation success={success}, bytesReturned={bytesReturned}");

                // bytesReturned includes the terminating null, so 1 means an empty name.
                if (success && bytesReturned > 1)
                {
                    // The default DllImport CharSet is Ansi, so the call binds to the A variant
                    // and the buffer holds an ANSI string.
                    username = Marshal.PtrToStringAnsi(buffer);
                    if (string.IsNullOrWhiteSpace(username))
                    {
                        Logger.Debug("⚠️ GetActiveConsoleUsername: Username is empty or whitespace");
                        username = null;
                    }
                    else
                    {
                        Logger.Info($"✅ GetActiveConsoleUsername: Found active console user = '{username}'");
                    }
                }
                else
                {
                    Logger.Debug($"❌ GetActiveConsoleUsername: Failed to get username (success={success}, bytes={bytesReturned})");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ GetActiveConsoleUsername: Exception - {ex.Message}");
            }
            finally
            {
                // Freed whenever WTS set a buffer, even if the name was rejected.
                if (buffer != IntPtr.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }

            return username;
        }

        public void Dispose()
        {
            if (_isDisposed) return;

            // Set first, so polls that start afterward return early without raising events.
            _isDisposed = true;
            StopMonitoring();
            GC.SuppressFinalize(this);
        }
    }
}
