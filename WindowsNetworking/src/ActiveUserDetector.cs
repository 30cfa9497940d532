/*
 * Watches who is signed in at the physical console by polling on a timer and turns each change
 * into login and logout events. Each poll asks RobustUserDetector.GetActualConsoleUser first. If
 * that returns null, it falls back to a Terminal Services query of the console session's user
 * name. The poll compares the result with the last user it recorded, raises the matching events
 * and stores the new value, all under one lock. StartMonitoring runs one poll at once and then
 * arms the timer. Dispose stops the timer and makes any later polls return without doing anything.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;

namespace WindowsNetworking
{

    /// <summary>
    /// Helper: Uses Windows Terminal Services API to get the active console user
    /// </summary>
    public class ActiveUserDetector : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A non-null timer means monitoring is active, and StartMonitoring uses this to refuse a
        /// second start. StopMonitoring sets it back to null, so monitoring can be restarted unless
        /// the object has been disposed.
        /// </summary>
        private Timer _pollTimer;
        /// <summary>
        /// Null means no user has been seen yet. So the first poll that finds someone raises
        /// UserLoggedIn only, with no matching UserLoggedOut.
        /// </summary>
        private string _lastActiveUser;
        /// <summary>
        /// Serializes polls, because timer callbacks can overlap when one poll runs longer than the
        /// interval. It also keeps _lastActiveUser and the events consistent.
        /// </summary>
        private readonly object _lock = new object();
        private bool _isDisposed = false;
        /// <summary>
        /// The value WTSGetActiveConsoleSessionId returns when no session is attached to the
        /// console.
        /// </summary>
        private const uint INVALID_SESSION = 0xFFFFFFFF;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            uint sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// A zero handle tells the WTS functions to query the local machine.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5
        }

        /// <summary>
        /// Both events are raised while _lock is held, on the thread-pool thread of the timer or on
        /// the caller of StartMonitoring for the first poll.
        /// </summary>
        public event Action<string> UserLoggedIn;
        public event Action<string> UserLoggedOut;

        public void StartMonitoring(int pollIntervalMs = 2000)
        {
            if (_isDisposed || _pollTimer != null)
            {
                Logger.Warn("ActiveUserDetector: StartMonitoring called but already monitoring or disposed");
                return;
            }

            Logger.Info($"🚀 ActiveUserDetector: Starting user monitoring with {pollIntervalMs}ms interval");
            // This poll runs synchronously, so events for a user who is already signed in fire
            // before StartMonitoring returns. The timer's first tick comes only after one full
            // interval.
            PollActiveUser(null); // Initial poll
            _pollTimer = new Timer(PollActiveUser, null, pollIntervalMs, pollIntervalMs);
            Logger.Info("✅ ActiveUserDetector: Monitoring started successfully");
        }

        public void StopMonitoring()
        {
            Logger.Info("🛑 ActiveUserDetector: Stopping monitoring");
            // Disposing the timer without a wait handle does not wait for a callback that is
            // already running, so one poll may still finish after this.
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        private void PollActiveUser(object state)
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    Logger.Debug("ActiveUserDetector: PollActiveUser called but disposed, returning");
                    return;
                }

                // Use RobustUserDetector as the primary method
                string currentUser = RobustUserDetector.GetActualConsoleUser();

                // Fallback to WTS API if RobustUserDetector fails
                if (currentUser == null)
                {
                    Logger.Debug("⚠️ ActiveUserDetector: RobustUserDetector returned null, trying fallback");
                    currentUser = GetActiveConsoleUsername();
                }

                Logger.Debug($"🔍 ActiveUserDetector: Poll result - Current user: '{currentUser}', Last user: '{_lastActiveUser}'");

                // Ordinal string comparison, so a change only in letter case counts as a new user.
                // For example, "alice" to "bob" raises both events, null to "alice" raises a
                // login, and "alice" to null raises a logout.
                if (currentUser != _lastActiveUser)
                {
                    Logger.Info($"👤 ActiveUserDetector: User change detected! Old: '{_lastActiveUser}' → New: '{currentUser}'");

                    if (currentUser != null && _lastActiveUser != null)
                    {
                        Logger.Info($"🔄 ActiveUserDetector: Fast user switch - '{_lastActiveUser}' → '{currentUser}'");
                        // On a switch the old user's logout is raised before the new user's login.
                        UserLoggedOut?.Invoke(_lastActiveUser);
                        UserLoggedIn?.Invoke(currentUser);
                    }
                    else if (currentUser != null)
                    {
                        Logger.Info($"🔑 ActiveUserDetector: User login detected - '{currentUser}'");
                        UserLoggedIn?.Invoke(currentUser);
                    }
                    else
                    {
                        Logger.Info($"🚪 ActiveUserDetector: User logout detected - '{_lastActiveUser}'");
                        UserLoggedOut?.Invoke(_lastActiveUser);
                    }

                    _lastActiveUser = currentUser;
                }
            }
        }

        /// <summary>
        /// Returns null when no session is attached to the console, when the query fails or throws,
        /// or when the name is blank.
        /// </summary>
        public static string GetActiveConsoleUsername()
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            Logger.Debug($"🔍 GetActiveConsoleUsername: Console session ID = {sessionId:X8}");

            if (sessionId == INVALID_SESSION)
            {
                Logger.Debug("❌ GetActiveConsoleUsername: No active console session (0xFFFFFFFF)");
                return null;
            }

            IntPtr buffer = IntPtr.Zero;
            string username = null;

            try
            {
                uint bytesReturned;
                bool success = WTSQuerySessionInformation(
                    WTS_CURRENT_SERVER_HANDLE,
                    sessionId,
                    WTS_INFO_CLASS.WTSUserName,
                    out buffer,
                    out bytesReturned);

                Logger.Debug($"🔍 GetActiveConsoleUsername: WTSQuerySessionInformation success={success}, bytesReturned={bytesReturned}");

                // The DllImport defaults to the ANSI entry point, so the buffer holds a
                // null-terminated ANSI string. A size of 1 byte would be the terminator alone,
                // meaning an empty name.
                if (success && bytesReturned > 1)
                {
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
                // The buffer is allocated by WTS and must be released with WTSFreeMemory. Doing
                // this in finally releases it on every path.
                if (buffer != IntPtr.Zero) WTSFreeMemory(buffer);
            }

            return username;
        }

        public void Dispose()
        {
            if (_isDisposed) return;

            // The flag is set before the timer stops, so any poll that is still queued or that
            // gets the lock afterwards returns at once.
            _isDisposed = true;
            StopMonitoring();
            GC.SuppressFinalize(this);
        }
    }
}
