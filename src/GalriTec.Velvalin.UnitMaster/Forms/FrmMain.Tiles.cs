/*
 * Runs the main window's lifecycle and keeps two tile lists: inbound material units and outbound
 * labels. On load it picks the file log level, restores the window, starts with empty unit and
 * label lists, and enters the startup state. On close it writes the production run's unit and
 * label lists to the core service, then stops the timers and the printer. Material use flows from
 * ConsumeMaterial through SaveUnitMaster, which saves each changed UnitMaster to the core and then
 * rewrites its inbound tile. The tile methods keep InboundCount, OutboundCount, MaterialAmtLeft
 * and TotalOutput in step with the count and amount labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using DevExpress.XtraEditors;
using NorthernApex.Velvalin.Core;
using NorthernApex.Logger;
using NorthernApex.Windows.Forms;
using NorthernApex.Zebra;

namespace GalriTec.Velvalin.UnitMaster
{
    public partial class FrmMain : Form
    {
        protected override void OnLoad(EventArgs e)
        {
            // The file logger is chosen before anything else runs, so messages from later startup
            // steps are written at the chosen level: Debug when verbose logging is on, otherwise
            // Warning and above.
            if (App.Configuration.VerboseLoggingEnabled)
            {
                AppLogger.Add(new FileLogger(LogLevel.Debug));
            }
            else
            {
                AppLogger.Add(new FileLogger(LogLevel.Warning));
            }
            base.OnLoad(e);
            // Restores the saved window state; OnFormClosed writes it back with SaveWindowState.
            RestoreWindowState();

            // Both lists start empty here, so SaveProductionRun and the tile methods find them
            // non-null after load.
            UnitMasters = new List<NorthernApex.Velvalin.Core.UnitMaster>();
            PrintedLabelNums = new List<string>();

            try
            {
                ActivityLogger.Log("Form Load Event");
                // Startup state errors are logged with the message and full exception text, and
                // loading carries on.
                ChangeState(SysState.Startup);
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.Error, "FrmMain.Load()", new object[] { ex.Message + Constants.vbCrLf + ex.ToString() });
            }
        }

        /// <summary>
        /// Builds slash-delimited lists of inbound units and printed labels and writes them to the
        /// current production run with status "Paused". Both lists are empty strings when their
        /// collection is null or empty.
        /// </summary>
        private void SaveProductionRun()
        {
            string InboundUnits = "";
            string OutboundUnits = "";

            if (UnitMasters is not null)
            {
                if (UnitMasters.Count > 0)
                {
                    string unitList = "";
                    foreach (NorthernApex.Velvalin.Core.UnitMaster item in UnitMasters)
                    {
                        // Leading zeros are dropped from each unit number. For example, units
                        // "00012" and "034" build "/12/34", and the trailing slash added below
                        // makes "/12/34/".
                        unitList = unitList + "/" + item.InboundUnit.ToString().TrimStart('0');
                    }

                    InboundUnits = unitList + "/";
                }
                else
                {
                    InboundUnits = "";
                }
            }

            if (PrintedLabelNums is not null)
            {
                if (PrintedLabelNums.Count > 0)
                {
                    string labelList = "";
                    foreach (string item in PrintedLabelNums)
                    {
                        labelList = labelList + "/" + item.ToString().TrimStart('0');
                    }

                    OutboundUnits = labelList + "/";
                }
                else
                {
                    OutboundUnits = "";
                }
            }

            // Update Production Run 
            if (isCoreConnected & CurrentProductionRun is not null)
            {
                CurrentProductionRun.InboundUnits = InboundUnits;
                CurrentProductionRun.OutboundUnits = OutboundUnits;
                CurrentProductionRun.Status = "Paused";
                CurrentProductionRun.TimeStamp = DateTime.Now;

                CoreResponse UnloadResp = default;
                // Failures are reported with a message box but do not stop the steps that follow.
                coreClient.ProductionRunMaster_Update(CurrentProductionRun, ref UnloadResp);
                if (UnloadResp.IsError)
                {
                    BigMessageBox.Show(String.Concat("Production Run ", CurrentProductionRun.ProdRun, " update failed for ",
                                       App.Configuration.MachineID, Constants.vbCrLf,
                                       UnloadResp.ErrMsg), "Form Unload - Failed",
                                       MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // For runs on MC_Races or MC_Packing, the same record is sent a second time under
                // the other machine center. Both centers therefore get the paused status and unit
                // lists.
                if ((String.Compare(CurrentProductionRun.MachineCenter, "MC_Races", false) == 0) | (String.Compare(CurrentProductionRun.MachineCenter, "MC_Packing", false) == 0))
                {
                    if (String.Compare(CurrentProductionRun.MachineCenter, "MC_Races", false) == 0)
                    {
                        CurrentProductionRun.MachineCenter = "MC_Packing";
                        coreClient.ProductionRunMaster_Update(CurrentProductionRun, ref UnloadResp);
                        if (UnloadResp.IsError)
                        {
                            BigMessageBox.Show(String.Concat("Production Run ", CurrentProductionRun.ProdRun, " update failed for ",
                                               App.Configuration.MachineID, Constants.vbCrLf,
                                               UnloadResp.ErrMsg), "Form Unload - Failed",
                                               MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        // Puts the original machine center back, so later code still sees the
                        // run's own center.
                        CurrentProductionRun.MachineCenter = "MC_Races";
                    }
                    else if (String.Compare(CurrentProductionRun.MachineCenter, "MC_Packing", false) == 0)
                    {
                        CurrentProductionRun.MachineCenter = "MC_Races";
                        coreClient.ProductionRunMaster_Update(CurrentProductionRun, ref UnloadResp);
                        if (UnloadResp.IsError)
                        {
                            BigMessageBox.Show(String.Concat("Production Run ", CurrentProductionRun.ProdRun, " update failed for ",
                                               App.Configuration.MachineID, Constants.vbCrLf,
                                               UnloadResp.ErrMsg), "Form Unload - Failed",
                                               MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        // Puts back MC_Packing after the copy was saved under MC_Races.
                        CurrentProductionRun.MachineCenter = "MC_Packing";
                    }
                }
            }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The production run is saved before the unit master, printer, production run and
            // status timers stop.
            base.OnFormClosing(e);
            SaveProductionRun();

            StopUnitMasterTimer();
            StopPrinter();
            StopProductionRunTimer();
            StopStatusTimer();

            ActivityLogger.Log("Form Closing Event");
            // Kills every VBCSCompiler process whose main window title is empty. Those with a
            // title are left running.
            Process[] processes = Process.GetProcessesByName("VBCSCompiler");
            foreach (Process process in processes)
            {
                if (String.Compare(process.MainWindowTitle, "", false) == 0)
                {
                    process.Kill();
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            SaveWindowState();
        }

        #region JOB TILE METHODS
        /// <summary>
        /// Adds a medium tile with the unit title on top and the description in the middle. It also
        /// shows the inbound labels and raises InboundCount by one.
        /// </summary>
        private void AddInboundTile(string title, string description)
        {
            try
            {
                lblPrevScanUnit.Visible = true;
                lblInboundNone.Visible = false;
                lblUMAvailable.Visible = true;

                TileItem tile = new TileItem();
                tile.ItemSize = TileItemSize.Medium;

                TileItemElement element1 = new TileItemElement() { Text = title, TextAlignment = TileItemContentAlignment.TopCenter };
                TileItemElement element2 = new TileItemElement() { Text = description, TextAlignment = TileItemContentAlignment.MiddleCenter };

                tile.Elements.Add(element1);
                tile.Elements.Add(element2);
                tile.AppearanceItem.Normal.Font = new Font("Lucida Sans Unicode", 11, FontStyle.Regular);
                tgInbound.Items.Add(tile);
                InboundCount += 1;
                lblInboundUnits.Text = "[ " + InboundCount.ToString() + " ]" + " Inbound Units";
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.Error, "AddItem(string item)", new object[] { ex });
            }
        }
        /// <summary>
        /// Rewrites the second element of an inbound tile as the description plus the machine
        /// center's input unit. It adds that element when the tile has only a title. When no tile
        /// is passed, it searches the inbound group by title.
        /// </summary>
        public void UpdateInboundTile(string title, string description, TileItem clickedTile = null)
        {
            // Prepare for component exception
            try
            {
                // Check that clickedTile isn't null
                if (clickedTile is not null)
                {
                    if (clickedTile.Elements.Count > 1)
                    {
                        clickedTile.Elements[1].Text = description + " " + mMachineCenter.InputQuantityUnit;
                    }
                    else
                    {
                        TileItemElement element2 = new TileItemElement() { Text = description + " " + mMachineCenter.InputQuantityUnit, TextAlignment = TileItemContentAlignment.MiddleCenter };
                        // Add the elements to the tile
                        clickedTile.Elements.Add(element2);
                    }
                }
                else
                {
                    // Find the specific tile and update it.
                    foreach (TileItem tile in tgInbound.Items)
                    {
                        // A tile matches when its title equals the given title either as stored or
                        // with leading zeros removed. For example, tile "00012" matches title
                        // "12". The break stops the search at the first match.
                        if (String.Compare(tile.Elements[0].Text.TrimStart('0'), title, false) == 0 | String.Compare(tile.Elements[0].Text, title, false) == 0) // Found it/them - update the description.
                        {
                            // Check that we have two elements, change Bottom one.
                            if (tile.Elements.Count > 1)
                            {
                                tile.Elements[1].Text = description + " " + mMachineCenter.InputQuantityUnit;
                            }
                            else // Only one element, change the description across the tile
                            {
                                TileItemElement element2 = new TileItemElement() { Text = description + " " + mMachineCenter.InputQuantityUnit, TextAlignment = TileItemContentAlignment.MiddleCenter };
                                // Add the elements to the tile
                                tile.Elements.Add(element2);
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.Error, "UpdateItem(string item)", new object[] { ex });
            }
        }
        /// <summary>
        /// Does the same for an outbound tile but adds no unit suffix. It also has no search:
        /// without a tile it raises an exception, which the catch below turns into a log entry.
        /// </summary>
        public void UpdateOutboundTile(string title, string description, TileItem clickedTile = null)
        {
            // Prepare for component exception
            try
            {
                // Check that clickedTile isn't null
                if (clickedTile is not null)
                {
                    if (clickedTile.Elements.Count > 1)
                    {
                        clickedTile.Elements[1].Text = description;
                    }
                    else
                    {
                        TileItemElement element2 = new TileItemElement() { Text = description, TextAlignment = TileItemContentAlignment.MiddleCenter };
                        // Add the elements to the tile
                        clickedTile.Elements.Add(element2);
                    }
                }
                else
                {
                    throw new Exception(string.Format("Outbound checklist doesn't contain an entry for {0}", title));
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.Error, "UpdateItem(string item)", new object[] { ex });
            }
        }
        /// <summary>
        /// Reads the amount from the tile's second element and takes it off MaterialAmtLeft. It
        /// then removes the tile and its UnitMaster record. A tile with only a title element throws
        /// here, is logged, and stays in place.
        /// </summary>
        public void RemoveInboundTile(string title, TileItem clickedTile)
        {
            try
            {
                int sumAmtToDeduct = ExtractNumber(clickedTile.Elements[1].Text);
                // With addTotal false, ConsumeMaterial only lowers the running total and refreshes
                // its label; the unit records are not changed.
                ConsumeMaterial(false, sumAmtToDeduct, clickedTile);

                tgInbound.Items.Remove(clickedTile);
                InboundCount -= 1;

                NorthernApex.Velvalin.Core.UnitMaster removeItem = null;
                foreach (NorthernApex.Velvalin.Core.UnitMaster item in UnitMasters)
                {
                    // If more than one record matches, the last one found is removed. If none
                    // matches, Remove gets null and the list stays as it was.
                    if (String.Compare(item.InboundUnit, title.TrimStart('0'), false) == 0 | String.Compare(item.InboundUnit, title, false) == 0)
                    {
                        removeItem = item;
                    }
                }
                UnitMasters.Remove(removeItem);
                // When the count reaches zero the text switches to "No inbound units." and the
                // available-material label is hidden.
                if (InboundCount > 0)
                {
                    lblInboundUnits.Text = "[ " + InboundCount.ToString() + " ]" + " Inbound Units";
                }
                else
                {
                    lblInboundUnits.Text = "No inbound units.";
                    lblInboundNone.Visible = true;
                    lblUMAvailable.Visible = false;
                }


            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.Error, "AddItem(string item)", new object[] { ex });
            }
        }
        /// <summary>
        /// Parses the text before the first space as an integer; for example "150 BF" gives 150.
        /// With no space, or a space at the very start, the result is 0. Unparsable text is logged
        /// and also gives 0.
        /// </summary>
        public int ExtractNumber(string description)
        {
            var result = default(int);
            try
            {
                int spaceIndex = description.IndexOf(' ');
                if (spaceIndex > 0)
                {
                    result = Conversions.ToInteger(description.Substring(0, spaceIndex));
                }
                else
                {
                    result = 0;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.Error, "ExtractNumber", new object[] { ex });
            }

            return result;
        }
        /// <summary>
        /// A printed label makes a green, checked tile and adds to the output total. An unprinted
        /// label is queued in PrintQueue and its tile shows no label number. The label object is
        /// kept in the tile's Tag.
        /// </summary>
        public void AddOutboundTile(string description, VelvalinLabel VelvalinLabel, bool isPrinted = false)
        {
            try
            {
                TileItem tile = new TileItem();
                if (isPrinted)
                {
                    tile.AppearanceItem.Normal.BackColor = Color.DarkGreen;
                    tile.Checked = true;
                    // Total the Output
                    if (String.Compare(mMachineCenter.OutputQuantityUnit, "BF", false) == 0)
                    {
                        // Output is only totaled for BF, or for LF and lnft. Other output units
                        // add nothing and leave the used-amount label as it was.
                        TotalOutput += Conversions.ToInteger(VelvalinLabel.BF);
                        lblUMUsed.Text = "Daily targets used: " + TotalOutput.ToString() + " " + mMachineCenter.OutputQuantityUnit;
                    }
                    else if (String.Compare(mMachineCenter.OutputQuantityUnit, "LF", false) == 0 | String.Compare(mMachineCenter.OutputQuantityUnit, "lnft", false) == 0)
                    {
                        TotalOutput += Conversions.ToInteger(VelvalinLabel.LF);
                        lblUMUsed.Text = "Daily targets used: " + TotalOutput.ToString() + " " + mMachineCenter.OutputQuantityUnit;
                    }
                }
                else
                {
                    PrintQueue.Add(VelvalinLabel);
                }

                // Setup outbound unit tile elements
                TileItemElement element1 = new TileItemElement() { Text = VelvalinLabel.LabelNum, TextAlignment = TileItemContentAlignment.TopCenter };
                TileItemElement element2 = new TileItemElement() { Text = description, TextAlignment = TileItemContentAlignment.MiddleCenter };

                if (isPrinted)
                {
                    // A printed "TRAIL" label gets no title element, so its tile holds only the
                    // description.
                    if (String.Compare(VelvalinLabel.LabelNum, "TRAIL", false) != 0)
                    {
                        tile.Elements.Add(element1);
                    }
                }
                else
                {
                    element1.Text = "";
                    tile.Elements.Add(element1);
                }

                tile.Elements.Add(element2);
                tile.AppearanceItem.Normal.Font = new Font("Lucida Sans Unicode", 11, FontStyle.Regular);
                tile.Tag = VelvalinLabel;
                tgOutbound.Items.Add(tile);
                OutboundCount += 1;
                lblOutboundUnits.Text = "[ " + OutboundCount.ToString() + " ]" + " Outbound Units";
                // don't show no outbound units
                lblOutboundNone.Visible = false;
                lblUMUsed.Visible = true;
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.Error, "AddOutboundTile(string item)", new object[] { ex });
            }
        }
        /// <summary>
        /// With addTotal true, takes the amount from the unit masters in list order and saves each
        /// one it changes. For example, units holding 30 and 50 with 60 to deduct: the first drops
        /// to 0 and 30 remain, then the second drops to 20 and the loop stops. Units already at 0
        /// are skipped.
        /// </summary>
        private void ConsumeMaterial(bool addTotal, int sumAmtToDeduct = 0, TileItem cTile = null)
        {
            if (sumAmtToDeduct > 0 & addTotal)
            {
                foreach (NorthernApex.Velvalin.Core.UnitMaster unitMaster in UnitMasters)
                {
                    NorthernApex.Velvalin.Core.UnitMaster item = unitMaster;

                    // The first unit that can cover the rest of the amount takes it all, and the
                    // loop ends.
                    if (item.UnusedMaterialAmt >= sumAmtToDeduct)
                    {
                        item.UnusedMaterialAmt -= sumAmtToDeduct;
                        MaterialAmtLeft = MaterialAmtLeft - sumAmtToDeduct;
                        if (cTile is not null)
                        {
                            SaveUnitMaster(ref item, item.UnusedMaterialAmt, cTile);
                        }
                        else
                        {
                            SaveUnitMaster(ref item, item.UnusedMaterialAmt);
                        }

                        break;
                    }

                    // A unit too small for the amount gives up all it has, and the loop moves on
                    // to the next unit with the smaller remainder.
                    if (item.UnusedMaterialAmt != 0)
                    {
                        sumAmtToDeduct -= item.UnusedMaterialAmt;
                        MaterialAmtLeft = MaterialAmtLeft - item.UnusedMaterialAmt;
                        item.UnusedMaterialAmt = 0;

                        if (cTile is not null)
                        {
                            SaveUnitMaster(ref item, 0, cTile);
                        }
                        else
                        {
                            SaveUnitMaster(ref item, 0);
                        }
                    }

                }
            }
            else if (sumAmtToDeduct > 0 & !addTotal)
            {
                MaterialAmtLeft = MaterialAmtLeft - sumAmtToDeduct;
            }

            // The label is refreshed on every call, even when nothing was deducted.
            lblUMAvailable.Text = "Material UU left: " + MaterialAmtLeft.ToString() + " " + mMachineCenter.InputQuantityUnit;
        }
       

        /// <summary>
        /// Sends the record to the core. When the update succeeds, it rewrites the matching inbound
        /// tile with the new unused amount, either the passed tile or one found by title. When it
        /// fails, it shows a message and logs the core's error text, and the tile stays as it was.
        /// </summary>
        private void SaveUnitMaster(ref NorthernApex.Velvalin.Core.UnitMaster umRec, int unusedMaterialAmt, TileItem cTile = null)
        {
            CoreResponse UpdateInboundLabelResp = default(CoreResponse);
            if ((coreClient.UnitMaster_Update(umRec, ref UpdateInboundLabelResp)))
            {
                if (cTile is not null)
                {
                    UpdateInboundTile(umRec.InboundUnit, unusedMaterialAmt.ToString(), cTile);
                }
                else
                {
                    UpdateInboundTile(umRec.InboundUnit, unusedMaterialAmt.ToString());
                }

            }
            else
            {
                BigMessageBox.Show("Failed to update inbound unit.", default, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                AppLogger.LogMsg(LogLevel.Warning, "isSave (Inbound Unit)", new object[] { UpdateInboundLabelResp.ErrMsg });
            }
        }

        #endregion
    }
}
