using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CysaRia
{
    /// <summary>
    /// Compares each program's focus time today with its daily limit: once a program is within
    /// the warning span of its limit the warning callback runs (once a day), and while it is over
    /// its limit the exceeded callback runs on every check.
    /// </summary>
    public class AppLimitEnforcer : IDisposable
    {
        public static readonly TimeSpan WarningSpan = TimeSpan.FromMinutes(5);
        private readonly ProcessFocusMonitor _monitor;
        private readonly Action<string, int> _exceeded;
        private readonly Action<string, int> _warning;
        private readonly HashSet<string> _warnedToday = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> _limits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private DateTime _day = DateTime.Today;
        private Timer _timer;

        /// <param name="exceeded">Program name and its limit in minutes.</param>
        /// <param name="warning">Program name and the whole minutes it has left.</param>
        public AppLimitEnforcer(ProcessFocusMonitor monitor, Action<string, int> exceeded, Action<string, int> warning)
        {
            _monitor = monitor;
            _exceeded = exceeded;
            _warning = warning;
        }

        /// <summary>Daily limits in minutes by program name (without ".exe").</summary>
        public void SetLimits(IDictionary<string, int> limits)
        {
            var copy = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in limits) copy[kv.Key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? kv.Key.Substring(0, kv.Key.Length - 4) : kv.Key] = kv.Value;
            lock (_warnedToday) _limits = copy;
        }

        public void Start(int intervalMs = 5000)
        {
            _timer = _timer ?? new Timer(_ => Check(), null, intervalMs, intervalMs);
        }

        public void Check()
        {
            var usage = _monitor.GetCurrentUsageStats();
            var due = new List<(string name, int value, bool over)>();
            lock (_warnedToday)
            {
                if (_day != DateTime.Today) { _day = DateTime.Today; _warnedToday.Clear(); }
                foreach (var limit in _limits)
                {
                    if (!usage.TryGetValue(limit.Key, out var stats)) continue;
                    var left = TimeSpan.FromMinutes(limit.Value) - stats.TotalFocusTime;
                    if (left <= TimeSpan.Zero)
                        due.Add((limit.Key, limit.Value, true));
                    else if (left <= WarningSpan && _warnedToday.Add(limit.Key))
                        due.Add((limit.Key, (int)Math.Ceiling(left.TotalMinutes), false));
                }
            }
            foreach (var (name, value, over) in due)
                (over ? _exceeded : _warning)?.Invoke(name, value);
        }

        public void Dispose() => _timer?.Dispose();
    }
}
