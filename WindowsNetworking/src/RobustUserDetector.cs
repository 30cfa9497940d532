using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using NLog;

namespace WindowsNetworking
{
    /// <summary>
    /// Finds the user on the active console session from the owner of that session's shell
    /// (explorer.exe), which stays right where the WTS user name lags behind a fast user switch.
    /// </summary>
    public static class RobustUserDetector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// The bare user name (no domain) of the console user, or null when it cannot tell.
        /// </summary>
        public static string GetActualConsoleUser()
        {
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == 0xFFFFFFFF) return null;

                foreach (var process in Process.GetProcessesByName("explorer"))
                {
                    using (process)
                    {
                        if (process.SessionId != sessionId) continue;
                        using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + process.Id))
                        {
                            foreach (ManagementObject mo in searcher.Get())
                            {
                                using (mo)
                                {
                                    string[] argList = { string.Empty, string.Empty };
                                    if (Convert.ToInt32(mo.InvokeMethod("GetOwner", argList)) == 0 && !string.IsNullOrEmpty(argList[0]))
                                        return argList[0];
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"RobustUserDetector: {ex.Message}");
            }
            return null;
        }
    }
}
