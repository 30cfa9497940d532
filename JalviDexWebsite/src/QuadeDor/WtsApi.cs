using System;
using System.Runtime.InteropServices;

namespace QuadeDor
{
    /// <summary>The Terminal Services session queries the service makes (wtsapi32).</summary>
    public static class WtsApi
    {
        /// <summary>Values as in the native WTS_INFO_CLASS enumeration.</summary>
        public enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSConnectState = 8,
        }

        [DllImport("wtsapi32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WTSFreeMemory(IntPtr pMemory);
    }
}
