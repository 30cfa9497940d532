using System;
using System.Drawing;
using System.Windows.Forms;

namespace CysaRia
{
    /// <summary>
    /// Shows that the parent approved more time and counts it down, closing when it runs out.
    /// </summary>
    public class MoreTimeApprovalPopup : Form
    {
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private readonly Label _countdown;
        private readonly DateTime _until;

        public MoreTimeApprovalPopup(int approvedMinutes)
        {
            _until = DateTime.Now.AddMinutes(approvedMinutes);
            Text = "More time approved";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - 280, Screen.PrimaryScreen.WorkingArea.Bottom - 120);
            TopMost = true;
            ClientSize = new Size(260, 90);
            var label = new Label { Text = $"✅ Your parent approved {approvedMinutes} more minutes.", Location = new Point(10, 10), Size = new Size(240, 30) };
            _countdown = new Label { Font = new Font(Font.FontFamily, 14f, FontStyle.Bold), Location = new Point(10, 45), Size = new Size(240, 35) };
            Controls.AddRange(new Control[] { label, _countdown });
            _timer.Tick += (s, e) => UpdateCountdown();
            UpdateCountdown();
            _timer.Start();
        }

        private void UpdateCountdown()
        {
            var left = _until - DateTime.Now;
            if (left <= TimeSpan.Zero)
            {
                _timer.Stop();
                Close();
                return;
            }
            _countdown.Text = $"{(int)left.TotalMinutes:00}:{left.Seconds:00} left";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
