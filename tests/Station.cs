/*
 * Gives each test a running form and the means to drive it. Settings replaces the static
 * configuration and copies the sample Core data file. Run creates the form on its own STA thread
 * and runs the test on that thread once the form is shown, blocking until the form closes. While
 * the test clicks, a form timer answers modal dialogs from a queue, so answers must be queued
 * before the click that opens them. Private fields of the form are reached by reflection, and
 * barcodes go out through port 9200. Tests run one at a time, since they share fixed ports and the
 * static configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using GalriTec.Velvalin.UnitMaster;
using NorthernApex.Velvalin.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnitMaster.Tests
{
    // One station as the program starts it: FrmMain on its own UI thread, a temporary Core data file,
    // a printer listening on 127.0.0.1:9100, and the answers to the dialogs it will show.
    internal sealed class Station : IDisposable
    {
        /// <summary>
        /// The sample Core data file next to the test assembly, copied for each station.
        /// </summary>
        public static readonly string SampleCore = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreData.xml");
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        /// <summary>
        /// One entry per answer given, not per dialog: a dialog typed into and then confirmed
        /// appears twice.
        /// </summary>
        private readonly List<string> dialogs = new List<string>();
        /// <summary>
        /// Opened by the first Scan and closed by Run when the test ends.
        /// </summary>
        private TcpClient scanner;

        public FrmMain Form { get; private set; }
        /// <summary>
        /// A fresh file name per station, removed by Dispose.
        /// </summary>
        public string CoreFile { get; } = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid() + ".xml");
        /// <summary>
        /// Each access builds a new client over the station's file.
        /// </summary>
        public CoreClient Core => new CoreClient(CoreFile);
        public IReadOnlyList<string> Dialogs => dialogs;

        public static Station Settings(string machineCenter = "MC_Races", bool withCore = true)
        {
            var station = new Station();
            // MachineID must stay "T1", because LastRun queries for that machine by name.
            App.Configuration = new AppSettings { CoreConnection = station.CoreFile, MachineCenter = machineCenter, AllowedMachineCenters = "MC_Races,MC_Packing", MachineID = "T1" };
            if (withCore)
            {
                File.Copy(SampleCore, station.CoreFile);
            }
            return station;
        }

        // Runs the program's form on a UI thread of its own, and the test once it is shown.
        public void Run(Action<Station> test)
        {
            // Written on the form's thread and read only after Join, which makes the write visible
            // here.
            Exception failure = null;
            var thread = new Thread(() =>
            {
                Form = new FrmMain();
                // A Windows Forms timer ticks on this thread even while a modal dialog runs its
                // own message loop, so it can answer the dialog that the test's click is waiting
                // on.
                var answerer = new System.Windows.Forms.Timer { Interval = 100 };
                answerer.Tick += (s, e) => AnswerDialog();
                answerer.Start();
                // BeginInvoke postpones the test until the Shown handlers have returned and the
                // message loop is running. The test then runs on the UI thread, where any click
                // that opens a modal dialog returns only after the timer answers it.
                Form.Shown += (s, e) => Form.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        test(this);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    scanner?.Close();
                    // The test may have closed the form already, for instance through the Exit
                    // menu item.
                    if (!Form.IsDisposed)
                    {
                        Form.Close();
                    }
                }));
                // Application.Run returns once the form closes, which ends the thread that Run
                // joins.
                Application.Run(Form);
                answerer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                // The failure goes out with its own message and stays inside as the inner
                // exception, keeping its stack trace.
                throw new Exception(failure.Message, failure);
            }
        }

        public void Dispose() => File.Delete(CoreFile);

        public ProductionRunMaster LastRun
        {
            get
            {
                CoreProductionRunMasterResponse runs = null;
                Core.ProductionRunMaster_GetByMachineCenterAndMachineID(App.Configuration.MachineCenter, "T1", ref runs);
                // First throws when the machine has no run stored.
                return runs.ProductionRunList.First();
            }
        }

        private void AnswerDialog()
        {
            // Takes the first visible modal form other than the main one. If no answer is queued,
            // the dialog stays open, and the call that opened it does not return.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && f.Modal);
            if (dialog != null && answers.Count > 0)
            {
                // Recorded before answering, so the entry shows the dialog's title and control
                // texts as they were first seen.
                dialogs.Add(dialog.Text + ": " + string.Join(" ", dialog.Controls.Cast<Control>().Select(c => c.Text)));
                answers.Dequeue()(dialog);
            }
        }

        // Answers the next dialog shown, in the order queued.
        public Station Answer(Action<Form> answer)
        {
            answers.Enqueue(answer);
            return this;
        }

        // Presses the dialog's button for the result, as the operator does.
        public Station Answer(DialogResult result) => Answer(f =>
        {
            // The search covers nested controls. When no button carries the result, setting the
            // result on the form closes the modal dialog just the same.
            Button button = Flatten(f).OfType<Button>().FirstOrDefault(b => b.DialogResult == result);
            if (button != null)
            {
                button.PerformClick();
            }
            else
            {
                f.DialogResult = result;
            }
        });

        /// <summary>
        /// The index counts text boxes depth-first among the dialog's controls, and ElementAt
        /// throws when there are fewer; CreateOutbound, for one, types into index 5, the sixth.
        /// </summary>
        public static void Type(Form dialog, int index, string text) => dialog.Controls.Cast<Control>().SelectMany(Flatten).OfType<TextBox>().ElementAt(index).Text = text;

        /// <summary>
        /// Yields the control first, then all its descendants, depth-first.
        /// </summary>
        private static IEnumerable<Control> Flatten(Control control) => new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Flatten));

        public void Until(Func<bool> condition, string what, int milliseconds = 10000)
        {
            // The condition is checked first, so a true condition returns at once. Otherwise it
            // polls every 20 ms and pumps messages, because the test holds the UI thread the form
            // needs. Only the sleeps are counted: the default 10000 ms allows up to 500 polls, and
            // the real wait can run longer.
            for (int waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < milliseconds, "Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Reads a private instance field of the form. A missing name fails on null, and a value
        /// field such as an int is unboxed by the cast.
        /// </summary>
        public T Get<T>(string field) => (T)typeof(FrmMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public object Call(string method, params object[] args) => typeof(FrmMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(Form, args);

        /// <summary>
        /// The current state is compared by its text, such as "Processing".
        /// </summary>
        public string State => Get<object>("currentState").ToString();

        public Station Started()
        {
            // Waits up to the default 10 s for the form to be ready for a production run.
            Until(() => State == "WaitingForProductionRun", "Core");
            return this;
        }

        public Station Processing()
        {
            Started();
            // Needs the start screen, so Started is awaited before the click.
            Get<Button>("btnStartProductionRun").PerformClick();
            Until(() => State == "Processing", "Processing");
            return this;
        }

        // Sends a barcode through the scanner port, as a connected scanner does, and waits until the station took it.
        public void Scan(string barcode, Func<bool> taken)
        {
            if (scanner == null)
            {
                // One connection per station, kept for every scan.
                scanner = new TcpClient("127.0.0.1", 9200);
            }
            // The newline ends the barcode.
            byte[] line = Encoding.ASCII.GetBytes(barcode + "\n");
            scanner.GetStream().Write(line, 0, line.Length);
            Until(taken, "scan of " + barcode);
        }

        // Creates an outbound unit of so many LF through the ticket dialog.
        public void CreateOutbound(string lf)
        {
            // Queued ahead of the click, because the click blocks until the dialog is answered;
            // the sixth text box takes the LF amount.
            Answer(f => Type(f, 5, lf)).Answer(DialogResult.OK);
            Get<Button>("btnCreateOutbound").PerformClick();
        }

        /// <summary>
        /// A snapshot; it does not follow later changes to the group.
        /// </summary>
        public List<TileItem> Tiles(string group) => Get<TileGroup>(group).Items.ToList();

        public static string Text(TileItem tile, int element) => tile.Elements[element].Text;

        // Clicks the tile at an index in a tile control (tiles are 150 x 100, 8 apart).
        public void ClickTile(string control, int index)
        {
            var tiles = Get<TileControl>(control);
            // Each tile takes 158 px across (150 plus 8) and 108 px down (100 plus 8), with at
            // least one column. With a width of 500: 492 / 158 = 3 columns.
            int columns = Math.Max(1, (tiles.Width - 8) / 158);
            // The point lies 20 px inside the tile's corner. Index 4 in 3 columns is column 1, row
            // 1, so x = 8 + 158 + 20 = 186 and y = 8 + 108 + 20 = 136.
            var args = new MouseEventArgs(MouseButtons.Left, 1, 8 + index % columns * 158 + 20, 8 + index / columns * 108 + 20, 0);
            // The control's protected OnMouseClick is called directly, since the test has no real
            // mouse input to send.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tiles, new object[] { args });
        }

        /// <summary>
        /// First throws if no item has that exact text.
        /// </summary>
        public void Menu(string item) => Get<ContextMenuStrip>("cmsMenu").Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
    }

    // A printer on 127.0.0.1:9100 that keeps what it is sent.
    internal sealed class Printer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 9100);
        private readonly StringBuilder received = new StringBuilder();
        private TcpClient client;

        public Printer()
        {
            // Set before Start, so a new Printer can bind port 9100 again right after the previous
            // test's one closed.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            // Serves one connection at a time and reads until the sender closes, then accepts the
            // next, so a printer that reconnects is still heard.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Kept in a field, so Dispose can close the connection being read.
                        using (client = listener.AcceptTcpClient())
                        {
                            var buffer = new byte[4096];
                            int read;
                            while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // The test thread reads Received while this thread appends to it.
                                lock (received)
                                {
                                    received.Append(Encoding.UTF8.GetString(buffer, 0, read));
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public string Received
        {
            // All text received so far, across every connection.
            get { lock (received) { return received.ToString(); } }
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop through its exception. Closing the client
            // drops the connection the form's printer is using.
            listener.Stop();
            client?.Close();
        }
    }
}
