using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CysaRia
{
    /// <summary>
    /// A low-level keyboard hook, installed while the full-screen blocker is up, that swallows the
    /// keys which would get around it (Windows keys, Alt+Tab, Alt+Esc, Ctrl+Esc).
    /// </summary>
    public static class WindowsKeyInterceptor
    {
        private const int WH_KEYBOARD_LL = 13;
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        private static readonly LowLevelKeyboardProc Proc = HookCallback;
        private static IntPtr _hook = IntPtr.Zero;

        public static void InstallHook()
        {
            if (_hook != IntPtr.Zero) return;
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, Proc, Marshal.GetHINSTANCE(typeof(WindowsKeyInterceptor).Module), 0);
        }

        public static void UninstallHook()
        {
            if (_hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var key = (Keys)Marshal.ReadInt32(lParam);
                bool alt = (Control.ModifierKeys & Keys.Alt) != 0, ctrl = (Control.ModifierKeys & Keys.Control) != 0;
                if (key == Keys.LWin || key == Keys.RWin || (alt && (key == Keys.Tab || key == Keys.Escape)) || (ctrl && key == Keys.Escape))
                    return (IntPtr)1;
            }
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }
    }
}
