using System.Drawing;
using System.Windows.Forms;

namespace CysaRia
{
    /// <summary>
    /// Lists this computer's login accounts, the ones the website lets the parent assign to a
    /// child during device registration.
    /// </summary>
    public class AssignUsers : Form
    {
        public AssignUsers()
        {
            Text = "Computer users";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 260);
            var list = new ListBox { Location = new Point(15, 15), Size = new Size(270, 190) };
            list.Items.AddRange(Form1.GetComputerUsers().ToArray());
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(195, 220), Size = new Size(90, 28) };
            Controls.AddRange(new Control[] { list, close });
            AcceptButton = close;
        }
    }
}
