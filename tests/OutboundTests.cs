/*
 * Checks outbound units built from the material of scanned inbound units. It covers how they are
 * created and queued, and what printing does: it numbers the ticket, records it in the Core data,
 * sends ZPL to the printer and uses up inbound material. It also covers what removing a tile
 * undoes. The printing test opens a Printer on port 9100 before Run, so the form's label printer
 * has a socket to connect to. It then reads from that socket what was sent.
 */
using System.Linq;
using System.Windows.Forms;
using NorthernApex.Velvalin.Core;
using Xunit;

namespace UnitMaster.Tests
{
    public class OutboundTests
    {
        [Fact]
        public void CreateOutboundTakesTheRunsMaterialAndUseRemainingTakesAllThatIsLeft()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Processing();
                // Unit 10001 holds 400 LF, as the production run tests assert.
                s.Scan("10001", () => s.Tiles("tgInbound").Count == 1);
                s.CreateOutbound("150");
                // The new tile's Tag is the label record, tagged OUT and carrying the species,
                // grade, size and vendor of the scanned material.
                var label = (VelvalinLabel)s.Tiles("tgOutbound")[0].Tag;
                Assert.Equal(new[] { "OUT", "Red Oak", "FAS", "4/4", "6", "Hardwood Supply" }, new[] { label.Direction, label.Species, label.Grade, label.Thickness, label.Width, label.Vendor });
                // Element 0 holds the ticket number, empty until printed, and element 1 the
                // amount.
                Assert.Equal(new[] { "", "150 LF" }, s.Tiles("tgOutbound")[0].Elements.Select(e => e.Text));

                s.Get<Button>("btnUseRemaining").PerformClick();
                // Use Remaining gives the full 400 LF, because the unprinted 150 LF unit has not
                // used up any material yet.
                Assert.Equal("400 LF", Station.Text(s.Tiles("tgOutbound")[1], 1));
                // Both unprinted units wait in the print queue.
                Assert.Equal(2, s.Get<System.Collections.IList>("PrintQueue").Count);
            });
        }

        [Fact]
        public void PrintingNumbersTheTicketRecordsItInCoreSendsItsZplAndConsumesTheInboundMaterial()
        {
            using Station station = Station.Settings();
            using var printer = new Printer();
            station.Run(s =>
            {
                s.Processing();
                s.Scan("10001", () => s.Tiles("tgInbound").Count == 1);
                // The ticket is scanned with leading zeros, yet the Core data is queried below as
                // 4321.
                s.Scan("004321", () => s.Tiles("tgInbound").Count == 2);
                s.CreateOutbound("500");
                // Queued ahead of the click, this OK confirms the print dialog that clicking the
                // tile opens.
                s.Answer(DialogResult.OK);
                s.ClickTile("tcOutbound", 0);

                // The first printed unit gets ticket 000001 and a checked tile.
                Assert.Equal("000001", Station.Text(s.Tiles("tgOutbound")[0], 0));
                Assert.True(s.Tiles("tgOutbound")[0].Checked);
                // Trace: the 500 LF takes all 400 from 10001, leaving 0, then 100 from the second
                // unit; 200 left means it held 300.
                Assert.Equal(new[] { "0 LF", "200 LF" }, s.Tiles("tgInbound").Select(t => Station.Text(t, 1)));
                Assert.Equal(200, s.Get<int>("MaterialAmtLeft"));
                Assert.Equal(500.0, s.Get<double>("TotalOutput"));
                CoreTicketLogResponse ticket = null;
                Assert.True(s.Core.TicketLog_GetByLabelNum("000001", ref ticket));
                CoreUnitMasterResponse units = null;
                s.Core.UnitMaster_GetByInboundAndOutboundUnit(4321, 4321, ref units);
                // The row whose inbound and outbound unit are both 4321 keeps the 200 LF still
                // unused.
                Assert.Equal(200, units.UnitMasterList.Single().UnusedMaterialAmt);
                s.Core.UnitMaster_GetByInboundAndOutboundUnit(10001, 1, ref units);
                // Exactly one row links inbound unit 10001 to outbound unit 1.
                Assert.Single(units.UnitMasterList);
                // ^XZ closes a ZPL format, so waiting for it waits for the complete label before
                // its fields are checked.
                s.Until(() => printer.Received.Contains("^XZ"), "label at the printer");
                Assert.Contains("^BCN,120,Y,N,N^FD000001^FS", printer.Received);
                Assert.Contains("^FDSpecies: Maple^FS", printer.Received);
                Assert.Contains("^FDLF: 500^FS", printer.Received);

                s.CreateOutbound("50");
                s.Answer(DialogResult.OK);
                s.ClickTile("tcOutbound", 1);
                // The second printed unit is numbered 000002, on tile 1.
                Assert.Equal("000002", Station.Text(s.Tiles("tgOutbound")[1], 0));

                s.Answer(DialogResult.OK);
                s.ClickTile("tcOutbound", 0);
                // Clicking the printed tile again with OK sends it once more. Split without
                // options yields one more piece than there are matches, so 3 pieces means
                // "^FD000001^FS" has arrived twice.
                s.Until(() => printer.Received.Split(new[] { "^FD000001^FS" }, 0).Length == 3, "reprint at the printer");
            });
        }

        [Fact]
        public void RemovingOutboundUnitsTakesTheirTileQueueEntryAndPrintedOutput()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Processing();
                s.Scan("10003", () => s.Tiles("tgInbound").Count == 1);
                s.CreateOutbound("50");
                s.CreateOutbound("100");
                // Abort on the tile's dialog removes the unit; here that is the first, unprinted
                // 50 LF one.
                s.Answer(DialogResult.Abort);
                s.ClickTile("tcOutbound", 0);
                // The 100 LF unit has moved to index 0 and is the print queue's only entry, as the
                // very same object.
                Assert.Same(s.Tiles("tgOutbound")[0].Tag, Assert.Single(s.Get<System.Collections.IList>("PrintQueue")));
                s.CreateOutbound("200");
                s.Answer(DialogResult.OK);
                s.ClickTile("tcOutbound", 1);
                // Only the printed 200 LF counts toward the total; the unprinted 100 LF does not.
                Assert.Equal(200.0, s.Get<double>("TotalOutput"));

                s.Answer(DialogResult.Abort);
                s.ClickTile("tcOutbound", 0);
                Assert.Empty(s.Get<System.Collections.IList>("PrintQueue"));
                // Removing the unprinted unit at index 0 empties the queue and leaves only the
                // printed ticket.
                Assert.Equal(new[] { "000001" }, s.Tiles("tgOutbound").Select(t => Station.Text(t, 0)));

                s.Answer(DialogResult.Abort);
                s.ClickTile("tcOutbound", 0);
                Assert.Empty(s.Tiles("tgOutbound"));
                Assert.Equal(0.0, s.Get<double>("TotalOutput"));
                // Removing the printed unit as well brings the total back to 0 and the heading
                // back to plain "Outbound Units".
                Assert.Equal("Outbound Units", s.Get<Label>("lblOutboundUnits").Text);
            });
        }
    }
}
