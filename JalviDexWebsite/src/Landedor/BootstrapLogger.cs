using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Landedor
{
    /// <summary>
    /// Zero-dependency diagnostic logger. No NLog, no config files, no IoC.
    /// Every Write() hits the file first (best-effort, independent of the
    /// service's normal NLog infrastructure), then the Windows Event Log –
    /// so even in the worst case we still have SOMETHING an admin can read.
    ///
    /// The file is bootstrap.log under ProgramData\3Eyes\Logs.
    /// </summary>
    internal static class BootstrapLogger
    {
        /// <summary>
        /// Serializes writers inside this process only. Another process appending to the same file
        /// is not covered.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly string _fallbackDir = @"C:\ProgramData\3Eyes\Logs";
        private static readonly string _fallbackPath = Path.Combine(_fallbackDir, "bootstrap.log");

        // Intentionally NOT using [Conditional("DEBUG")] – we want this on in Release.
        public static void Info(string msg) { Write("INFO ", msg); }
        public static void Warn(string msg) { Write("WARN ", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }
        public static void Error(string msg, Exception ex) { Write("ERROR", msg + " :: " + FormatException(ex)); }

        private static void Write(string level, string msg)
        {
            // The timestamp is UTC. Level strings are padded to five characters so the columns
            // line up.
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")
                          + " [" + level + "] [tid=" + Thread.CurrentThread.ManagedThreadId + "] " + msg
                          + Environment.NewLine;
            try
            {
                lock (_lock)
                {
                    // Checked on every write, so logging resumes if the folder is removed while
                    // running.
                    if (!Directory.Exists(_fallbackDir)) Directory.CreateDirectory(_fallbackDir);
                    File.AppendAllText(_fallbackPath, line, Encoding.UTF8);
                }
            }
            catch { /* file logging best-effort */ }

            // Event Log mirror. Wrapped in its own try so that if the
            // source can't be registered we just silently skip.
            try
            {
                const string source = "3EyesService";
                // Checking or registering a source needs admin rights. When either throws, only
                // the Event Log copy is skipped; the file line is already written.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                // Matched with StartsWith because the level strings carry trailing padding.
                EventLogEntryType type = level.StartsWith("ERROR") ? EventLogEntryType.Error
                                      : level.StartsWith("WARN")  ? EventLogEntryType.Warning
                                      : EventLogEntryType.Information;
                EventLog.WriteEntry(source, msg, type);
            }
            catch { /* event log best-effort */ }
        }

        /// <summary>
        /// Records the type and message of each inner exception, but no stack traces.
        /// </summary>
        private static string FormatException(Exception ex)
        {
            if (ex == null) return "(null exception)";
            var sb = new StringBuilder();
            sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            var inner = ex.InnerException;
            while (inner != null)
            {
                sb.Append(" | inner=")
                  .Append(inner.GetType().FullName)
                  .Append(": ")
                  .Append(inner.Message);
                inner = inner.InnerException;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Return the last N bytes of a log file, dropping the partial first
        /// line so we never send a truncated line.
        /// </summary>
        public static string ReadTail(string logPath, int maxBytes = 32 * 1024)
        {
            try
            {
                if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath))
                    return string.Empty;

                // ReadWrite and Delete sharing let the file be read while its writer still holds
                // it open.
                using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                                               FileShare.ReadWrite | FileShare.Delete))
                {
                    // Example: a 100 KB file with maxBytes 32 KB starts 32 KB from the end. The
                    // first line there is cut off and dropped, unless the file fits from offset 0.
                    long startPos = Math.Max(0, fs.Length - maxBytes);
                    fs.Seek(startPos, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string content = sr.ReadToEnd();
                        int firstNewline = content.IndexOf('\n');
                        if (startPos > 0 && firstNewline >= 0)
                            content = content.Substring(firstNewline + 1);
                        return content;
                    }
                }
            }
            catch (Exception ex)
            {
                Warn("BootstrapLogger.ReadTail(" + logPath + ") failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>Public path so other code can collect it for UploadDiagnosticLog.</summary>
        public static string FallbackPath => _fallbackPath;
    }
}
