using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks; // For Task.Run
using Microsoft.Win32; // For SystemEvents
using System.Management; // For WMI queries
using System.Security.Principal; // For checking system accounts

namespace QuadeDor
{
    /// <summary>
    /// Tracks interactive users as a user-to-session map by combining SessionSwitch events, a
    /// debounce timer and a polling timer. Every read and write of the map happens under
    /// _lockObject.
    /// </summary>
    public class UserSessionMonitor : IDisposable
    {
        // Callbacks provide decoupling from NotificationService
        private readonly Action<string> _onNewUserLoggedIn;
        /// <summary>
        /// Required callback; the constructor throws when it is null.
        /// </summary>
        private readonly Action<string> _onUserLoggedOut;
        /// <summary>
        /// Optional; replaced by a no-op delegate so callers never need a null check.
        /// </summary>
        private readonly Action<string> _onUserLocked;
        private readonly Action<string> _onUserUnlocked;

        // Logger delegate
        private readonly Action<string, EventLogEntryType> _logger;

        /// <summary>
        /// One-shot timer; each session event pushes its due time back, so a burst of events leads
        /// to one WMI scan 2 s after the last one.
        /// </summary>
        private Timer _debounceTimer;
        /// <summary>
        /// Periodic scan every 10 s that catches logins and logouts even when SessionSwitch never
        /// fires for this process.
        /// </summary>
        private Timer _pollingTimer; // Fallback polling mechanism
        private const int DebounceMilliseconds = 2000;
        private const int PollingIntervalMilliseconds = 10000; // Poll every 10 seconds as backup
        // Store detected users with their Session IDs. Case-insensitive username keys.
        private readonly Dictionary<string, int> _currentlyLoggedInUsers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lockObject = new object(); // To protect access to _currentlyLoggedInUsers
        /// <summary>
        /// Volatile because timer and event threads read it without taking the lock.
        /// </summary>
        private volatile bool _isMonitoring = false;
        private bool _disposed = false;

        public UserSessionMonitor(
            Action<string> onNewUserLoggedIn,
            Action<string> onUserLoggedOut,
            Action<string> onUserLocked = null,
            Action<string> onUserUnlocked = null,
            Action<string, EventLogEntryType> logger = null)
        {
            _onNewUserLoggedIn = onNewUserLoggedIn ?? throw new ArgumentNullException(nameof(onNewUserLoggedIn));
            _onUserLoggedOut = onUserLoggedOut ?? throw new ArgumentNullException(nameof(onUserLoggedOut));
            _onUserLocked = onUserLocked ?? ((user) => { }); // Empty delegate if not provided
            _onUserUnlocked = onUserUnlocked ?? ((user) => { }); // Empty delegate if not provided
            _logger = logger ?? ((msg, type) => { }); // Empty delegate if not provided

            // Both timers are created stopped and armed only by StartMonitoring and the event
            // handler.
            _debounceTimer = new Timer(DebounceTimerCallback, null, Timeout.Infinite, Timeout.Infinite); // Initialize, don't start
            _pollingTimer = new Timer(PollingTimerCallback, null, Timeout.Infinite, Timeout.Infinite); // Initialize polling timer
        }

        public void StartMonitoring()
        {
            // Guards against subscribing the event handler twice.
            if (_isMonitoring)
            {
                Log("Monitoring is already active.", EventLogEntryType.Warning);
                return;
            }
            Log("Starting user session monitoring...", EventLogEntryType.Information);

            // --- Initial User Check ---
            // Capture users present at service start using WMI
            lock (_lockObject)
            {
                // Seeding the map before subscribing means users already present are not later
                // reported as new logins.
                _currentlyLoggedInUsers.Clear(); // Start fresh
                try
                {
                    var initialUsers = GetCurrentInteractiveUsersWmi();
                    foreach (var user in initialUsers)
                    {
                        // Seeded users get no login callback; only users appearing after start are
                        // reported.
                        _currentlyLoggedInUsers[user.Key] = user.Value; // Add/update session ID
                        Log($"Initial user detected: {user.Key} (Session: {user.Value})", EventLogEntryType.Information);
                    }
                }
                catch (Exception ex)
                {
                    Log($"Error during initial user check: {ex.Message}", EventLogEntryType.Error);
                    // Proceed even if initial check fails, monitoring events might still work
                }
            }
            // --- End Initial Check ---

            try
            {
                // Subscribe to the event only after initial check
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                // Set only after the subscription succeeds, so a failed start leaves every
                // callback path inert.
                _isMonitoring = true;
                Log("⚠️ WARNING: Subscribed to SessionSwitch events. Note: SystemEvents may not work from Windows Services!", EventLogEntryType.Warning);
                
                // Start fallback polling mechanism as backup
                Log("📊 SESSION MONITOR: Starting fallback polling mechanism as backup...", EventLogEntryType.Information);
                // Polling starts even when events do work, so both paths may call
                // CheckSessionChanges; its TryEnter keeps them from running at once.
                StartPollingBackup();
            }
            catch (Exception ex)
            {
                // Polling is never started on this path, so no monitoring runs at all.
                Log($"Failed to subscribe to SystemEvents: {ex.Message}. Monitoring cannot start.", EventLogEntryType.Error);
                _isMonitoring = false;
                // Clear the list as we aren't effectively monitoring.
                lock (_lockObject) { _currentlyLoggedInUsers.Clear(); }
            }
        }

        /// <summary>
        /// Clearing the map on stop means a later start re-seeds it and again reports no login for
        /// users already present.
        /// </summary>
        public void StopMonitoring()
        {
            if (!_isMonitoring)
            {
                Log("Monitoring is not active.", EventLogEntryType.Warning);
                return;
            }
            Log("Stopping user session monitoring...", EventLogEntryType.Information);

            // Cleared first, so callbacks already queued see the flag and return early.
            _isMonitoring = false; // Signal timer callback to stop processing new events

            try
            {
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                Log("Unsubscribed from SessionSwitch events.", EventLogEntryType.Information);
            }
            catch (Exception ex) // Catch potential exceptions if unsubscription fails
            {
                Log($"Error unsubscribing from SystemEvents: {ex.Message}", EventLogEntryType.Warning);
            }

            // Change stops the timer and allows the current callback to finish if running
            _debounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            // Change does not wait for a callback already running; such a callback exits on the
            // _isMonitoring check once it holds the lock.
            _pollingTimer?.Change(Timeout.Infinite, Timeout.Infinite); // Stop polling timer too

            lock (_lockObject)
            {
                _currentlyLoggedInUsers.Clear(); // Clear user list on stop
            }
            Log("Monitoring stopped and user list cleared.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Starts the fallback polling mechanism to periodically check for user session changes.
        /// This serves as a backup in case SystemEvents doesn't work from the service context.
        /// </summary>
        private void StartPollingBackup()
        {
            try
            {
                // The first tick comes one full interval after start, not at once.
                _pollingTimer?.Change(PollingIntervalMilliseconds, PollingIntervalMilliseconds);
                Log($"🔄 POLLING BACKUP: Started polling every {PollingIntervalMilliseconds / 1000} seconds", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Log($"❌ Failed to start polling backup: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Callback method for the polling timer. This runs every PollingIntervalMilliseconds
        /// to check for user session changes as a backup to SystemEvents.
        /// </summary>
        /// <param name="state">Timer state (unused).</param>
        private void PollingTimerCallback(object state)
        {
            // The WMI scan goes to the thread pool so this timer thread is not held up during slow
            // queries.
            if (!_isMonitoring)
                return;

            Log("🔍 POLLING CHECK: Checking for user session changes...", EventLogEntryType.Information);
            Task.Run(() => CheckSessionChanges());
        }

        /// <summary>
        /// Handles the SessionSwitch event from Microsoft.Win32.SystemEvents.
        /// This triggers the session change processing logic.
        /// NOTE: May not fire from Windows Services due to Session 0 isolation.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Session switch event arguments.</param>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // A handler can still fire after unsubscribing, so the flag is checked as well.
            if (!_isMonitoring) return; // Ignore events if monitoring stopped

            Log($"🎯 SYSTEMEVENT RECEIVED: SessionSwitch event - Reason={e.Reason} (This proves SystemEvents works from service!)", EventLogEntryType.Information);

            switch (e.Reason)
            {
                // Reasons that indicate a login/logout/switch/disconnect affecting user list
                case SessionSwitchReason.RemoteConnect:
                // These reasons can change the set of logged-in users, so they go through the
                // debounced scan and not straight to callbacks.
                case SessionSwitchReason.RemoteDisconnect:
                case SessionSwitchReason.SessionLogon:
                case SessionSwitchReason.SessionLogoff:
                    // Reset and start debounce timer to process after a short delay
                    _debounceTimer?.Change(DebounceMilliseconds, Timeout.Infinite);
                    break;

                // A lock or unlock notifies every tracked user, since the event does not say which
                // session was locked.
                case SessionSwitchReason.SessionLock:
                    // Directly handle lock to notify immediately without debounce
                    HandleSessionLock();
                    break;

                case SessionSwitchReason.SessionUnlock:
                    // Directly handle unlock to notify immediately without debounce
                    HandleSessionUnlock();
                    break;

                default:
                    // Ignore other events (potential noise)
                    Log($"Ignoring SessionSwitch event: Reason={e.Reason}", EventLogEntryType.Information);
                    break;
            }
        }

        /// <summary>
        /// Callback method for the debounce timer. This runs after the SessionSwitch events settle.
        /// </summary>
        /// <param name="state">Timer state (unused).</param>
        private void DebounceTimerCallback(object state)
        {
            // The debounce fires once per burst; a stop that arrived during the delay cancels the
            // scan.
            if (!_isMonitoring) return; // Don't run if stopped while waiting

            Log("Debounce timer elapsed. Checking session changes.", EventLogEntryType.Information);
            Task.Run(() => CheckSessionChanges());
        }

        /// <summary>
        /// Compares the users currently reported by WMI with the tracked users
        /// and notifies about new logins and logouts.
        /// </summary>
        private void CheckSessionChanges()
        {
            // Non-blocking: if a scan, a lock or unlock notification, or a stop holds the lock,
            // this scan is dropped, and the next poll or event retries.
            if (!Monitor.TryEnter(_lockObject))
            {
                Log("CheckSessionChanges already in progress, skipping.", EventLogEntryType.Information);
                return; // Avoid concurrent checks if another is already running
            }

            try // Use try-finally to ensure the lock is always released
            {
                try
                {
                    // Rechecked after taking the lock, since StopMonitoring may have cleared the
                    // map in between.
                    if (!_isMonitoring) // Check flag *after* acquiring lock
                    {
                        return;
                    }

                    Log("Querying WMI for current interactive users...", EventLogEntryType.Information);
                    Dictionary<string, int> currentSystemUsers;
                    try
                    {
                        currentSystemUsers = GetCurrentInteractiveUsersWmi();
                    }
                    catch (Exception ex) // Catch WMI failure
                    {
                        Log($"Error querying WMI for users: {ex.Message}", EventLogEntryType.Error);
                        // On WMI failure the map stays unchanged, so no false logouts are
                        // reported.
                        return; // Skip processing if WMI fails
                    }

                    // --- Step 1: Identify Changes ---
                    List<string> newLogins = new List<string>();
                    List<string> newLogouts = new List<string>();

                    // Update existing and find new logins
                    foreach (var systemUser in currentSystemUsers)
                    {
                        // Matching is case-insensitive in both dictionaries, so "HOST\Bob" and
                        // "host\bob" count as one user.
                        if (!_currentlyLoggedInUsers.ContainsKey(systemUser.Key))
                        {
                            newLogins.Add(systemUser.Key);
                        }
                        // Update or add user state
                        _currentlyLoggedInUsers[systemUser.Key] = systemUser.Value;
                    }

                    // Find logouts
                    List<string> logoutsDetectedInThisPass = new List<string>();
                    foreach (var trackedUser in _currentlyLoggedInUsers)
                    {
                        if (!currentSystemUsers.ContainsKey(trackedUser.Key))
                        {
                            newLogouts.Add(trackedUser.Key);
                            // Cannot modify _currentlyLoggedInUsers directly while iterating over it.
                            logoutsDetectedInThisPass.Add(trackedUser.Key);
                        }
                    }

                    // Remove logged-out users in a separate step
                    foreach (string loggedInKey in logoutsDetectedInThisPass)
                    {
                        // Removal is done after the scan because a Dictionary cannot change while
                        // it is being enumerated.
                        _currentlyLoggedInUsers.Remove(loggedInKey);
                    }
                    // --- End Step 1 ---

                    // --- Step 2: Notify ---
                    // Process Login Notifications
                    foreach (string loginUser in newLogins)
                    {
                        // Callbacks run while the lock is held, so a slow callback makes other
                        // scans skip; each callback has its own try so one failure does not stop
                        // the rest.
                        Log($"Detected Login: {loginUser}", EventLogEntryType.Information);
                        try
                        {
                            _onNewUserLoggedIn?.Invoke(loginUser);
                        }
                        catch (Exception ex)
                        {
                            Log($"Error invoking onNewUserLoggedIn callback for {loginUser}: {ex.Message}", EventLogEntryType.Error);
                        }
                    }
                    // Process Logout Notifications
                    foreach (string logoutUser in newLogouts)
                    {
                        Log($"Detected Logout: {logoutUser}", EventLogEntryType.Information);
                        try
                        {
                            _onUserLoggedOut?.Invoke(logoutUser);
                        }
                        catch (Exception ex)
                        {
                            Log($"Error invoking onUserLoggedOut callback for {logoutUser}: {ex.Message}", EventLogEntryType.Error);
                        }
                    }
                    // --- End Step 2 ---
                }
                catch (Exception ex) // Catch unexpected exceptions during check logic
                {
                    Log($"Unexpected error during CheckSessionChanges: {ex.Message}", EventLogEntryType.Error);
                }
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// Gets the list of currently logged-in, non-system users using WMI.
        /// This runs synchronously, avoid in async contexts if possible or wrap in Task.Run.
        /// </summary>
        /// <returns>A dictionary of currently logged-in users mapped to their SessionId.</returns>
        private Dictionary<string, int> GetCurrentInteractiveUsersWmi()
        {
            // One WMI call plus one GetOwner query per process in every session above 0, so the
            // cost grows with the process count.
            var connectedUsers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Query for all processes and select necessary properties
            string queryString = "SELECT ProcessId, SessionId FROM Win32_Process";

            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection processes = null;
            try
            {
                searcher = new ManagementObjectSearcher(queryString);
                processes = searcher.Get();

                foreach (ManagementObject mo in processes)
                {
                    using (mo) // Ensure each ManagementObject is disposed
                    {
                        // SessionId 0 holds services; keeping only sessions above 0 limits the
                        // result to interactive sessions.
                        int sessionId = Convert.ToInt32(mo["SessionId"]);
                        // Skip Session 0 (Services, System processes)
                        if (sessionId <= 0) continue;

                        int processId = Convert.ToInt32(mo["ProcessId"]);
                        string username = GetProcessOwner(processId); // Gets DOMAIN\User or HOST\User

                        // Processes whose owner cannot be read, and service accounts running in
                        // user sessions, are skipped.
                        if (!string.IsNullOrEmpty(username) && !IsSystemAccount(username))
                        {
                            // We store the *first* valid session ID found for this user.
                            if (!connectedUsers.ContainsKey(username))
                            {
                                // The first session seen wins; a user in several sessions maps to
                                // the one whose process WMI listed first.
                                connectedUsers.Add(username, sessionId);
                                Log($"GetCurrentInteractiveUsersWmi: Found user '{username}' in session {sessionId} (Process {processId})", EventLogEntryType.Information);
                            }
                            // Subsequent session IDs for the same user are only logged.
                            else if (connectedUsers[username] != sessionId)
                            {
                                Log($"GetCurrentInteractiveUsersWmi: User '{username}' already tracked in session {connectedUsers[username]}, also found in {sessionId}", EventLogEntryType.Information);
                            }
                        }
                    }
                }
            }
            catch (Exception wmiEx)
            {
                Log($"WMI Error in GetCurrentInteractiveUsersWmi: {wmiEx.Message}", EventLogEntryType.Error);
                // Rethrown so callers keep their previous map rather than treat a failure as "no
                // users".
                throw; // Rethrow to be caught by the caller
            }
            finally
            {
                processes?.Dispose();
                searcher?.Dispose();
            }
            return connectedUsers;
        }

        /// <summary>
        /// Gets the owner of a process using WMI.
        /// </summary>
        /// <param name="processId">The ID of the process.</param>
        /// <returns>The username (Domain\User or Host\User) or null if owner cannot be determined.</returns>
        private string GetProcessOwner(int processId)
        {
            // Querying a single process is efficient
            string query = $"Select * From Win32_Process Where ProcessID = {processId}";
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection processList = null;

            try
            {
                searcher = new ManagementObjectSearcher(query);
                processList = searcher.Get();
                foreach (ManagementObject mo in processList)
                {
                    using (mo) // Ensure ManagementObject is disposed
                    {
                        String[] argList = new String[] { string.Empty, string.Empty }; // Initialize strings
                        // GetOwner fills the out array as [user, domain]; the array must have two
                        // slots for the out parameters.
                        var returnValue = mo.InvokeMethod("GetOwner", argList); // Invoke the method

                        // GetOwner returns 0 on success
                        if (Convert.ToInt32(returnValue) == 0)
                        {
                            string domain = argList[1];
                            string user = argList[0];
                            // Return in DOMAIN\User format, fallback to MACHINE\User if domain is empty
                            return string.IsNullOrEmpty(domain) ? $"{Environment.MachineName}\\{user}" : $"{domain}\\{user}";
                        }
                    }
                }
            }
            catch (ManagementException) // Likely access denied (process ended, privilege issue)
            {
                // Ignore quietly, common for system processes or processes ending
            }
            catch (Exception ex) // Catch other potential exceptions
            {
                Log($"General error getting owner for PID {processId}: {ex.Message}", EventLogEntryType.Warning);
            }
            finally
            {
                processList?.Dispose();
                searcher?.Dispose();
            }
            return null; // Owner not found or access denied
        }


        /// <summary>
        /// Checks if a username corresponds to a well-known system account SID.
        /// Handles both "DOMAIN\User" and "MACHINE\User" formats.
        /// </summary>
        private bool IsSystemAccount(string username)
        {
            // Null or empty is treated as a system account so the caller skips it.
            if (string.IsNullOrEmpty(username)) return true; // Treat null/empty as system/indeterminate

            try
            {
                
                var ntAccount = new NTAccount(username); // Handles DOMAIN\User and MACHINE\User
                // Translate may need a domain lookup and can fail; an unmappable name counts as a
                // real user so that it is still tracked.
                var sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));

                // Direct check for common system accounts is most reliable
                return sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
                       sid.IsWellKnown(WellKnownSidType.NetworkServiceSid) ||
                       sid.IsWellKnown(WellKnownSidType.LocalServiceSid);
            }
            catch (IdentityNotMappedException)
            {
                Log($"Could not map identity for '{username}' in IsSystemAccount.", EventLogEntryType.Warning);
                return false; // Treat unmappable as non-system
            }
            catch (Exception ex)
            {
                Log($"Error checking system account for '{username}': {ex.Message}", EventLogEntryType.Warning);
                return false; // Error, assume not system
            }
        }

        /// <summary>
        /// Handles session lock event.
        /// </summary>
        private void HandleSessionLock()
        {
            try
            {
                Log("Session lock detected", EventLogEntryType.Information);
                // Notify about locking for all logged in users
                lock (_lockObject)
                {
                    foreach (var user in _currentlyLoggedInUsers)
                    {
                        Log($"Notifying lock for user: {user.Key}", EventLogEntryType.Information);
                        try
                        {
                            _onUserLocked?.Invoke(user.Key);
                        }
                        catch (Exception ex)
                        {
                            Log($"Error invoking onUserLocked callback for {user.Key}: {ex.Message}", EventLogEntryType.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Error handling session lock: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Handles session unlock event.
        /// </summary>
        private void HandleSessionUnlock()
        {
            try
            {
                Log("Session unlock detected", EventLogEntryType.Information);
                // Notify about unlocking for all logged in users
                lock (_lockObject)
                {
                    foreach (var user in _currentlyLoggedInUsers)
                    {
                        Log($"Notifying unlock for user: {user.Key}", EventLogEntryType.Information);
                        try
                        {
                            _onUserUnlocked?.Invoke(user.Key);
                        }
                        catch (Exception ex)
                        {
                            Log($"Error invoking onUserUnlocked callback for {user.Key}: {ex.Message}", EventLogEntryType.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Error handling session unlock: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Delegates logging to the provided logger instance.
        /// </summary>
        private void Log(string message, EventLogEntryType type)
        {
            // Add timestamp to log messages for better diagnostics
            try
            {
                // Logging errors are swallowed so a faulty logger never breaks monitoring or timer
                // threads.
                _logger?.Invoke($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}", type);
            }
            catch { /* Ignore logger errors silently */ }
        }


        // --- IDisposable Implementation ---
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls a no-op.
            if (_disposed) return;

            if (disposing)
            {
                // dispose managed state (managed objects).
                StopMonitoring(); // Ensure unsubscription and stop timers

                // Timers are disposed only after StopMonitoring so no callback is re-armed on a
                // disposed timer.
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                _pollingTimer?.Dispose();
                _pollingTimer = null;
            }

            _disposed = true;
            Log("UserSessionMonitor disposed.", EventLogEntryType.Information);
        }

        ~UserSessionMonitor()
        {
            // The finalizer skips the managed cleanup, so without Dispose the static SessionSwitch
            // subscription keeps this object alive and the finalizer does not run while
            // subscribed.
            Dispose(false);
        }
    }
}
