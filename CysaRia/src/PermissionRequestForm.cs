using System.Drawing;
using System.Windows.Forms;

namespace CysaRia
{
    /// <summary>
    /// Tells the child that a downloaded program was blocked and lets them ask the parent for
    /// permission (OK with RequestPermission) or keep it blocked (Cancel).
    /// </summary>
    public class PermissionRequestForm : Form
    {
        public bool RequestPermission { get; private set; }

        public PermissionRequestForm(string fileName, string originalPath, string blockedPath, string username, string message)
        {
            Text = "Download blocked";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ClientSize = new Size(460, 200);
            var label = new Label
            {
                Text = $"{message}\n\nFile: {fileName}\nFrom: {originalPath}\nKept at: {blockedPath}\nUser: {username}",
                Location = new Point(20, 15),
                Size = new Size(420, 125),
            };
            var requestButton = new Button { Text = "Ask my parent", DialogResult = DialogResult.OK, Location = new Point(20, 150), Size = new Size(150, 30) };
            requestButton.Click += (s, e) => RequestPermission = true;
            var keepButton = new Button { Text = "Keep it blocked", DialogResult = DialogResult.Cancel, Location = new Point(290, 150), Size = new Size(150, 30) };
            Controls.AddRange(new Control[] { label, requestButton, keepButton });
            AcceptButton = requestButton;
            CancelButton = keepButton;
        }
    }
}
