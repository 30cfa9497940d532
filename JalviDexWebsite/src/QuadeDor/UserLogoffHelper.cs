using Microsoft.Win32;
using System.Management;
using System.Runtime.InteropServices;

namespace QuadeDor
{
    /// <summary>
    /// Static helper; the service process itself calls ExitWindowsEx, so only the session that
    /// process runs in is logged off.
    /// </summary>
    public class UserLogoffHelper
    {
        // P/Invoke declaration for ExitWindowsEx
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

        /// <summary>
        /// Returns false when the logoff failed.
        /// </summary>
        public static bool LogoffCurrentUser()
        {
            // EWX_LOGOFF = 0, SHUTDOWN_REASON_MAJOR_APPLICATION = 0x80000000
            return ExitWindowsEx(0, 0x80000000);
        }
    }
}
