// Stand-in for the maker's Zebra label printer library (NorthernApex.Zebra); the printer is a device.
// PrinterControl connects by TCP to the configured address on port 9100, the printer's raw port, keeps trying
// while disconnected, reports its state, and writes each label format sent to it to the socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace NorthernApex.Zebra
{
    public class ZebraConfig
    {
        // usb: whether the printer is on USB; here it is always reached over the network
        public ZebraConfig(string ipAddress, bool usb)
        {
            IpAddress = ipAddress;
        }

        public string IpAddress { get; }
    }

    public class PrinterControl
    {
        private const int Port = 9100;

        public enum CtrlState { Initializing, Stopped, Faulted, Idle, PrintingLabel }

        public delegate void ConnectionStatusChangedDelegate(PrinterControl printer, bool connected);
        public delegate void LabelPrintedDelegate(PrinterControl printer, bool success, string labelNum);
        public delegate void PrintQueueEmptyDelegate(PrinterControl printer);
        public delegate void StatusChangeDelegate(PrinterControl printer, CtrlState state);

        public event ConnectionStatusChangedDelegate ConnectionStatusChanged;
        public event LabelPrintedDelegate LabelPrinted;
        public event PrintQueueEmptyDelegate PrintQueueEmpty;
        public event StatusChangeDelegate StatusChange;

        private readonly ZebraConfig config;
        private readonly Queue<string> queue = new Queue<string>();
        private Thread worker;
        private volatile bool stopping, stopNow;
        private TcpClient client;
        private Timer shutdownTimer;

        public PrinterControl(ZebraConfig config)
        {
            this.config = config;
        }

        public bool IsConnected { get; private set; }
        public bool IsRunning => worker != null && worker.IsAlive;
        public string PrinterSerialNbr { get; private set; } = "";
        public string PrinterMAC { get; private set; } = "";

        public void Start()
        {
            StatusChange?.Invoke(this, CtrlState.Initializing);
            worker = new Thread(Run) { IsBackground = true, Name = "Zebra " + config.IpAddress };
            worker.Start();
        }

        public void SendLabelFormat(string format)
        {
            lock (queue)
            {
                queue.Enqueue(format);
            }
        }

        // Stops once the queued labels are sent, or after the wait at the latest.
        public void ShutdownWithWait(int milliseconds)
        {
            stopping = true;
            shutdownTimer = new Timer(_ => stopNow = true, null, milliseconds, Timeout.Infinite);
        }

        public bool WaitForShutdown(int milliseconds) => worker == null || worker.Join(milliseconds);

        public void Shutdown()
        {
            stopNow = true;
            client?.Close();
        }

        private void Run()
        {
            while (!stopNow)
            {
                if (!IsConnected && !stopping)
                {
                    Connect();
                }
                else if (IsConnected && client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
                {
                    Disconnected();
                }
                else if (!SendQueued() && stopping)
                {
                    break;
                }
                Thread.Sleep(IsConnected ? 100 : 1000);
            }
            client?.Close();
            SetConnected(false);
            StatusChange?.Invoke(this, CtrlState.Stopped);
        }

        private void Connect()
        {
            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(config.IpAddress, Port).Wait(2000))
                {
                    throw new IOException("Connection timed out");
                }
                client = tcp;
                PrinterSerialNbr = GetVar("device.unique_id");
                PrinterMAC = GetVar("internal_wired.mac_addr");
                SetConnected(true);
                StatusChange?.Invoke(this, CtrlState.Idle);
            }
            catch (Exception)
            {
                tcp.Close();
            }
        }

        // Asks the printer for a setting (SGD getvar); the answer is the quoted value, empty when none comes within a second.
        private string GetVar(string name)
        {
            byte[] request = Encoding.ASCII.GetBytes($"! U1 getvar \"{name}\"\r\n");
            client.GetStream().Write(request, 0, request.Length);
            if (!client.Client.Poll(1000000, SelectMode.SelectRead) || client.Available == 0)
            {
                return "";
            }
            var buffer = new byte[256];
            int read = client.GetStream().Read(buffer, 0, buffer.Length);
            return Encoding.ASCII.GetString(buffer, 0, read).Trim().Trim('"');
        }

        // Sends what is queued; answers whether anything was.
        private bool SendQueued()
        {
            bool sent = false;
            while (IsConnected)
            {
                string format;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        break;
                    }
                    format = queue.Peek();
                }
                StatusChange?.Invoke(this, CtrlState.PrintingLabel);
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(format);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                    Disconnected();
                    return sent;
                }
                lock (queue)
                {
                    queue.Dequeue();
                }
                sent = true;
                LabelPrinted?.Invoke(this, true, Regex.Match(format, @"\^FD([^\^]*)").Groups[1].Value);
                StatusChange?.Invoke(this, CtrlState.Idle);
            }
            if (sent)
            {
                PrintQueueEmpty?.Invoke(this);
            }
            return sent;
        }

        private void Disconnected()
        {
            client.Close();
            SetConnected(false);
            StatusChange?.Invoke(this, CtrlState.Stopped);
        }

        private void SetConnected(bool connected)
        {
            if (IsConnected != connected)
            {
                IsConnected = connected;
                ConnectionStatusChanged?.Invoke(this, connected);
            }
        }
    }
}
