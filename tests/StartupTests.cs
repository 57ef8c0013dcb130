/*
 * Checks what the form does at start and at exit. Without a Core file it stays in Startup and
 * shows a warning, until a file appears. Its status labels follow scanner connections on port 9200
 * and the Printer on port 9100. Exit stores the run as Paused and saves the window settings.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriTec.Velvalin.UnitMaster;
using NorthernApex.Velvalin.Core;
using Xunit;

namespace UnitMaster.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartWaitsForCoreThenOffersStartProduction()
        {
            using Station station = Station.Settings(withCore: false);
            station.Run(s =>
            {
                s.Until(() => s.Get<Timer>("tmrStatus").Enabled, "status timer");
                // Blocking for 1.5 s and then pumping messages lets the form work its pending
                // timer messages while the file is still missing; the state must still be Startup.
                System.Threading.Thread.Sleep(1500);
                Application.DoEvents();
                Assert.Equal("Startup", s.State);
                Assert.True(s.Get<Label>("lblCoreWaitWarning").Visible);

                // Copying the sample file while the form runs must let it leave Startup within
                // Started's 10 s wait.
                File.Copy(Station.SampleCore, s.CoreFile);
                s.Started();
                Assert.True(s.Get<Button>("btnStartProductionRun").Visible);
                Assert.Equal("Start Production", s.Get<Button>("btnStartProductionRun").Text);
                Assert.Equal("Production Run: 1", s.Get<Label>("lblProductionRun").Text);
            });
        }

        [Fact]
        public void StatusIndicatorsFollowScannersAndPrinter()
        {
            using Station station = Station.Settings();
            // The Printer listens before Run, so the label printer can connect at start.
            using (var printer = new Printer())
            {
                station.Run(s =>
                {
                    Label printerStatus = s.Get<Label>("lblPrinterStatus"), scanners = s.Get<Label>("lblBarcodeStatus");
                    // "Disconnected" does not end with capital-C "Connected", and the colour must
                    // also not be red.
                    s.Until(() => printerStatus.Text.EndsWith("Connected") && printerStatus.BackColor != System.Drawing.Color.Red, "printer connected");
                    Assert.Equal("No Scanners", scanners.Text);
                    // A direct connection to the scanner port, closed at the end of the block.
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", 9200))
                    {
                        s.Until(() => scanners.Text == "Scanners Connected", "scanner connected");
                    }
                    s.Until(() => scanners.Text == "No Scanners", "scanner gone");
                    // Disposing the Printer closes its listener and connection while the form
                    // runs, and the printer label must turn to Disconnected.
                    printer.Dispose();
                    s.Until(() => printerStatus.Text.EndsWith("Disconnected"), "printer gone");
                });
            }
        }

        [Fact]
        public void ExitStoresTheRunAsPausedAndSavesTheWindowState()
        {
            using Station station = Station.Settings();
            station.Run(s =>
            {
                s.Started();
                s.Menu("Exit");
                // After Exit the form is either disposed or hidden.
                Assert.True(s.Form.IsDisposed || !s.Form.Visible);
            });
            Assert.Equal("Paused", station.LastRun.Status);
            Assert.Equal(FormWindowState.Normal, AppSettings.Read().WindowState);
            // Run has returned, so these checks read what the closed form stored in the Core data
            // and in the saved settings.
            Assert.NotEqual(default, AppSettings.Read().Previous_Time_Interval);
        }
    }
}
