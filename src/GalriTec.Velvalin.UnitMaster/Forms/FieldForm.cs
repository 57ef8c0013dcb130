/*
 * A base dialog that subclasses fill by calling AddField for each caption and input, and by
 * hooking BtnOK's Click to apply their edits. On a modal dialog, OK or Cancel closes it with that
 * button's result, and Enter presses OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalriTec.Velvalin.UnitMaster
{
    // A dialog of captioned fields, one a row, with OK and Cancel.
    public class FieldForm : Form
    {
        private readonly TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
        /// <summary>
        /// Buttons flow right to left: Cancel sits at the far right, OK to its left, and any
        /// buttons a subclass adds go further left.
        /// </summary>
        protected readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft };
        protected readonly Button BtnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(110, 45) };

        public FieldForm(string title)
        {
            Text = title;
            Font = new Font("Lucida Sans Unicode", 11f);
            ClientSize = new Size(520, 480);
            StartPosition = FormStartPosition.CenterParent;
            Buttons.Controls.AddRange(new Control[] { new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(110, 45) }, BtnOK });
            Controls.AddRange(new Control[] { fields, Buttons });
            AcceptButton = BtnOK;
        }

        protected T AddField<T>(string caption, T control) where T : Control
        {
            control.Width = 280;
            // The two-column table fills row by row, so adding the caption and then the control
            // puts them side by side in a new row.
            fields.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            fields.Controls.Add(control);
            return control;
        }
    }
}
