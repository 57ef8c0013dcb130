/*
 * Lets an operator edit part of the shared settings. Each input starts from App.Configuration, and
 * only OK's click copies the inputs back and saves the file. Cancel leaves the settings untouched.
 * In read-only mode OK is disabled, so nothing can be saved. Settings that have no input here are
 * written back unchanged.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using NorthernApex.Velvalin.Core;

namespace GalriTec.Velvalin.UnitMaster
{
    // Edits the station's settings; OK writes them to the settings file.
    public class FrmOptions : FieldForm
    {
        public FrmOptions(bool readOnly, List<MachineCenter> machineCenters) : base("Options")
        {
            AppSettings settings = App.Configuration;
            var cbMachineCenter = AddField("Machine center", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            // A null list counts as empty and leaves the combo box with no choices.
            foreach (MachineCenter machineCenter in machineCenters ?? new List<MachineCenter>())
            {
                cbMachineCenter.Items.Add(machineCenter.MachineCenter);
            }
            cbMachineCenter.SelectedItem = settings.MachineCenter;
            var txAllowed = AddField("Allowed machine centers", new TextBox { Text = settings.AllowedMachineCenters });
            var txMachineID = AddField("Machine ID", new TextBox { Text = settings.MachineID });
            var txPrinter = AddField("Printer IP address", new TextBox { Text = settings.Printer_IP_Address });
            var chkRepeater = AddField("Barcode repeater", new CheckBox { Checked = settings.BarcodeRepeaterEnabled });
            var chkVerbose = AddField("Verbose logging", new CheckBox { Checked = settings.VerboseLoggingEnabled });
            BtnOK.Enabled = !readOnly;
            BtnOK.Click += (sender, e) =>
            {
                // If the saved center isn't among the listed items, the box has no selection and
                // SelectedItem is null, so the saved value is kept. The same happens when the
                // selected item isn't a string.
                settings.MachineCenter = cbMachineCenter.SelectedItem as string ?? settings.MachineCenter;
                settings.AllowedMachineCenters = txAllowed.Text;
                settings.MachineID = txMachineID.Text;
                settings.Printer_IP_Address = txPrinter.Text;
                settings.BarcodeRepeaterEnabled = chkRepeater.Checked;
                settings.VerboseLoggingEnabled = chkVerbose.Checked;
                settings.Write();
            };
        }
    }
}
