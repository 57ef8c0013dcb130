/*
 * Checks the life of a production run. A run left through Exit is stored as Paused and is resumed
 * with its units by a second Run on the same Core file. Scans add known units, save unknown ones
 * and refuse malformed or repeated barcodes. Clicking an inbound tile removes it only when the
 * operator confirms. Ending a run stores it as Complete and shows the summary. Amounts trace from
 * unit 10001's 400 LF, or 200 BF at MC_Resaw.
 */
using System.Linq;
using System.Windows.Forms;
using NorthernApex.Velvalin.Core;
using Xunit;

namespace UnitMaster.Tests
{
    public class ProductionRunTests
    {
        [Fact]
        public void PausedRunResumesWithItsInboundAndPrintedOutboundUnits()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Processing();
                s.Scan("10001", () => s.Tiles("tgInbound").Count == 1);
                s.CreateOutbound("100");
                s.Answer(DialogResult.OK);
                s.ClickTile("tcOutbound", 0);
                // Exit closes the form, so Run returns and the stored run can be read from the
                // Core file.
                s.Menu("Exit");
            });
            Assert.Equal("Paused", station.LastRun.Status);
            Assert.Equal("/10001/", station.LastRun.InboundUnits);
            // Units are stored as slash-wrapped lists: inbound ticket 10001 and outbound unit 1.
            Assert.Equal("/1/", station.LastRun.OutboundUnits);

            // A second Run on the same Station builds a new form over the same Core file, so it
            // has to read the paused run back.
            station.Run(s =>
            {
                s.Started();
                Assert.Equal("Resume Production", s.Get<Button>("btnStartProductionRun").Text);
                s.Processing();
                Assert.Equal("Production Run: 1", s.Get<Label>("lblProductionRun").Text);
                // The inbound ticket comes back padded to six digits, as 010001.
                Assert.Equal(new[] { "010001" }, s.Tiles("tgInbound").Select(t => Station.Text(t, 0)));
                // 400 LF less the 100 LF printed before the pause leaves 300 LF.
                Assert.Equal("300 LF", Station.Text(s.Tiles("tgInbound")[0], 1));
                Assert.Equal(new[] { "000001" }, s.Tiles("tgOutbound").Select(t => Station.Text(t, 0)));
                // The printed outbound unit comes back checked.
                Assert.True(s.Tiles("tgOutbound")[0].Checked);
            });
        }

        [Fact]
        public void ScansShowKnownUnitsSaveUnknownOnesAndRefuseBadOrRepeatedBarcodes()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Processing();
                s.Scan("10001", () => s.Tiles("tgInbound").Count == 1);
                Assert.Equal("400 LF", Station.Text(s.Tiles("tgInbound")[0], 1));
                Assert.Equal(400, s.Get<int>("MaterialAmtLeft"));
                // The 400 LF of 10001 shows on the tile, in MaterialAmtLeft and in the label.
                Assert.Equal("Material UU left: 400 LF", s.Get<Label>("lblUMAvailable").Text);

                s.Answer(DialogResult.OK);
                s.Scan("12ab5", () => s.Dialogs.Count == 1);
                // "12ab5" holds letters and is refused. The OK is queued first, and the scan
                // counts as taken once that answer is recorded.
                Assert.StartsWith("Invalid Barcode!", s.Dialogs[0]);

                s.Answer(DialogResult.OK);
                s.Scan("10001", () => s.Dialogs.Count == 2);
                Assert.StartsWith("Invalid Barcode!", s.Dialogs[1]);
                // A second scan of 10001 is refused the same way and adds no tile.
                Assert.Single(s.Tiles("tgInbound"));

                // An unknown ticket opens a dialog; the answer types the number into its first
                // text box and confirms it.
                s.Answer(f => Station.Type(f, 0, "55555")).Answer(DialogResult.OK);
                s.Scan("55555", () => s.Tiles("tgInbound").Count == 2);
                // The saved unit has no material yet, so its tile reads 0 LF.
                Assert.Equal("0 LF", Station.Text(s.Tiles("tgInbound")[1], 1));
                CoreUnitMasterResponse saved = null;
                s.Core.UnitMaster_GetByInboundAndOutboundUnit(55555, 55555, ref saved);
                // The new unit is saved under the station's machine center.
                Assert.Equal("MC_Races", saved.UnitMasterList.Single().MachineCenter);
            });

            // MC_Resaw takes BF: a unit kept in LF counts with its ticket's BF
            using Station resaw = Station.Settings("MC_Resaw");
            resaw.Run(s =>
            {
                s.Processing();
                s.Scan("10001", () => s.Tiles("tgInbound").Count == 1);
                Assert.Equal("200 BF", Station.Text(s.Tiles("tgInbound")[0], 1));
                Assert.Equal(200, s.Get<int>("MaterialAmtLeft"));
            });
        }

        [Fact]
        public void ClickingAnInboundTileRemovesTheUnitOnceConfirmed()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Processing();
                s.Scan("10001", () => s.Tiles("tgInbound").Count == 1);
                s.Scan("10002", () => s.Tiles("tgInbound").Count == 2);
                s.Answer(DialogResult.No);
                // Answering No keeps both tiles; only Yes removes one.
                s.ClickTile("tcInbound", 0);
                Assert.Equal(2, s.Tiles("tgInbound").Count);
                s.Answer(DialogResult.Yes);
                s.ClickTile("tcInbound", 0);
                Assert.Equal(new[] { "10002" }, s.Tiles("tgInbound").Select(t => Station.Text(t, 0)));
                // With 10001 removed, the 250 left belong wholly to 10002.
                Assert.Equal(250, s.Get<int>("MaterialAmtLeft"));
            });
        }

        [Fact]
        public void EndingTheRunStoresItCompleteShowsTheSummaryAndTheNextStartBeginsANewRun()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Processing();
                // The run is ended without any scan, so every total in the summary is zero.
                s.Get<Button>("btnEndProdRun").PerformClick();
                Assert.Equal("Summary", s.State);
                Assert.Equal("Complete", station.LastRun.Status);
                Assert.NotNull(station.LastRun.CloseDate);
                // Each summary row is keyed by its first cell, the caption, and holds its value in
                // the second.
                var rows = s.Get<DataGridView>("dgvSummary").Rows.Cast<DataGridViewRow>().ToDictionary(r => r.Cells[0].Value.ToString(), r => r.Cells[1].Value.ToString());
                Assert.Equal("1", rows["Prod Run"]);
                Assert.Equal("0", rows["Total LF used"]);
                // With no LF used, the yield shows as 0%.
                Assert.Equal("0%", rows["Yield"]);

                s.Get<Button>("btnStartProductionRun").PerformClick();
                // The next start shows the label "Production Run: P2".
                Assert.Equal("Production Run: P2", s.Get<Label>("lblProductionRun").Text);
            });
        }
    }
}
