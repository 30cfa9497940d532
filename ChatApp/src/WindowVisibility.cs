using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ChatApp
{
    /// <summary>
    /// Whether the child can really be reading the chat: the window is in front and someone is at
    /// the keyboard. Read receipts are sent only then.
    /// </summary>
    internal static class WindowVisibility
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>Visible, not minimised, active, and the real foreground window.</summary>
        public static bool IsGenuinelyVisibleAndFocused(Window window)
        {
            if (window == null || !window.IsVisible || window.WindowState == WindowState.Minimized || !window.IsActive)
                return false;
            IntPtr handle = new WindowInteropHelper(window).Handle;
            return handle != IntPtr.Zero && handle == GetForegroundWindow();
        }

        /// <summary>The last keyboard or mouse input was within the span.</summary>
        public static bool HasRecentUserInput(TimeSpan within)
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info)) return false;
            uint idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
            return idleMs <= within.TotalMilliseconds;
        }
    }
}
