using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CysaRia
{
    /// <summary>
    /// Counts the time someone is at the computer: each second in which the last keyboard or
    /// mouse input is younger than the threshold adds one second, weighted by the heartbeat
    /// factor the server sets.
    /// </summary>
    public class ScreenTimeTracker : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        private readonly int _thresholdSeconds;
        private readonly double _heartbeat;
        private readonly Timer _timer;
        private double _activeSeconds;
        private DateTime _day = DateTime.Today;

        public ScreenTimeTracker(int thresholdSeconds, double heartbeat)
        {
            _thresholdSeconds = thresholdSeconds;
            _heartbeat = heartbeat;
            _timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        private void Tick()
        {
            try
            {
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                if (!GetLastInputInfo(ref info)) return;
                uint idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
                lock (_timer)
                {
                    if (_day != DateTime.Today) { _day = DateTime.Today; _activeSeconds = 0; }
                    if (idleMs < _thresholdSeconds * 1000) _activeSeconds += _heartbeat;
                }
            }
            catch { }
        }

        /// <summary>Active minutes today.</summary>
        public double GetTotalScreenTimeMinutes()
        {
            lock (_timer) return _activeSeconds / 60.0;
        }

        public void Dispose() => _timer.Dispose();
    }
}
