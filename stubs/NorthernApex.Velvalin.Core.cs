// Stand-in for Core, the production server, and the maker's client library for it (NorthernApex.Velvalin.Core).
// Core's tables live in one XML file (see src/CoreData.xml): it is read on each call and written on each change.
// The client reports Core as unreachable while that file is missing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace NorthernApex.Velvalin.Core
{
    public enum ErrorCode { None, NoRecordsFound, NotAvailable }

    public class CoreResponse
    {
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        public ErrorCode ErrCode { get; set; }
    }

    public class CoreMachineCenterResponse : CoreResponse
    {
        public List<MachineCenter> MachineCenterList { get; set; }
    }

    public class CoreProductionRunMasterResponse : CoreResponse
    {
        public List<ProductionRunMaster> ProductionRunList { get; set; }
    }

    public class CoreUnitMasterResponse : CoreResponse
    {
        public List<UnitMaster> UnitMasterList { get; set; }
    }

    public class CoreTicketLogResponse : CoreResponse
    {
        public VelvalinLabel TicketResponse { get; set; }
        public string LabelNum { get; set; }
    }

    // C# forbids a member named like its class, so MachineCenter's own name property is declared here and inherited.
    public abstract class MachineCenterName
    {
        public string MachineCenter { get; set; }
    }

    public class MachineCenter : MachineCenterName
    {
        public string InputQuantityUnit { get; set; }
        public string OutputQuantityUnit { get; set; }
        public bool RunNumberRequired { get; set; }
        public bool MachineIDRequired { get; set; }
        public bool StartTimeRequired { get; set; }
        public bool EndTimeRequired { get; set; }
        public bool ThicknessRequired { get; set; }
        public bool SpeciesRequired { get; set; }
        public bool GradeRequired { get; set; }
        public bool OutputProductRequired { get; set; }
        public bool YieldRequired { get; set; }
    }

    public class ProductionRunMaster
    {
        public string ProdRun { get; set; }
        public string MachineID { get; set; }
        public string MachineCenter { get; set; }
        public string StationName { get; set; }
        public string InboundUnits { get; set; }
        public string OutboundUnits { get; set; }
        public DateTime? OpenDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public string Status { get; set; }
        public string InputMaterial { get; set; }
        public string OutputMaterial { get; set; }
        public string ItemCode { get; set; }
        public int MaterialAmtRequired { get; set; }
        public string MaterialUM { get; set; }
        public string ProductSize { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class UnitMaster
    {
        public UnitMaster()
        {
        }

        public UnitMaster(string prodRun, long inboundUnit, long outboundUnit, decimal materialAmt, string itemCode, int unusedMaterialAmt, string materialUM, string productSize, int pieces, string machineCenter, string stationName, string notes)
        {
            ProdRun = prodRun;
            InboundUnit = inboundUnit.ToString();
            OutboundUnit = outboundUnit.ToString();
            MaterialAmt = materialAmt;
            ItemCode = itemCode;
            UnusedMaterialAmt = unusedMaterialAmt;
            MaterialUM = materialUM;
            ProductSize = productSize;
            Pieces = pieces;
            MachineCenter = machineCenter;
            StationName = stationName;
            Notes = notes;
        }

        public string ProdRun { get; set; }
        public string InboundUnit { get; set; }
        public string OutboundUnit { get; set; }
        public decimal MaterialAmt { get; set; }
        public string ItemCode { get; set; }
        public int UnusedMaterialAmt { get; set; }
        public string MaterialUM { get; set; }
        public string ProductSize { get; set; }
        public int Pieces { get; set; }
        public string MachineCenter { get; set; }
        public string StationName { get; set; }
        public string Notes { get; set; }
    }

    public class FGDetail
    {
        public string LabelNum { get; set; }
    }

    // A ticket: what is printed on a unit's label and kept in the ticket log.
    public class VelvalinLabel
    {
        public string LabelNum { get; set; } = "";
        public string Direction { get; set; }
        public string Species { get; set; }
        public string Grade { get; set; }
        public string Thickness { get; set; }
        public string Width { get; set; }
        public string Vendor { get; set; }
        public string LF { get; set; } = "0";
        public string BF { get; set; } = "0";
        public List<FGDetail> FGDetails { get; set; }
    }

    [XmlRoot("Core")]
    public class CoreData
    {
        public List<MachineCenter> MachineCenters { get; set; } = new List<MachineCenter>();
        public List<ProductionRunMaster> ProductionRuns { get; set; } = new List<ProductionRunMaster>();
        public List<UnitMaster> UnitMasters { get; set; } = new List<UnitMaster>();
        public List<VelvalinLabel> TicketLog { get; set; } = new List<VelvalinLabel>();
    }

    public class CoreClient
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CoreData));
        private static readonly object Sync = new object();
        private readonly string dataFile;

        public CoreClient(string dataFile)
        {
            this.dataFile = dataFile;
        }

        private T Call<T>(Func<CoreData, T> query) where T : CoreResponse, new()
        {
            try
            {
                lock (Sync)
                {
                    if (!File.Exists(dataFile))
                    {
                        return new T { IsError = true, ErrCode = ErrorCode.NotAvailable, ErrMsg = "Core is not available: " + dataFile };
                    }
                    CoreData data;
                    using (var stream = File.OpenRead(dataFile))
                    {
                        data = (CoreData)Serializer.Deserialize(stream);
                    }
                    return query(data);
                }
            }
            catch (Exception ex)
            {
                return new T { IsError = true, ErrCode = ErrorCode.NotAvailable, ErrMsg = ex.Message };
            }
        }

        private static T NotFound<T>(string message) where T : CoreResponse, new() => new T { IsError = true, ErrCode = ErrorCode.NoRecordsFound, ErrMsg = message };

        // Applies a change and writes the file; the change answers an error message or null.
        private bool Change(ref CoreResponse response, Func<CoreData, string> change)
        {
            response = Call(data =>
            {
                string error = change(data);
                if (error != null)
                {
                    return NotFound<CoreResponse>(error);
                }
                using (var stream = File.Create(dataFile))
                {
                    Serializer.Serialize(stream, data);
                }
                return new CoreResponse();
            });
            return !response.IsError;
        }

        public bool MachineCenterInfo_GetAll(ref CoreMachineCenterResponse response)
        {
            response = Call(data => new CoreMachineCenterResponse { MachineCenterList = data.MachineCenters });
            return !response.IsError;
        }

        public bool ProductionRunMaster_GetByMachineCenterAndMachineID(string machineCenter, string machineID, ref CoreProductionRunMasterResponse response)
        {
            response = Call(data => new CoreProductionRunMasterResponse
            {
                // newest first; of two opened at once, the one stored last
                ProductionRunList = data.ProductionRuns.Where(r => r.MachineCenter == machineCenter && r.MachineID == machineID).Reverse().OrderByDescending(r => r.OpenDate).ToList()
            });
            return !response.IsError;
        }

        public bool ProductionRunMaster_Insert(ProductionRunMaster run, ref CoreResponse response)
        {
            return Change(ref response, data => { data.ProductionRuns.Add(run); return null; });
        }

        // Stores the run under its ProdRun, MachineCenter and MachineID, adding it when absent.
        public bool ProductionRunMaster_Update(ProductionRunMaster run, ref CoreResponse response)
        {
            return Change(ref response, data =>
            {
                int index = data.ProductionRuns.FindIndex(r => r.ProdRun == run.ProdRun && r.MachineCenter == run.MachineCenter && r.MachineID == run.MachineID);
                if (index < 0)
                {
                    data.ProductionRuns.Add(run);
                }
                else
                {
                    data.ProductionRuns[index] = run;
                }
                return null;
            });
        }

        public bool UnitMaster_GetByInboundAndOutboundUnit(long inboundUnit, long outboundUnit, ref CoreUnitMasterResponse response)
        {
            response = Call(data => new CoreUnitMasterResponse
            {
                UnitMasterList = data.UnitMasters.Where(u => u.InboundUnit == inboundUnit.ToString() && u.OutboundUnit == outboundUnit.ToString()).ToList()
            });
            return !response.IsError;
        }

        public bool UnitMaster_Insert(UnitMaster unit, ref CoreResponse response)
        {
            return Change(ref response, data => { data.UnitMasters.Add(unit); return null; });
        }

        public bool UnitMaster_Update(UnitMaster unit, ref CoreResponse response)
        {
            return Change(ref response, data =>
            {
                int index = data.UnitMasters.FindIndex(u => u.InboundUnit == unit.InboundUnit && u.OutboundUnit == unit.OutboundUnit);
                if (index < 0)
                {
                    return $"Unit {unit.InboundUnit}/{unit.OutboundUnit} not found";
                }
                data.UnitMasters[index] = unit;
                return null;
            });
        }

        public bool TicketLog_Insert(VelvalinLabel label, ref CoreResponse response)
        {
            return Change(ref response, data => { data.TicketLog.Add(label); return null; });
        }

        public bool TicketLog_GetByLabelNum(string labelNum, ref CoreTicketLogResponse response)
        {
            response = Call(data =>
            {
                VelvalinLabel ticket = data.TicketLog.FirstOrDefault(t => t.LabelNum == labelNum);
                return ticket == null ? NotFound<CoreTicketLogResponse>($"Ticket {labelNum} not found") : new CoreTicketLogResponse { TicketResponse = ticket, LabelNum = ticket.LabelNum };
            });
            return !response.IsError;
        }

        public bool TicketLog_GetHighestLabelNum(string direction, ref CoreTicketLogResponse response)
        {
            response = Call(data =>
            {
                VelvalinLabel highest = data.TicketLog.Where(t => t.Direction == direction && long.TryParse(t.LabelNum, out _)).OrderByDescending(t => long.Parse(t.LabelNum)).FirstOrDefault();
                return highest == null ? NotFound<CoreTicketLogResponse>($"No {direction} tickets") : new CoreTicketLogResponse { TicketResponse = highest, LabelNum = highest.LabelNum };
            });
            return !response.IsError;
        }
    }
}
