using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace ChatApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        // Named global mutex guarding a single instance. "Global\" spans
        // terminal sessions, so the per-user instance name is suffixed with
        // the user's SID, keeping different Windows users apart.
        private System.Threading.Mutex _instanceMutex;
        private static readonly string MutexName = BuildMutexName();

        private static string BuildMutexName()
        {
            string sid;
            // On failure every user shares the "nosid" suffix, so separate users would then block
            // each other.
            try { sid = WindowsIdentity.GetCurrent().User?.Value ?? "nosid"; }
            catch { sid = "nosid"; }
            return @"Global\dalvoMex_SingleInstance_" + sid;
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Capture unhandled exceptions to a log so a silent close can still
            // be diagnosed. Dispatcher exceptions are marked handled so a stray
            // exception can't tear the UI down.
            this.DispatcherUnhandledException += (s, args) => { LogCrash(args.Exception); args.Handled = true; };
            // ExceptionObject may not be an Exception, giving null, which LogCrash ignores.
            System.AppDomain.CurrentDomain.UnhandledException += (s, args) => LogCrash(args.ExceptionObject as Exception);

            // Single-instance: if this user's app is already running, exit
            // instead of launching a duplicate. Must happen BEFORE any window
            // is created here.
            if (AnotherInstanceOfSameUserAlreadyRunning())
            {
                // Written to the crash log on purpose so a launch that exits at once leaves a
                // trace.
                LogCrash(new System.InvalidOperationException("dalvoMex already running for this user (sibling process) — exiting to avoid duplicate"));
                // Shutdown does not stop OnStartup; the return is needed so no mutex or window is
                // created afterwards.
                Shutdown(0);
                return;
            }
            try
            {
                // The initial-ownership request only counts when created is true; when false, the
                // WaitOne(0) below is what actually tries to take the mutex.
                _instanceMutex = new System.Threading.Mutex(true, MutexName, out bool created);
                if (!created)
                {
                    // Another process holds the mutex.
                    if (_instanceMutex.WaitOne(0) == false)
                    {
                        Shutdown(0);
                        return;
                    }
                }
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // Previous instance died without releasing; we now own it. Continue.
            }

            // Register auto-start under the current user. No admin rights
            // needed — uses HKEY_CURRENT_USER\...\Run.
            EnsureAutoStartRegistered();
            base.OnStartup(e);
            this.MainWindow = new MainWindow();
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // ReleaseMutex throws when this thread does not own the mutex, as after an early
            // Shutdown; that case is ignored so Dispose still runs.
            try { _instanceMutex?.ReleaseMutex(); }
            catch { }
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        private static void EnsureAutoStartRegistered()
        {
            try
            {
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser
                    .CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key == null)
                        return;
                    // Quoting keeps a path with spaces launching correctly; the value is rewritten
                    // only when it differs ignoring case, e.g. after the executable moves.
                    string quoted = "\"" + exePath + "\"";
                    string existing = key.GetValue("dalvoMex") as string;
                    if (!string.Equals(existing, quoted, StringComparison.OrdinalIgnoreCase))
                        key.SetValue("dalvoMex", quoted);
                }
            }
            catch
            {
                // Registry unavailable or access denied - skip silently.
            }
        }

        /// <summary>True when another live <c>dalvoMex</c> process, started
        /// before this one, runs for the same Windows user, so of two launches
        /// only the later one exits.</summary>
        private static bool AnotherInstanceOfSameUserAlreadyRunning()
        {
            try
            {
                var current = System.Diagnostics.Process.GetCurrentProcess();
                int selfPid = current.Id;
                DateTime selfStart = current.StartTime;
                string self;
                // Any failure to read this process's own SID makes the check answer false, leaving
                // the decision to the mutex.
                try { self = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; }
                catch { return false; }
                if (string.IsNullOrEmpty(self))
                    return false;

                // Matched by process name only, so a renamed executable is not seen here; the
                // named mutex below still catches that case.
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("dalvoMex"))
                {
                    try
                    {
                        if (p.Id == selfPid)
                            continue;
                        // An owner that cannot be read (access denied, process already gone)
                        // yields null and is treated as a different user, never as a match.
                        string owner = GetProcessOwnerSid(p.Id);
                        if (!string.IsNullOrEmpty(owner) && string.Equals(owner, self, StringComparison.OrdinalIgnoreCase)
                            && p.StartTime < selfStart)
                            return true;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Every Process returned holds a handle, so each is disposed even after an
                        // early return or an exception.
                        try { p.Dispose(); }
                        catch { }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static string GetProcessOwnerSid(int pid)
        {
            try
            {
                // pid is an int, so concatenating it cannot alter the WQL query.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_Process WHERE ProcessId = " + pid))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            object[] args = new object[1];
                            // GetOwnerSid returns 0 on success and fills args[0] with the SID
                            // string; any other code falls through to null.
                            int r = Convert.ToInt32(obj.InvokeMethod("GetOwnerSid", args));
                            if (r == 0)
                                return args[0] as string;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static void LogCrash(System.Exception ex)
        {
            if (ex == null)
                return;
            try
            {
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "eltaBex", "Chat");
                System.IO.Directory.CreateDirectory(dir);
                // One line per crash: an ISO 8601 UTC timestamp, then the full exception text
                // including the stack trace.
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"), $"{DateTime.UtcNow:o} {ex}{System.Environment.NewLine}");
            }
            catch { }
        }
    }
}
