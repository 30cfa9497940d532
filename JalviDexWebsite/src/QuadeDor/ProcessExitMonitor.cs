using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace QuadeDor
{
    public class ProcessExitedEventArgs : EventArgs
    {
        public int ProcessId { get; set; }
        public DateTime ExitTime { get; set; }
    }

    /// <summary>
    /// Polls for the processes of one program (named with or without ".exe") and raises
    /// ProcessExitedOccurred for each one seen before that is gone.
    /// </summary>
    public class ProcessExitMonitor : IDisposable
    {
        private readonly string _processName;
        private readonly object _lock = new object();
        private HashSet<int> _known = new HashSet<int>();
        private Timer _timer;

        public event EventHandler<ProcessExitedEventArgs> ProcessExitedOccurred;

        public ProcessExitMonitor(string processName)
        {
            _processName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? processName.Substring(0, processName.Length - 4) : processName;
        }

        public void StartMonitoring(int pollMs)
        {
            lock (_lock)
            {
                if (_timer != null) return;
                _known = CurrentIds();
                _timer = new Timer(_ => Poll(), null, pollMs, pollMs);
            }
        }

        private HashSet<int> CurrentIds()
        {
            var processes = Process.GetProcessesByName(_processName);
            var ids = new HashSet<int>(processes.Select(p => p.Id));
            foreach (var p in processes) p.Dispose();
            return ids;
        }

        private void Poll()
        {
            List<int> exited;
            lock (_lock)
            {
                if (_timer == null) return;
                var current = CurrentIds();
                exited = _known.Where(id => !current.Contains(id)).ToList();
                _known = current;
            }
            // Raised outside the lock: a handler may stop, dispose or replace this monitor.
            foreach (int id in exited)
                ProcessExitedOccurred?.Invoke(this, new ProcessExitedEventArgs { ProcessId = id, ExitTime = DateTime.Now });
        }

        public void StopMonitoring()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose() => StopMonitoring();
    }
}
