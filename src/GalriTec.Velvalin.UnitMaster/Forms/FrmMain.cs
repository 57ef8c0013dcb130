/*
 * Code-behind for the main unit-master form, covering menu and tree-viewer navigation, option
 * changes behind a password, status-light refresh, window-state persistence and loading machine
 * centers and production runs from Core. Most handlers read and write shared form state: the
 * current SysState, the selected mMachineCenter, TotalOutput, OutboundCount and the PrintQueue and
 * PrintedLabelNums collections. Button visibility and the selected tab page are set from
 * currentState, so ChangeState must be the path that updates that state. Settings are read from
 * App.Configuration and persisted with its Write method. Most handlers catch every exception and
 * only log it, so a failure leaves the UI partly updated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using Microsoft.VisualBasic.CompilerServices;
using NorthernApex.Velvalin.Core;
using NorthernApex.Logger;
using NorthernApex.Utility;
using NorthernApex.Windows.Forms;
using NorthernApex.Zebra.BarcodeEngine;

namespace GalriTec.Velvalin.UnitMaster;

public partial class FrmMain
{
    /// <summary>
    /// Undoes one outbound tile by reversing the totals, the print queue entry and the
    /// printed-label record it added. The title must match the string stored in PrintedLabelNums,
    /// because that is the only key used to remove it.
    /// </summary>
    public void RemoveOutboundTile(string title, TileItem clickedTile)
    {
        try
        {
            // Element 0 holds the tile's text and element 1 its quantity text, so a tile with
            // fewer than two elements throws and is only logged.
            var itemElement = clickedTile.Elements[0];
            var itemElement2 = clickedTile.Elements[1];
            string xml = itemElement.GetXml();
            int val = ExtractNumber(itemElement2.GetXml());
            // The quantity is subtracted only when the first element's text is non-empty, so a
            // tile with blank text is removed without changing TotalOutput. For example,
            // TotalOutput 120 and a tile quantity of 20 gives "Total Output: 100" plus the output
            // unit.
            if (Operators.CompareString(xml, "", TextCompare: false) != 0)
            {
                TotalOutput -= val;
                lblUMUsed.Text = "Total Output: " + TotalOutput.ToString() + " " + mMachineCenter.OutputQuantityUnit;
            }
            tgOutbound.Items.Remove(clickedTile);
            VelvalinLabel velvalinLabel = null;
            // The queued label is matched by reference against the tile's Tag. The loop runs to
            // the end, so if several entries match, the last one is removed.
            foreach (VelvalinLabel item in PrintQueue)
            {
                if (item == clickedTile.Tag)
                {
                    velvalinLabel = item;
                }
            }
            PrintQueue.Remove(velvalinLabel);
            PrintedLabelNums.Remove(title);
            // The checked decrement throws OverflowException only at int.MinValue, and that
            // exception is caught and logged below.
            OutboundCount = checked(OutboundCount - 1);
            // With tiles still present the header shows the count, for example "Outbound Units
            // (3)". At zero the placeholder label is shown and the unit-used label is hidden.
            if (OutboundCount > 0)
            {
                lblOutboundUnits.Text = "Outbound Units (" + OutboundCount + ")";
                return;
            }
            lblOutboundUnits.Text = "Outbound Units";
            lblOutboundNone.Visible = true;
            lblUMUsed.Visible = false;
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Remove Outbound Tile: {0}", new object[] { ex });
        }
    }

    private void ShowMenuOnButtonClick(object sender, EventArgs e)
    {
        // Opens the context menu upward and to the right from the button's top-left corner in
        // screen coordinates.
        cmsMenu.Show(btnMenu.PointToScreen(new Point(0, 0)), ToolStripDropDownDirection.AboveRight);
    }

    private void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
    {
        // Rebuilds the machine-center list from the comma-separated configuration every time the
        // menu closes, so edits made through the menu take effect. An entry such as "A,B" yields
        // two items; no trimming is done, so spaces stay part of the names.
        cbMachineCenters.Items.Clear();
        cbMachineCenters.Items.AddRange(App.Configuration.AllowedMachineCenters.Split(','));
        cbMachineCenters.SelectedItem = App.Configuration.MachineCenter;
    }

    private void ShowTreeViewer(object sender, EventArgs e)
    {
        CoreMachineCenterResponse coreMachineCenterResponse = default;
        try
        {
            if (isCoreConnected)
            {
                // Items are cleared only while Core is connected. When it is disconnected, the
                // output-process list keeps whatever it held before.
                coreClient.MachineCenterInfo_GetAll(ref coreMachineCenterResponse);
                cbOutputProcess.Items.Clear();
                if (coreMachineCenterResponse != null && !coreMachineCenterResponse.IsError && coreMachineCenterResponse.MachineCenterList.Count > 0)
                {
                    // A leading empty entry lets the user choose no output process.
                    cbOutputProcess.Items.Add("");
                    foreach (MachineCenter machineCenter in coreMachineCenterResponse.MachineCenterList)
                    {
                        cbOutputProcess.Items.Add(machineCenter.MachineCenter);
                    }
                }
            }
            // Shows the tree page and hides every run-control button. ExitTreeViewer restores the
            // buttons based on currentState.
            lblCoreWaitWarning.Visible = false;
            TabControlMain.Visible = true;
            TabControlMain.SelectedTabPage = tbpTreeViewer;
            btnCreateOutbound.Visible = false;
            btnUseRemaining.Visible = false;
            btnEndProdRun.Visible = false;
            btnStartProductionRun.Visible = false;
            btnExitTreeView.Visible = true;
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Select Tree View Tab: {0}", new object[] { ex });
        }
    }

    private void ExitTreeViewer(object sender, EventArgs e)
    {
        try
        {
            btnExitTreeView.Visible = false;
            // Entry is not handled by the if/else chain below, so it also falls into the final
            // branch. The Core warning comes back, the tab control is hidden and only Start
            // Production Run is offered.
            if (currentState == SysState.Entry)
            {
                lblCoreWaitWarning.Visible = true;
            }
            if (currentState == SysState.Processing)
            {
                TabControlMain.SelectedTabPage = tbpInboundOutbound;
                btnEndProdRun.Visible = true;
                btnCreateOutbound.Visible = true;
                btnUseRemaining.Visible = true;
                // The button text carries the machine center's input unit. For example, an input
                // unit of "KG" gives "All Available KG In and Create Output".
                btnUseRemaining.Text = $"All Available {mMachineCenter.InputQuantityUnit} In and Create Output";
            }
            else if (currentState == SysState.Summary)
            {
                TabControlMain.SelectedTabPage = tbpSummary;
                btnStartProductionRun.Visible = true;
            }
            else
            {
                TabControlMain.Visible = false;
                TabControlMain.SelectedTabPage = tbpInboundOutbound;
                btnStartProductionRun.Visible = true;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Exit Tree View Tab: {0}", new object[] { ex });
        }
    }

    private void OpenOptions(object sender, EventArgs e)
    {
        try
        {
            string installedResourceCode = App.Configuration.InstalledResourceCode;
            bool cancelled = false;
            // Nothing happens unless the entered password hashes to the stored
            // InstalledResourceCode. A cancelled or wrong entry returns here.
            bool passwordValid = CheckPasswordEntry(installedResourceCode, ref cancelled);
            if (!passwordValid)
            {
                return;
            }
            using (FrmOptions frmOptions = new FrmOptions(!passwordValid, machineCenterList))
            {
                // Snapshots the printer address and allowed machine centers before the dialog.
                // Comparing them afterwards restarts the printer or refills the list only when
                // those settings actually changed.
                string printer_IP_Address = App.Configuration.Printer_IP_Address;
                string allowedMachineCenters = App.Configuration.AllowedMachineCenters;
                frmOptions.ShowDialog();
                ApplySettings();
                if (App.Configuration.BarcodeRepeaterEnabled)
                {
                    StartBarcodeRepeater();
                }
                if (Operators.CompareString(printer_IP_Address, App.Configuration.Printer_IP_Address, TextCompare: false) != 0)
                {
                    // The printer is stopped first, and it is started again only if stopping left
                    // LabelPrinter null.
                    StopPrinter();
                    if (LabelPrinter == null)
                    {
                        StartPrinter();
                    }
                }
                if (Operators.CompareString(allowedMachineCenters, App.Configuration.AllowedMachineCenters, TextCompare: false) != 0)
                {
                    cbMachineCenters.Items.Clear();
                    cbMachineCenters.Items.AddRange(App.Configuration.AllowedMachineCenters.Split(','));
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Show Options: {0}", new object[] { ex });
        }
    }

    private void ExitApplication(object sender, EventArgs e)
    {
        Close();
    }

    private void UpdateStatusIndicators(object sender, EventArgs e)
    {
        try
        {
            CheckCoreConnection(false);
            // The scanner status is refreshed while the label reads connected, and also whenever
            // no scanners are connected. When both conditions hold, it is refreshed twice in the
            // same tick.
            if (Operators.CompareString(lblBarcodeStatus.Text, "Scanners Connected", TextCompare: false) == 0)
            {
                UpdateScannerStatus();
            }
            if (barcodeEngine.ConnectedScanners.Count == 0)
            {
                UpdateScannerStatus();
            }
            if (LabelPrinter != null)
            {
                if (LabelPrinter.IsConnected)
                {
                    // Green is applied only when the label is not already red, so this method does
                    // not switch a label already showing Disconnected back to green. When
                    // LabelPrinter is null, the printer label is left unchanged.
                    if (lblPrinterStatus.BackColor != Color.Red)
                    {
                        lblPrinterStatus.Text = "Printer Connected";
                        lblPrinterStatus.ForeColor = Color.Black;
                        lblPrinterStatus.BackColor = Color.LimeGreen;
                    }
                }
                else
                {
                    lblPrinterStatus.Text = "Disconnected";
                    lblPrinterStatus.ForeColor = Color.White;
                    lblPrinterStatus.BackColor = Color.Red;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Timer Tick: {0}", new object[] { ex });
        }
    }

    protected void RestoreWindowState()
    {
        try
        {
            // Writes the current configuration to its store without changing any window values.
            App.Configuration.Write();
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Saving Window State: {0}", new object[] { ex });
        }
    }

    protected void SaveWindowState()
    {
        try
        {
            // When the window is minimized or maximized, RestoreBounds supplies the normal-size
            // rectangle. The saved bounds are therefore always the un-maximized size.
            if (base.WindowState == FormWindowState.Normal)
            {
                App.Configuration.Bounds = base.Bounds;
            }
            else
            {
                App.Configuration.Bounds = base.RestoreBounds;
            }
            App.Configuration.WindowState = base.WindowState;
            // Records the save moment in Previous_Time_Interval along with the window data.
            App.Configuration.Previous_Time_Interval = DateTime.Now;
            App.Configuration.Write();
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Saving Window State: {0}", new object[] { ex });
        }
    }

    protected bool CheckPasswordEntry(string EncryptedValidPassword, ref bool Cancelled)
    {
        bool result = default;
        try
        {
            using FrmEnterPassword frmEnterPassword = new FrmEnterPassword();
            if (frmEnterPassword.ShowDialog() == DialogResult.OK)
            {
                // The entered text is hashed with SHA-256 and compared ordinally and
                // case-sensitively with the stored hash. The plain password is never compared
                // directly.
                if (Operators.CompareString(Security.EncryptStringSHA256(frmEnterPassword.Password), EncryptedValidPassword, TextCompare: false) == 0)
                {
                    result = true;
                }
                else
                {
                    MessageBox.Show("Invalid Password", "Show Options", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else
            {
                // Cancelled is set only when the dialog is dismissed. A wrong password returns
                // false with Cancelled unchanged, which lets callers tell the two cases apart.
                Cancelled = true;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Check Password Entry: {0}", new object[] { ex });
        }
        return result;
    }

    private bool PingHost(string ipAddress)
    {
        bool result = default;
        try
        {
            using Ping ping = new Ping();
            // Waits up to 5000 ms for a reply. Any status other than Success, such as TimedOut,
            // returns false.
            if (ping.Send(ipAddress.Trim(), 5000).Status == IPStatus.Success)
            {
                result = true;
            }
            else
            {
                result = false;
            }
        }
        catch (Exception ex)
        {
            // An invalid or unresolvable address throws here. The message is shown and the method
            // still returns false.
            BigMessageBox.Show(ex.Message, "ping app.Config.Printer_IP_Address Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
        }

        return result;
    }

    /// <summary>
    /// Returns true only when Core is connected and returns at least one machine center. When Core
    /// is not connected, it returns false without any message.
    /// </summary>
    private bool LoadMachineCenters()
    {
        if (isCoreConnected)
        {
            CoreMachineCenterResponse response = null;
            coreClient.MachineCenterInfo_GetAll(ref response);
            if (response != null && !response.IsError && response.MachineCenterList.Count > 0)
            {
                machineCenterList = response.MachineCenterList;
                // If no machine center is configured yet, a random one from the list is chosen and
                // saved, so later starts reuse it.
                if (Operators.CompareString(App.Configuration.MachineCenter, "", TextCompare: false) == 0)
                {
                    int index = new Random().Next(0, machineCenterList.Count);
                    App.Configuration.MachineCenter = machineCenterList[index].MachineCenter;
                    App.Configuration.Write();
                }
                // Sets mMachineCenter to the first entry whose name matches the configuration
                // exactly. If none matches, mMachineCenter keeps its previous value and the method
                // still returns true.
                foreach (MachineCenter item in machineCenterList)
                {
                    if (Operators.CompareString(item.MachineCenter, App.Configuration.MachineCenter, TextCompare: false) == 0)
                    {
                        mMachineCenter = item;
                        break;
                    }
                }
                return true;
            }
            BigMessageBox.Show("Unable to retrieve Machine Center Data From Core. Check Core is available.\r\n" + ((response != null) ? response.ErrMsg : null), "Core is not available", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }
        return false;
    }

    private void LoadProductionRun()
    {
        bool newRun = true;
        CoreProductionRunMasterResponse response = default;
        coreClient.ProductionRunMaster_GetByMachineCenterAndMachineID(App.Configuration.MachineCenter, App.Configuration.MachineID, ref response);
        // The latest run is resumed only if it exists, is not "Complete" and belongs to the
        // configured machine center. In every other case a new run is created and inserted.
        if (!response.IsError && response.ProductionRunList != null && response.ProductionRunList.Count > 0 && Operators.CompareString(response.ProductionRunList[0].Status, "Complete", TextCompare: false) != 0 && Operators.CompareString(response.ProductionRunList[0].MachineCenter, App.Configuration.MachineCenter, TextCompare: false) == 0)
        {
            CurrentProductionRun = response.ProductionRunList[0];
            lblProductionRun.Text = "Production Run: " + response.ProductionRunList[0].ProdRun;
            newRun = false;
        }
        if (newRun)
        {
            // With no earlier runs the new run is numbered "1". Otherwise every "P" is stripped
            // from the latest ProdRun and one is added: "P7" gives 7 and then "P8", and "1" gives
            // "P2". A non-numeric remainder throws FormatException to the caller, because this
            // method has no handler.
            CurrentProductionRun = ((response.ProductionRunList == null || response.ProductionRunList.Count == 0) ? new ProductionRunMaster
            {
                ProdRun = "1",
                MachineID = App.Configuration.MachineID,
                MachineCenter = App.Configuration.MachineCenter,
                StationName = "",
                InboundUnits = "",
                OutboundUnits = "",
                OpenDate = DateTime.Now,
                CloseDate = null,
                Status = "New",
                InputMaterial = 0.ToString(),
                OutputMaterial = 0.ToString(),
                ItemCode = "",
                MaterialAmtRequired = 0,
                MaterialUM = mMachineCenter.InputQuantityUnit,
                ProductSize = "",
                TimeStamp = DateTime.Now
            } : new ProductionRunMaster
            {
                ProdRun = "P" + checked(Convert.ToInt32(Regex.Replace(response.ProductionRunList[0].ProdRun, "P", "")) + 1).ToString(),
                MachineID = App.Configuration.MachineID,
                MachineCenter = App.Configuration.MachineCenter,
                StationName = "",
                InboundUnits = "",
                OutboundUnits = "",
                OpenDate = DateTime.Now,
                CloseDate = null,
                Status = "New",
                InputMaterial = 0.ToString(),
                OutputMaterial = 0.ToString(),
                ItemCode = "",
                MaterialAmtRequired = 0,
                MaterialUM = mMachineCenter.InputQuantityUnit,
                ProductSize = "",
                TimeStamp = DateTime.Now
            });
            CoreResponse insertResponse = default;
            coreClient.ProductionRunMaster_Insert(CurrentProductionRun, ref insertResponse);
            // If the insert fails, the error is shown but CurrentProductionRun keeps the new,
            // unsaved run, and the production-run label is not updated.
            if (insertResponse.IsError)
            {
                BigMessageBox.Show("Unable to insert new production run into database: Production Run: " + CurrentProductionRun.ProdRun + " Machine ID: " + App.Configuration.MachineID + "  " + insertResponse.ErrMsg, "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
            else
            {
                lblProductionRun.Text = "Production Run: " + CurrentProductionRun.ProdRun;
            }
        }
    }

    private void ChangeState(SysState newState)
    {
        try
        {
            // The log entries and LogCurrentState run before currentState changes, so they happen
            // while the outgoing state is still current.
            AppLogger.LogMsg(LogLevel.Info, "State Change to: {0}", new object[1] { newState.ToString() });
            ActivityLogger.Log("State Change to: " + newState.ToString());
            LogCurrentState();
            // previousState must be captured before currentState is overwritten. RunStateActions
            // then runs against the new state.
            previousState = currentState;
            currentState = newState;
            RunStateActions();
        }
        catch (Exception ex)
        {
            AppLogger.LogMsg(LogLevel.Error, "Changing State: {0}", new object[] { ex });
        }
    }
}
