using System;
using System.Drawing;
using System.Windows.Forms;

namespace CysaRia
{
    /// <summary>
    /// Tells the child how many minutes of the access window are left, with a button to ask the
    /// parent for more time.
    /// </summary>
    public class TimeWarningPopup : Form
    {
        public event EventHandler RequestMoreTimeClicked;

        public TimeWarningPopup(int minutesLeft)
        {
            Text = "Time is almost up";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ClientSize = new Size(360, 140);
            var label = new Label
            {
                Text = $"⏰ {minutesLeft} minute{(minutesLeft == 1 ? "" : "s")} left on the computer.",
                Font = new Font(Font.FontFamily, 11f),
                Location = new Point(20, 20),
                Size = new Size(320, 50),
            };
            var requestButton = new Button { Text = "Request more time", Location = new Point(20, 90), Size = new Size(150, 30) };
            requestButton.Click += (s, e) => { RequestMoreTimeClicked?.Invoke(this, EventArgs.Empty); Close(); };
            var okButton = new Button { Text = "OK", Location = new Point(250, 90), Size = new Size(90, 30) };
            okButton.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { label, requestButton, okButton });
        }
    }
}
