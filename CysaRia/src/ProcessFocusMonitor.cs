using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CysaRia
{
    /// <summary>How long one program has been in the foreground today.</summary>
    public class ProcessUsageStats
    {
        public string ProcessName { get; set; }
        public TimeSpan TotalFocusTime { get; set; }
        public DateTime LastFocused { get; set; }
    }

    /// <summary>
    /// Samples the foreground window every interval and adds the elapsed time to the program that
    /// owns it, per day.
    /// </summary>
    public class ProcessFocusMonitor : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private readonly string _username;
        private readonly int _intervalMs;
        private readonly Action<string, string> _logger;
        private readonly Dictionary<string, ProcessUsageStats> _usage = new Dictionary<string, ProcessUsageStats>(StringComparer.OrdinalIgnoreCase);
        private Timer _timer;
        private DateTime _lastSample;
        private DateTime _day = DateTime.Today;

        public ProcessFocusMonitor(string username, int intervalMs, Action<string, string> logger)
        {
            _username = username;
            _intervalMs = intervalMs;
            _logger = logger;
        }

        public void StartMonitoring()
        {
            lock (_usage)
            {
                if (_timer != null) return;
                _lastSample = DateTime.Now;
                _timer = new Timer(_ => Sample(), null, _intervalMs, _intervalMs);
            }
            _logger?.Invoke($"Focus monitoring started for {_username}", "info");
        }

        public void StopMonitoring()
        {
            lock (_usage)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>The name of the program owning the foreground window, or null.</summary>
        public static string GetForegroundProcessName()
        {
            IntPtr window = GetForegroundWindow();
            if (window == IntPtr.Zero) return null;
            GetWindowThreadProcessId(window, out uint pid);
            if (pid == 0) return null;
            using (var process = Process.GetProcessById((int)pid)) return process.ProcessName;
        }

        private void Sample()
        {
            try
            {
                string name = GetForegroundProcessName();
                lock (_usage)
                {
                    var now = DateTime.Now;
                    if (_day != DateTime.Today) { _day = DateTime.Today; _usage.Clear(); }
                    var elapsed = now - _lastSample;
                    _lastSample = now;
                    if (name == null || _timer == null) return;
                    if (!_usage.TryGetValue(name, out var stats))
                        _usage[name] = stats = new ProcessUsageStats { ProcessName = name };
                    stats.TotalFocusTime += elapsed;
                    stats.LastFocused = now;
                }
            }
            catch (Exception ex)
            {
                _logger?.Invoke("Foreground sample failed: " + ex.Message, "warn");
            }
        }

        /// <summary>A copy of today's focus time per program.</summary>
        public Dictionary<string, ProcessUsageStats> GetCurrentUsageStats()
        {
            lock (_usage)
                return _usage.ToDictionary(kv => kv.Key, kv => new ProcessUsageStats
                {
                    ProcessName = kv.Value.ProcessName, TotalFocusTime = kv.Value.TotalFocusTime, LastFocused = kv.Value.LastFocused,
                }, StringComparer.OrdinalIgnoreCase);
        }

        public void Dispose() => StopMonitoring();
    }
}
