/*
 * Keeps the station's settings in one shared object that is loaded from an XML file beside the
 * program and saved back over it. App.Configuration reads the file once, when App is first used.
 * Forms change that same instance and then call Write, so each change reaches the whole program
 * and is saved with all the other settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace GalriTec.Velvalin.UnitMaster
{
    // The station's settings, kept in UnitMaster.config.xml beside the program.
    public class AppSettings
    {
        public static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnitMaster.config.xml");

        public string MachineCenter { get; set; } = "";
        public string AllowedMachineCenters { get; set; } = "";
        public string MachineID { get; set; } = "";
        // SHA-256 of the options password
        public string InstalledResourceCode { get; set; } = "";
        public string Printer_IP_Address { get; set; } = "127.0.0.1";
        public bool BarcodeRepeaterEnabled { get; set; }
        public bool VerboseLoggingEnabled { get; set; }
        // the Core data file, relative to the program's folder
        public string CoreConnection { get; set; } = "CoreData.xml";
        public Rectangle Bounds { get; set; }
        public FormWindowState WindowState { get; set; }
        public DateTime Previous_Time_Interval { get; set; }

        public static AppSettings Read()
        {
            // A missing file gives the default values; a file that is present but can't be read
            // makes the deserializer throw instead.
            if (!File.Exists(FileName))
            {
                return new AppSettings();
            }
            using (var stream = File.OpenRead(FileName))
            {
                return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream);
            }
        }

        public void Write()
        {
            // File.Create truncates an existing file, so every save replaces all of the stored
            // settings with this object's current values.
            using (var stream = File.Create(FileName))
            {
                new XmlSerializer(typeof(AppSettings)).Serialize(stream, this);
            }
        }
    }

    public static class App
    {
        public static AppSettings Configuration { get; set; } = AppSettings.Read();
    }
}
