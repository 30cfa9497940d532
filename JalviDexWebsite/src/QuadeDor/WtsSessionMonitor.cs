using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;

namespace QuadeDor
{
    /// <summary>
    /// ====================================================================================================================================
    /// WTS SESSION MONITOR - Windows Session Management
    /// ====================================================================================================================================
    /// 
    /// Polling-based monitor that checks WTS (Windows Terminal Services) session information to track user 
    /// login and logout events.
    /// 
    /// Features:
    /// - Uses WTS (Windows Terminal Services) API to enumerate sessions
    /// - 5-second polling interval for session change detection
    /// - Reports login, logout, lock and unlock events per user through callbacks
    /// 
    /// ====================================================================================================================================
    /// </summary>
    public class WtsSessionMonitor : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region WTS API Definitions

        /// <summary>
        /// IntPtr.Zero stands for WTS_CURRENT_SERVER_HANDLE, so every query targets the local
        /// machine.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// With no CharSet set, the default is Ansi, so these imports bind to the ANSI entry
        /// points. That is why strings are marshalled as LPStr and read back with PtrToStringAnsi.
        /// </summary>
        [DllImport("wtsapi32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            int Reserved,
            int Version,
            ref IntPtr ppSessionInfo,
            ref int pCount);

        [DllImport("wtsapi32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            int sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out int pBytesReturned);

        [DllImport("wtsapi32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Members have no explicit values, so their order must match the native WTS_INFO_CLASS.
        /// For example, WTSUserName must stay at ordinal 5, because the ordinal is what reaches the
        /// API.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }

        /// <summary>
        /// The field order and types must mirror the native WTS_SESSION_INFO. GetCurrentWtsSessions
        /// steps through the returned array by the marshalled size of this struct.
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WtsConnectState State;
        }

        /// <summary>
        /// The ordinals must match the native connect-state values, because State is read straight
        /// from native memory.
        /// </summary>
        private enum WtsConnectState
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        private const int NOTIFY_FOR_ALL_SESSIONS = 1;
        private const int WM_WTSSESSION_CHANGE = 0x02B1;
        private const int WTS_CONSOLE_CONNECT = 0x1;
        private const int WTS_CONSOLE_DISCONNECT = 0x2;
        private const int WTS_REMOTE_CONNECT = 0x3;
        private const int WTS_REMOTE_DISCONNECT = 0x4;
        private const int WTS_SESSION_LOGON = 0x5;
        private const int WTS_SESSION_LOGOFF = 0x6;
        private const int WTS_SESSION_LOCK = 0x7;
        private const int WTS_SESSION_UNLOCK = 0x8;

        private delegate bool WtsRegisterSessionNotificationDelegate(IntPtr hWnd, int dwFlags);
        private delegate bool WtsUnRegisterSessionNotificationDelegate(IntPtr hWnd);

        #endregion

        #region Nested Types

        /// <summary>
        /// Cached information about a single WTS session
        /// </summary>
        private class UserSessionInfo
        {
            public int SessionId { get; set; }
            public string Username { get; set; }
            public WtsConnectState State { get; set; }
        }

        #endregion

        #region Private Fields

        private readonly Action<string> _onUserLoggedIn;
        private readonly Action<string> _onUserLoggedOut;
        private readonly Action<string> _onUserLocked;
        private readonly Action<string> _onUserUnlocked;

        private Timer _pollTimer;
        private IntPtr _notificationHandle = IntPtr.Zero;
        /// <summary>
        /// Maps session id to the last seen snapshot. It is guarded by _lockObject, since it is
        /// touched both by the timer thread and by Start/StopMonitoring.
        /// </summary>
        private readonly Dictionary<int, UserSessionInfo> _activeSessions = new Dictionary<int, UserSessionInfo>();
        private readonly object _lockObject = new object();
        /// <summary>
        /// Volatile because the timer callback reads it without taking the lock.
        /// </summary>
        private volatile bool _isMonitoring = false;
        private bool _disposed = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the WtsSessionMonitor for session monitoring
        /// </summary>
        /// <param name="onUserLoggedIn">Callback invoked when a user logs in (username provided)</param>
        /// <param name="onUserLoggedOut">Callback invoked when a user logs out (username provided)</param>
        /// <param name="onUserLocked">Callback invoked when a user session is locked (username provided)</param>
        /// <param name="onUserUnlocked">Callback invoked when a user session is unlocked (username provided)</param>
        public WtsSessionMonitor(Action<string> onUserLoggedIn, Action<string> onUserLoggedOut, 
            Action<string> onUserLocked = null, Action<string> onUserUnlocked = null)
        {
            // Login and logout handlers are required. Lock and unlock fall back to no-ops, so
            // those events can always be invoked.
            _onUserLoggedIn = onUserLoggedIn ?? throw new ArgumentNullException(nameof(onUserLoggedIn));
            _onUserLoggedOut = onUserLoggedOut ?? throw new ArgumentNullException(nameof(onUserLoggedOut));
            _onUserLocked = onUserLocked ?? (user => { }); // No-op if not provided
            _onUserUnlocked = onUserUnlocked ?? (user => { }); // No-op if not provided
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts monitoring WTS session events using polling approach
        /// </summary>
        public void StartMonitoring()
        {
            // This check is made outside the lock, so two concurrent Start calls are not
            // serialized by it.
            if (_isMonitoring)
            {
                Logger.Warn("WTS Session monitoring is already active.");
                return;
            }

            Logger.Info("🚀 WTS SESSION MONITOR: Starting Windows Terminal Services session monitoring...");

            lock (_lockObject)
            {
                _activeSessions.Clear();
                // The baseline is taken before the timer exists. The first poll therefore reports
                // only changes since this snapshot. Users who are already signed in get their
                // login callback here, on the caller's thread and while the lock is held.
                RefreshSessionList();

                // Start polling timer (5 seconds interval)
                _pollTimer = new Timer(PollSessionChanges, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
                _isMonitoring = true;

                Logger.Info("✅ WTS SESSION MONITOR: Monitoring started with 5-second polling");
            }
        }

        /// <summary>
        /// Stops monitoring WTS session events
        /// </summary>
        public void StopMonitoring()
        {
            if (!_isMonitoring)
            {
                Logger.Warn("WTS Session monitoring is not active.");
                return;
            }

            Logger.Info("🛑 WTS SESSION MONITOR: Stopping session monitoring...");

            // Cleared before the timer is disposed, so any tick that starts after this point
            // returns at once.
            _isMonitoring = false;
            
            // Dispose of polling timer immediately
            _pollTimer?.Dispose();
            _pollTimer = null;

            lock (_lockObject)
            {
                // Emptying the cache raises no logout callbacks. A later Start reports signed-in
                // users as logins again.
                _activeSessions.Clear();
            }

            Logger.Info("✅ WTS SESSION MONITOR: Monitoring stopped");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Polls for session changes by comparing current sessions with cached sessions
        /// </summary>
        private void PollSessionChanges(object state)
        {
            // Ticks arriving after StopMonitoring exit here without touching the cache.
            if (!_isMonitoring) return;
            
            try
            {
                // Enumeration runs outside the lock, so slow WTS calls do not block Start or Stop.
                // A failed enumeration yields null and the tick is skipped, so no cached session
                // is taken as logged out.
                var currentSessions = GetCurrentWtsSessions();
                if (currentSessions == null) return;

                lock (_lockObject)
                {
                    // StopMonitoring may have cleared the cache while this tick enumerated.
                    if (!_isMonitoring) return;
                    // Check for new sessions (logins) and session state changes
                    foreach (var kvp in currentSessions)
                    {
                        var sessionId = kvp.Key;
                        var sessionInfo = kvp.Value;

                        if (!_activeSessions.TryGetValue(sessionId, out var cached) ||
                            (string.IsNullOrEmpty(cached.Username) && !string.IsNullOrEmpty(sessionInfo.Username)))
                        {
                            // A new session is cached even without a username. One cached without
                            // a username counts as new again once a user signs in on it.
                            _activeSessions[sessionId] = sessionInfo;

                            // New session detected - check if it's a valid user session
                            if ((sessionInfo.State == WtsConnectState.WTSActive ||
                                 sessionInfo.State == WtsConnectState.WTSConnected ||
                                 sessionInfo.State == WtsConnectState.WTSDisconnected) &&
                                !string.IsNullOrEmpty(sessionInfo.Username))
                            {
                                Logger.Info($"🔑 WTS USER LOGIN: {sessionInfo.Username} logged in (Session {sessionId}, State: {sessionInfo.State})");
                                try
                                {
                                    _onUserLoggedIn?.Invoke(sessionInfo.Username);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"❌ Error in login callback for {sessionInfo.Username}: {ex.Message}");
                                }
                            }
                        }
                        else
                        {
                            // Check for state changes
                            var oldSession = _activeSessions[sessionId];
                            if (oldSession.State != sessionInfo.State)
                            {
                                // Only three transitions raise callbacks: Active to Disconnected
                                // (lock), Disconnected to Active (unlock), and Connected to Active
                                // (the unlock callback again). Any other change only updates the
                                // cache.
                                Logger.Debug($"📊 WTS STATE CHANGE: Session {sessionId} ({sessionInfo.Username}) changed from {oldSession.State} to {sessionInfo.State}");

                                // Check for lock/unlock events
                                if (oldSession.State == WtsConnectState.WTSActive &&
                                    sessionInfo.State == WtsConnectState.WTSDisconnected)
                                {
                                    // Session became disconnected (likely locked)
                                    if (!string.IsNullOrEmpty(sessionInfo.Username))
                                    {
                                        Logger.Info($"🔒 WTS USER LOCK: {sessionInfo.Username} session locked/disconnected (Session {sessionId})");
                                        try
                                        {
                                            _onUserLocked?.Invoke(sessionInfo.Username);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error($"❌ Error in lock callback for {sessionInfo.Username}: {ex.Message}");
                                        }
                                    }
                                }
                                else if (oldSession.State == WtsConnectState.WTSDisconnected &&
                                        sessionInfo.State == WtsConnectState.WTSActive)
                                {
                                    // Session reconnected (desktop loaded and unlocked)
                                    if (!string.IsNullOrEmpty(sessionInfo.Username))
                                    {
                                        Logger.Info($"🔓 WTS USER UNLOCK: {sessionInfo.Username} session unlocked/reconnected (Session {sessionId})");
                                        try
                                        {
                                            _onUserUnlocked?.Invoke(sessionInfo.Username);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error($"❌ Error in unlock callback for {sessionInfo.Username}: {ex.Message}");
                                        }
                                    }
                                }
                                else if (oldSession.State == WtsConnectState.WTSConnected &&
                                        sessionInfo.State == WtsConnectState.WTSActive)
                                {
                                    // Session went from Connected to Active - this indicates full desktop session loaded
                                    if (!string.IsNullOrEmpty(sessionInfo.Username))
                                    {
                                        Logger.Info($"🖥️ WTS SESSION READY: {sessionInfo.Username} session became fully active (Session {sessionId}) - desktop loaded");
                                        try
                                        {
                                            _onUserUnlocked?.Invoke(sessionInfo.Username); // Reuse unlock callback for session ready
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error($"❌ Error in session ready callback for {sessionInfo.Username}: {ex.Message}");
                                        }
                                    }
                                }

                                // The cache is replaced only when State differs, so the stored
                                // username stays the one from the last state change.
                                _activeSessions[sessionId] = sessionInfo;
                            }
                        }
                    }

                    // Check for removed sessions (logouts)
                    var removedSessions = new List<int>();
                    // Ids are collected first and removed afterwards, because removing entries
                    // while enumerating the dictionary throws InvalidOperationException.
                    foreach (var oldSession in _activeSessions)
                    {
                        var sessionId = oldSession.Key;
                        var oldSessionInfo = oldSession.Value;
                        // Logout uses the cached username, since the session no longer exists to
                        // be queried.
                        if (!currentSessions.ContainsKey(sessionId))
                        {
                            // Session removed - user logged out
                            if (!string.IsNullOrEmpty(oldSessionInfo.Username))
                            {
                                Logger.Info($"🚪 WTS USER LOGOUT: {oldSessionInfo.Username} logged out (Session {sessionId})");
                                try
                                {
                                    _onUserLoggedOut?.Invoke(oldSessionInfo.Username);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"❌ Error in logout callback for {oldSessionInfo.Username}: {ex.Message}");
                                }
                            }
                            // Sessions without a username are dropped silently, with no callback.
                            removedSessions.Add(sessionId);
                        }
                    }

                    // Clean up removed sessions
                    foreach (var sessionId in removedSessions)
                    {
                        _activeSessions.Remove(sessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The timer keeps firing, so the next tick retries
                // with the cache as it was left.
                Logger.Error($"❌ WTS POLL ERROR: {ex.Message}");
            }
        }

        /// <summary>
        /// Refreshes the current session list during initialization
        /// </summary>
        private void RefreshSessionList()
        {
            // The caller must hold _lockObject, because this writes _activeSessions directly.
            var currentSessions = GetCurrentWtsSessions() ?? new Dictionary<int, UserSessionInfo>();
            foreach (var session in currentSessions)
            {
                _activeSessions[session.Key] = session.Value;
                var info = session.Value;
                // "SYSTEM" is only a label for the log. The stored Username stays null.
                Logger.Info($"📊 WTS INITIAL SESSION: {info.Username ?? "SYSTEM"} (Session {session.Key}, State: {info.State})");

                // If this is an existing user session that's already logged in, trigger the login handler
                if ((info.State == WtsConnectState.WTSActive ||
                     info.State == WtsConnectState.WTSConnected ||
                     info.State == WtsConnectState.WTSDisconnected) &&
                    !string.IsNullOrEmpty(info.Username))
                {
                    Logger.Info($"🔑 EXISTING USER LOGIN: {info.Username} already logged in (State: {info.State}) - triggering login handler");
                    try
                    {
                        _onUserLoggedIn?.Invoke(info.Username);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"❌ Error in existing login callback for {info.Username}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Gets current WTS sessions using the proper WTS API
        /// </summary>
        private Dictionary<int, UserSessionInfo> GetCurrentWtsSessions()
        {
            // Returns null when enumeration fails or throws.
            var sessions = new Dictionary<int, UserSessionInfo>();
            IntPtr hServer = WTS_CURRENT_SERVER_HANDLE;
            IntPtr ppSessionInfo = IntPtr.Zero;
            int sessionCount = 0;

            try
            {
                // Reserved must be 0 and Version must be 1 for this API.
                if (WTSEnumerateSessions(hServer, 0, 1, ref ppSessionInfo, ref sessionCount))
                {
                    IntPtr pSessionInfo = ppSessionInfo;
                    int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                    for (int i = 0; i < sessionCount; i++)
                    {
                        // The struct copy takes the station name into a managed string, so the
                        // native array can be freed after the loop.
                        WTS_SESSION_INFO sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(pSessionInfo, typeof(WTS_SESSION_INFO));

                        string username = GetSessionUsername(hServer, sessionInfo.SessionID);

                        sessions[sessionInfo.SessionID] = new UserSessionInfo
                        {
                            SessionId = sessionInfo.SessionID,
                            Username = username,
                            State = sessionInfo.State
                        };

                        // Advances by the marshalled struct size. For example, record i starts at
                        // base + i * dataSize.
                        pSessionInfo = IntPtr.Add(pSessionInfo, dataSize);
                    }
                }
                else
                {
                    Logger.Error("❌ WTSEnumerateSessions failed");
                    sessions = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ Error getting WTS sessions: {ex.Message}");
                sessions = null;
            }
            finally
            {
                // The whole array returned by enumeration is freed once here, whether or not the
                // loop finished.
                if (ppSessionInfo != IntPtr.Zero)
                {
                    WTSFreeMemory(ppSessionInfo);
                }
            }

            return sessions;
        }

        /// <summary>
        /// Gets the username for a specific session
        /// </summary>
        private string GetSessionUsername(IntPtr serverHandle, int sessionId)
        {
            IntPtr buffer = IntPtr.Zero;
            int bytesReturned = 0;

            try
            {
                // Returns null when the query fails. Callers treat null and empty alike through
                // IsNullOrEmpty.
                if (WTSQuerySessionInformation(serverHandle, sessionId, WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned))
                {
                    // The string is copied out before the finally block frees the native buffer.
                    return Marshal.PtrToStringAnsi(buffer);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Error getting username for session {sessionId}: {ex.Message}");
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }

            return null;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposes of the WtsSessionMonitor and stops monitoring
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of resources, stopping monitoring and the polling timer
        /// </summary>
        /// <param name="disposing">True if disposing managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls are ignored.
            if (_disposed)
                return;

            if (disposing)
            {
                // If monitoring is not active, this only logs a warning.
                StopMonitoring();
                _pollTimer?.Dispose();
            }

            _disposed = true;
        }

        #endregion

        #region Finalizer

        /// <summary>
        /// Finalizer - ensures cleanup in case Dispose() wasn't called
        /// </summary>
        ~WtsSessionMonitor()
        {
            // With disposing false, nothing managed is touched. The instance is only marked
            // disposed.
            Dispose(false);
        }

        #endregion
    }
}
