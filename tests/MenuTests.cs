/*
 * Exercises two items of the form's context menu through Station. Tree Viewer must bring up its
 * tab page, fill the output process list and take a scan, and its exit button must bring back the
 * start screen. Options must refuse a wrong password and, once changes are saved, store the
 * printer address and machine centers and replace the label printer. Every dialog answer is queued
 * before the menu click, because the click opens modal dialogs and returns only after the queued
 * answers have closed them.
 */
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTab;
using GalriTec.Velvalin.UnitMaster;
using NorthernApex.Utility;
using NorthernApex.Zebra;
using Xunit;

namespace UnitMaster.Tests
{
    public class MenuTests
    {
        [Fact]
        public void TreeViewerListsMachineCentersTakesScansAndExitsToTheCurrentScreen()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Started();
                s.Menu("Tree Viewer");
                Assert.Same(s.Get<XtraTabPage>("tbpTreeViewer"), s.Get<XtraTabControl>("TabControlMain").SelectedTabPage);
                // The list starts with an empty entry, ahead of the three machine center names.
                Assert.Equal(new[] { "", "MC_Races", "MC_Packing", "MC_Resaw" }, s.Get<ComboBox>("cbOutputProcess").Items.Cast<string>());
                // The scan counts as taken once the tree viewer's ticket box shows the scanned
                // number.
                s.Scan("10003", () => s.Get<TextBox>("txTicketNum").Text == "10003");

                s.Get<Button>("btnExitTreeView").PerformClick();
                // Exiting hides the tab control and shows the start button again, which is the
                // screen Started waited for.
                Assert.False(s.Get<XtraTabControl>("TabControlMain").Visible);
                Assert.True(s.Get<Button>("btnStartProductionRun").Visible);
            });
        }

        [Fact]
        public void OptionsNeedThePasswordAndSavedSettingsAreApplied()
        {
            using Station station = Station.Settings();
            // Set before Run, so the stored code is the SHA-256 form of "secret": typing "secret"
            // must pass and "wrong" must fail.
            App.Configuration.InstalledResourceCode = Security.EncryptStringSHA256("secret");
            station.Run(s =>
            {
                s.Started();
                PrinterControl printer = s.Get<PrinterControl>("LabelPrinter");
                // Dialogs gets one entry per answer, so typing into the password dialog and
                // confirming it fill entries 0 and 1, and the next dialog becomes entry 2.
                s.Answer(f => Station.Type(f, 0, "wrong")).Answer(DialogResult.OK).Answer(DialogResult.OK);
                s.Menu("Options");
                Assert.Equal(3, s.Dialogs.Count);
                // After the wrong password, the dialog answered third has a title starting "Show
                // Options", not the Options dialog itself.
                Assert.StartsWith("Show Options", s.Dialogs[2]);

                s.Answer(f => Station.Type(f, 0, "secret")).Answer(DialogResult.OK).Answer(DialogResult.OK);
                s.Menu("Options");
                // Entries 3 and 4 are the password dialog again, so entry 5 is the Options dialog,
                // here confirmed unchanged.
                Assert.StartsWith("Options", s.Dialogs[5]);
                // With nothing changed, the form keeps the same printer control instance.
                Assert.Same(printer, s.Get<PrinterControl>("LabelPrinter"));

                s.Answer(f => Station.Type(f, 0, "secret")).Answer(DialogResult.OK);
                // In the Options dialog, the first text box takes the machine center list and the
                // third the printer address; both are typed in one answer before the OK.
                s.Answer(f => { Station.Type(f, 0, "MC_Races,MC_Resaw"); Station.Type(f, 2, "127.0.0.2"); }).Answer(DialogResult.OK);
                s.Menu("Options");
                // A changed printer address yields a new printer control.
                Assert.NotSame(printer, s.Get<PrinterControl>("LabelPrinter"));
                Assert.Equal("127.0.0.2", AppSettings.Read().Printer_IP_Address);
                Assert.Equal(new[] { "MC_Races", "MC_Resaw" }, s.Get<ComboBox>("cbMachineCenters").Items.Cast<string>());
            });
        }
    }
}
