/*
 * Shows one ticket's fields. In edit mode it writes the changed text straight back into the label
 * object it was given, which callers can reach through mEvermarkLabel. Outside edit mode the
 * fields are read-only, and OK, shown as Print, changes nothing here. When a tile is passed in, a
 * Remove button asks the owner form to remove that tile.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using NorthernApex.Velvalin.Core;

namespace GalriTec.Velvalin.UnitMaster
{
    // Shows a ticket's fields (editable in edit mode); OK keeps the edits, Remove takes the unit's tile away.
    public class FrmTicket : FieldForm
    {
        public readonly VelvalinLabel mEvermarkLabel;
        private readonly TextBox txSpecies, txGrade, txThickness, txWidth, txVendor, txLF, txBF;

        public FrmTicket(FrmMain owner, VelvalinLabel label, bool Bypass, bool PerformDataLoad, bool EditMode, TileItem tile, bool suppressOutboundClick) : base("Ticket " + label.LabelNum)
        {
            mEvermarkLabel = label;
            // Each text field is read-only unless EditMode is set. The label number is shown as
            // plain text and can't be edited.
            TextBox Field(string caption, string value) => AddField(caption, new TextBox { Text = value, ReadOnly = !EditMode });
            AddField("Label #", new Label { Text = label.LabelNum, AutoSize = true });
            txSpecies = Field("Species", label.Species);
            txGrade = Field("Grade", label.Grade);
            txThickness = Field("Thickness", label.Thickness);
            txWidth = Field("Width", label.Width);
            txVendor = Field("Vendor", label.Vendor);
            txLF = Field("LF", label.LF);
            txBF = Field("BF", label.BF);
            BtnOK.Text = EditMode ? "OK" : "Print";
            if (tile != null)
            {
                var remove = new Button { Text = "Remove", Size = new Size(110, 45), DialogResult = DialogResult.Abort };
                // The owner gets the text of the tile's first element together with the tile
                // itself, and then the dialog closes with Abort.
                remove.Click += (sender, e) => owner.RemoveOutboundTile(tile.Elements[0].Text, tile);
                Buttons.Controls.Add(remove);
            }
            BtnOK.Click += (sender, e) =>
            {
                // Edits are copied only on OK, so Cancel or Remove leave the label as it was.
                if (EditMode)
                {
                    label.Species = txSpecies.Text;
                    label.Grade = txGrade.Text;
                    label.Thickness = txThickness.Text;
                    label.Width = txWidth.Text;
                    label.Vendor = txVendor.Text;
                    label.LF = txLF.Text;
                    label.BF = txBF.Text;
                }
            };
        }
    }
}
