// Stand-in for the maker's USB barcode scanner engine (NorthernApex.Zebra.BarcodeEngine); scanners are devices.
// It listens on 127.0.0.1:9200: each TCP client is one connected scanner, each line it sends one barcode read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace NorthernApex.Zebra.BarcodeEngine
{
    public class ScannerEngine
    {
        private const int Port = 9200;

        private readonly List<string> scanners = new List<string>();
        private TcpListener listener;
        private bool repeating;

        public event Action<string> BarcodeRead;
        public event Action ScannersChanged;

        public List<string> ConnectedScanners
        {
            get { lock (scanners) { return new List<string>(scanners); } }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Scanner listener" }.Start();
        }

        public void Stop() => listener?.Stop();

        // From now on each barcode read is also typed into the focused window, as a scanner in keyboard mode does.
        public void StartRepeater()
        {
            if (!repeating)
            {
                repeating = true;
                BarcodeRead += barcode => SendKeys.SendWait(barcode + "{ENTER}");
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Read(client)) { IsBackground = true, Name = "Scanner" }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Read(TcpClient client)
        {
            string name = client.Client.RemoteEndPoint.ToString();
            Changed(() => scanners.Add(name));
            try
            {
                using (var reader = new StreamReader(client.GetStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().Length > 0)
                        {
                            BarcodeRead?.Invoke(line.Trim());
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            client.Close();
            Changed(() => scanners.Remove(name));
        }

        private void Changed(Action change)
        {
            lock (scanners)
            {
                change();
            }
            ScannersChanged?.Invoke();
        }
    }
}
