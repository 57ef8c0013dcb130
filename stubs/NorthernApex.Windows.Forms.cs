// Stand-in for the maker's touch-screen dialogs (NorthernApex.Windows.Forms), which cannot be had here.
using System.Drawing;
using System.Windows.Forms;

namespace NorthernApex.Windows.Forms
{
    public static class BigMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, MessageBoxOptions options = 0)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton, options);
        }
    }

    public class FrmEnterPassword : Keyboard.FrmInput
    {
        public FrmEnterPassword() : base("Enter password")
        {
            Input.UseSystemPasswordChar = true;
        }

        public string Password => UserInput;
    }
}

namespace NorthernApex.Windows.Forms.Keyboard
{
    // A prompt, one text box, OK and Cancel.
    public class FrmInput : Form
    {
        protected readonly TextBox Input = new TextBox { Location = new Point(12, 40), Width = 360, Font = new Font(FontFamily.GenericSansSerif, 14f) };

        public FrmInput(string prompt)
        {
            Text = prompt;
            ClientSize = new Size(384, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 85), Size = new Size(85, 35) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(287, 85), Size = new Size(85, 35) };
            Controls.AddRange(new Control[] { new Label { Text = prompt, Location = new Point(12, 12), AutoSize = true }, Input, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string UserInput => DialogResult == DialogResult.OK ? Input.Text : null;
    }
}
