using System;
using System.Runtime.InteropServices;
using NLog;

namespace QuadeDor
{
    /// <summary>
    /// Starts a program from the service (session 0) in the user's console session, as that
    /// session's user, on the interactive desktop.
    /// </summary>
    public static class ProcessLauncher
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const short SW_SHOW = 5, SW_HIDE = 0;
        private const int STARTF_USESHOWWINDOW = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public uint dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>The console session's id, uint.MaxValue when none is attached.</summary>
        public static uint GetActiveConsoleSessionId() => WTSGetActiveConsoleSessionId();

        /// <summary>Starts the program in the session as its user; returns the PID, or 0 when it failed.</summary>
        public static uint LaunchProcessAsUser(uint sessionId, string path, string arguments, string workingDirectory, bool showWindow)
        {
            IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    Logger.Error($"LAUNCH: no user token for session {sessionId} (error {Marshal.GetLastWin32Error()})");
                    return 0;
                }
                if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    Logger.Error($"LAUNCH: DuplicateTokenEx failed (error {Marshal.GetLastWin32Error()})");
                    return 0;
                }
                if (!CreateEnvironmentBlock(out environment, primaryToken, false)) environment = IntPtr.Zero;

                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                    lpDesktop = @"winsta0\default",
                    dwFlags = STARTF_USESHOWWINDOW,
                    wShowWindow = showWindow ? SW_SHOW : SW_HIDE,
                };
                string commandLine = "\"" + path + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
                uint flags = CREATE_UNICODE_ENVIRONMENT | (showWindow ? 0 : CREATE_NO_WINDOW);
                if (!CreateProcessAsUser(primaryToken, path, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment,
                        workingDirectory ?? System.IO.Path.GetDirectoryName(path), ref startupInfo, out var info))
                {
                    Logger.Error($"LAUNCH: CreateProcessAsUser failed for {path} (error {Marshal.GetLastWin32Error()})");
                    return 0;
                }
                CloseHandle(info.hThread);
                CloseHandle(info.hProcess);
                return info.dwProcessId;
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }
    }
}
