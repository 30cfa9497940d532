using System;
using System.Windows.Forms;

namespace CysaRia
{
    internal static class Program
    {
        /// <summary>
        /// The tray agent in the child's session. Unhandled exceptions are reported to the
        /// backend; on exit the proxy is stopped and the system proxy removed.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Form1.ReportUnhandledException("ui_thread_exception", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Form1.ReportUnhandledException("unhandled_exception", e.ExceptionObject as Exception);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Form1.PerformGlobalCleanup();

            // Hidden from the start: Form1_Load hides the window too, but changing ShowInTaskbar
            // there recreates the window while it loads.
            var form = new Form1 { WindowState = FormWindowState.Minimized, ShowInTaskbar = false };
            Application.Run(form);
        }
    }
}
