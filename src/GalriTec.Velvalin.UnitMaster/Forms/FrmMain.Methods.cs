/*
 * Runs the unit-master screen as a small state machine. RunStateActions does the work of the
 * current SysState: on Startup it starts the printer, the Core client and the scanners; while
 * waiting it shows the start button; on Processing it resets the batch and replays a paused run;
 * on Summary it fills the summary grid. Scanner and printer events arrive off the UI thread and
 * are re-posted with BeginInvoke before they touch controls. Scanned units become inbound tiles
 * whose unused material feeds MaterialAmtLeft and TotalInput. Outbound labels copy the last
 * scanned unit's ticket fields and print as ZPL through the Zebra printer control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using NorthernApex.Velvalin.Core;
using NorthernApex.Logger;
using NorthernApex.Windows.Forms;
using NorthernApex.Windows.Forms.Keyboard;
using NorthernApex.Zebra;
using NorthernApex.Zebra.BarcodeEngine;

namespace GalriTec.Velvalin.UnitMaster
{
    public partial class FrmMain
    {
        /// <summary>
        /// Menu and Fault have empty branches in RunStateActions, and Entry has no branch at all,
        /// so entering those states changes no controls.
        /// </summary>
        public enum SysState { Startup, Entry, WaitingForProductionRun, Processing, Summary, Menu, Fault }

        /// <summary>
        /// currentState picks the RunStateActions branch. HandleScannedUnit adds units only while
        /// it is Processing, and CheckCoreConnection advances it only from Startup.
        /// </summary>
        private SysState currentState, previousState;
        /// <summary>
        /// Created by StartCoreConnection. AddScannedUnit skips its lookup while this is null, and
        /// CheckCoreConnection treats null as not connected.
        /// </summary>
        private CoreClient coreClient;
        /// <summary>
        /// Set by each CheckCoreConnection call. It decides whether WaitingForProductionRun loads
        /// the machine centers before it loads the run.
        /// </summary>
        private bool isCoreConnected;
        /// <summary>
        /// Created in InitializeControls. Its BarcodeRead and ScannersChanged events are re-posted
        /// to the UI thread before they reach the form.
        /// </summary>
        private ScannerEngine barcodeEngine;
        /// <summary>
        /// Null until StartPrinter succeeds and again after StopPrinter, so the printer methods
        /// check it before use.
        /// </summary>
        private PrinterControl LabelPrinter;
        /// <summary>
        /// Captured when the printer reports Idle and shown in the printer label's tooltip.
        /// </summary>
        private string printerSerialNumber, printerMac;
        /// <summary>
        /// ApplySettings searches this list for the configured machine center. While the list is
        /// null or has no match, mMachineCenter keeps its previous value.
        /// </summary>
        private List<MachineCenter> machineCenterList;
        /// <summary>
        /// Its InputQuantityUnit and OutputQuantityUnit decide whether LF or BF figures are read
        /// and shown. Its *Required flags decide which rows the summary grid gets.
        /// </summary>
        private MachineCenter mMachineCenter;
        /// <summary>
        /// Its InboundUnits and OutboundUnits hold '/'-separated label numbers that
        /// checkIfProdRunWasExitedWithUnits replays on resume. Processing nulls and reloads it, and
        /// Summary nulls it after use, so any method using it needs a freshly loaded run.
        /// </summary>
        private ProductionRunMaster CurrentProductionRun;
        /// <summary>
        /// The inbound units scanned in this run, in scan order. HandleTileItemClick walks them in
        /// this order to link the inbound units to a printed outbound label.
        /// </summary>
        private List<NorthernApex.Velvalin.Core.UnitMaster> UnitMasters;
        /// <summary>
        /// Label numbers of the outbound tickets printed in this run, or restored from the paused
        /// run on resume.
        /// </summary>
        private List<string> PrintedLabelNums;
        /// <summary>
        /// Outbound labels whose tiles are not printed yet. HandleTileItemClick removes a label
        /// once its ticket log insert succeeds. Being readonly, the list instance never changes; it
        /// is only cleared when Processing starts.
        /// </summary>
        private readonly List<VelvalinLabel> PrintQueue = new List<VelvalinLabel>();
        /// <summary>
        /// MaterialAmtLeft is the running sum of the scanned units' unused amounts, and
        /// UseRemaining prints it. CurrentLabelNum holds the last label number read from the ticket
        /// log plus one.
        /// </summary>
        private int InboundCount, OutboundCount, MaterialAmtLeft, CurrentLabelNum;
        /// <summary>
        /// Kept as doubles. The Summary yield rounds both totals to int, inside checked casts,
        /// before it divides.
        /// </summary>
        private double TotalInput, TotalOutput;
        private DateTime productionStartTime;
        /// <summary>
        /// Passed to every FrmTicket that opens for an outbound label.
        /// </summary>
        private bool suppressOutboundClick;
        // WebProd Mx fields
        private string mGrade, mSpecies, mThickness, mWidth, mWorkCenter, mVendor, mCountedBy, mNumOfFill, mPieces, mFill, mItemCode, mAvgLength, mLF, mBF, mPly, mCap, mLengths, mInput;

        #region Loading
        /// <summary>
        /// Applies the current state to the controls and the batch data. Any exception is logged at
        /// the end instead of being rethrown, so a failure partway leaves the controls that were
        /// already changed as they are.
        /// </summary>
        private void RunStateActions()
        {
            try
            {
                switch (currentState)
                {
                    case SysState.Startup:
                        {
                            AppLogger.LogMsg(LogLevel.INFO, "FrmMain", "OnStateChange -> State::Startup");
                            // init printer communitcation
                            StartPrinter();
                            // set initial screen buttons and labels
                            lblCoreWaitWarning.Visible = true;
                            // The Core client starts the one-second status timer here. Windows
                            // Forms timers tick on the UI thread, so no status check can run
                            // before this handler returns and InitializeControls has finished.
                            StartCoreConnection();
                            InitializeControls();
                            // Draw custom UI parts
                            Refresh();
                            break;
                        }
                    case SysState.WaitingForProductionRun:
                        {
                            // Machine centers load only once Core has answered. The production run
                            // is loaded either way.
                            if (isCoreConnected)
                                LoadMachineCenters();
                            LoadProductionRun();
                            lblCoreWaitWarning.Visible = false;
                            lblSummary.Visible = false;
                            btnStartProductionRun.Visible = true;
                            TabControlMain.Visible = false;
                            lblPrevScanUnit.Visible = false;
                            btnCreateOutbound.Visible = false;
                            btnUseRemaining.Visible = false;
                            btnEndProdRun.Visible = false;

                            // If Prev state was Processing then we need restart notice
                            if (!string.IsNullOrWhiteSpace(CurrentProductionRun.InboundUnits))
                            {
                                btnStartProductionRun.Text = "Resume Production";
                            }

                            break;
                        }
                    case SysState.Processing:
                        {
                            // Everything belonging to the batch is reset here, before the run is
                            // reloaded and replayed at the end of this branch. Replaying through
                            // AddScannedUnit adds to MaterialAmtLeft and TotalInput again, so
                            // without the reset the replayed units would be counted twice.
                            tgInbound.Items.Clear();
                            tgOutbound.Items.Clear();
                            tcInbound.Refresh();
                            tcOutbound.Refresh();
                            lblPrevScanUnit.Visible = false;
                            lblPrevScanUnit.Text = "";
                            lblMachineCenter.Visible = true;
                            cbMachineCenters.Visible = true;
                            cbMachineCenters.SelectedItem = App.Configuration.MachineCenter;
                            InboundCount = 0;
                            OutboundCount = 0;
                            TabControlMain.SelectedTabPage = tbpInboundOutbound;
                            btnStartProductionRun.Visible = false;
                            // Unprinted outbound labels from an earlier run are dropped, so their
                            // tiles cannot be printed under the new run.
                            PrintQueue.Clear();
                            // Clear batch
                            UnitMasters.Clear();
                            PrintedLabelNums.Clear();
                            // WebProd Mx fields
                            mGrade = "";
                            mSpecies = "";
                            mThickness = "";
                            mWidth = "";
                            mWorkCenter = "";
                            mVendor = "";
                            mCountedBy = "";
                            mNumOfFill = "";
                            mPieces = "";
                            mFill = "";
                            mItemCode = "";
                            mAvgLength = "";
                            mLF = "";
                            mBF = "";
                            mPly = "";
                            mCap = "";
                            mLengths = "";
                            mInput = "";
                            lblInboundUnits.Text = "Inbound Units";
                            lblOutboundUnits.Text = "Outbound Units";
                            lblProductionRun.Visible = true;
                            lblSummary.Visible = false;
                            lblInboundNone.Visible = true;
                            lblOutboundNone.Visible = true;
                            // WebProd Mx Units Used
                            lblUMAvailable.Visible = false;
                            lblUMUsed.Visible = false;
                            MaterialAmtLeft = 0;
                            TotalInput = 0;
                            TotalOutput = 0;
                            // These captions show only until HandleTileItemClick prints an
                            // outbound label and replaces lblUMUsed's text with the running "Qty
                            // OUT" total.
                            lblUMAvailable.Text = "Used " + mMachineCenter.InputQuantityUnit;
                            lblUMUsed.Text = "Produced " + mMachineCenter.OutputQuantityUnit;
                            // Formatting the time and parsing it back drops the fraction of a
                            // second.
                            productionStartTime = Convert.ToDateTime(DateTime.Now.ToString("dd-MMM-yyy hh:mm:ss tt"));
                            TabControlMain.Visible = true;
                            btnCreateOutbound.Visible = true;
                            btnUseRemaining.Visible = true;
                            // For example, an input unit of "LF" gives the caption "Use Remaining
                            // LF".
                            btnUseRemaining.Text = string.Format("Use Remaining {0}", mMachineCenter.InputQuantityUnit);
                            btnEndProdRun.Visible = true;
                            // Nulled and then reloaded, so the replay below reads the InboundUnits
                            // and OutboundUnits that are stored now, not those of the run held
                            // before.
                            CurrentProductionRun = null; // clear Production Run entry data
                            LoadProductionRun();
                            checkIfProdRunWasExitedWithUnits();
                            break;
                        }
                    // Builds the grid from the run that just ended. That is why
                    // CurrentProductionRun is nulled only at the end of this branch.
                    case SysState.Summary:
                        {
                            lblMachineCenter.Visible = false;
                            cbMachineCenters.Visible = false;
                            lblProductionRun.Visible = false;
                            btnEndProdRun.Visible = false;
                            btnCreateOutbound.Visible = false;
                            btnUseRemaining.Visible = false;
                            lblPrevScanUnit.Visible = false;
                            btnStartProductionRun.Visible = true;
                            lblSummary.Visible = true;
                            TabControlMain.SelectedTabPage = tbpSummary;
                            dgvSummary.Rows.Clear();
                            if (mMachineCenter.RunNumberRequired)
                                dgvSummary.Rows.Add("Prod Run", CurrentProductionRun.ProdRun);
                            if (mMachineCenter.MachineIDRequired)
                                dgvSummary.Rows.Add("Machine ID", CurrentProductionRun.MachineID);
                            dgvSummary.Rows.Add("Machine Center", App.Configuration.MachineCenter);
                            if (mMachineCenter.StartTimeRequired)
                                dgvSummary.Rows.Add("Start time", CurrentProductionRun.OpenDate.Value.ToString("dd-MMM-yyy hh:mm:ss tt"));
                            if (mMachineCenter.EndTimeRequired)
                                dgvSummary.Rows.Add("End time", DateTime.Now.ToString("dd-MMM-yyy hh:mm:ss tt"));
                            if (mMachineCenter.ThicknessRequired)
                                dgvSummary.Rows.Add("Thickness", mThickness);
                            if (mMachineCenter.SpeciesRequired)
                                dgvSummary.Rows.Add("Species", mSpecies);
                            if (mMachineCenter.GradeRequired)
                                dgvSummary.Rows.Add("Grade", mGrade);
                            dgvSummary.Rows.Add("Total " + mMachineCenter.InputQuantityUnit + " used", TotalInput);
                            dgvSummary.Rows.Add("Total " + mMachineCenter.OutputQuantityUnit + " produced", TotalOutput);
                            if (mMachineCenter.OutputProductRequired)
                                dgvSummary.Rows.Add("Output Product", "");
                            // Both totals are rounded to int first. For example, 850 produced from
                            // 1000 used gives "85%". A zero input gives "0%", and a total above
                            // int.MaxValue makes the checked cast throw.
                            if (mMachineCenter.YieldRequired)
                                dgvSummary.Rows.Add("Yield", GetPercentageString(checked((int)Math.Round(TotalOutput)), checked((int)Math.Round(TotalInput))));
                            CurrentProductionRun = null; // clear Production Run entry data
                            break;
                        }
                    case SysState.Menu:
                        {
                            break;
                        }
                    case SysState.Fault:
                        {
                            break;
                        }
                }
                AppLogger.LogMsg(LogLevel.INFO, "FrmMain: Leaving OnStateChange");
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.ERROR, "FrmMain: OnStateChange", ex);
            }
        }

        /// <summary>
        /// Writes the current state's name to the log. A logging failure is caught and logged, so
        /// the caller never sees it.
        /// </summary>
        private void LogCurrentState()
        {
            try
            {
                AppLogger.LogMsg(LogLevel.INFO, "FrmMain: OnStateChange -> @state", currentState.ToString());
                AppLogger.LogMsg(LogLevel.INFO, "FrmMain: Leaving OnStateChanging");
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.ERROR, "FrmMain: OnStateChanging", ex);
            }
        }
        #endregion

        #region Printer Comm. Setup-Shutdown methods
        /// <summary>
        /// Handlers are attached before Start, so status changes raised while the printer connects
        /// still reach the form. If construction or Start throws, the warning is logged and
        /// LabelPrinter may be null or not running.
        /// </summary>
        private void StartPrinter()
        {
            try
            {
                // open printer comm library
                ZebraConfig configz = new ZebraConfig(App.Configuration.Printer_IP_Address, false);
                LabelPrinter = new PrinterControl(configz);
                LabelPrinter.ConnectionStatusChanged += OnPrinterConnectionStatusChanged;
                LabelPrinter.LabelPrinted += OnLabelPrinted;
                LabelPrinter.PrintQueueEmpty += OnPrintQueueEmpty;
                LabelPrinter.StatusChange += OnPrinterStatusChanged;
                LabelPrinter.Start();
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.WARN, "FrmMain @form InitPrinter encounterd error: @ex", Text, ex.Message + Constants.vbCrLf + ex);
            }
        }

        /// <summary>
        /// Detaches the handlers first, so events raised during shutdown no longer reach the form.
        /// Then it asks for a shutdown that lets the pending print queue finish.
        /// </summary>
        private void StopPrinter()
        {
            // shutdown printer comm library
            try
            {
                if (LabelPrinter != null)
                {
                    // detach handlers
                    LabelPrinter.ConnectionStatusChanged -= OnPrinterConnectionStatusChanged;
                    LabelPrinter.LabelPrinted -= OnLabelPrinted;
                    LabelPrinter.PrintQueueEmpty -= OnPrintQueueEmpty;
                    LabelPrinter.StatusChange -= OnPrinterStatusChanged;
                    // shutdown printer with pending print queue
                    LabelPrinter.ShutdownWithWait(2000);
                    // There is no retry limit: the calling thread blocks, sleeping 500 ms between
                    // checks, until WaitForShutdown reports true.
                    while (LabelPrinter != null && !LabelPrinter.WaitForShutdown(2500))
                        Thread.Sleep(500);
                }
                // emergency shutdown
                if (LabelPrinter != null && LabelPrinter.IsRunning)
                    LabelPrinter.Shutdown();
                // destory printer object
                LabelPrinter = null;
            }
            catch (Exception ex)
            {
                // not much we can do here, just log it
                AppLogger.LogMsg(LogLevel.WARN, "FrmMain @form ShutdownPrinterListener encounterd error: @ex", Text, ex.Message + Constants.vbCrLf + ex);
            }
        }

        /// <summary>
        /// Printer events can arrive on a non-UI thread. BeginInvoke re-posts this same handler
        /// with the same arguments to the UI thread and returns, and the second call updates the
        /// label.
        /// </summary>
        private void OnPrinterConnectionStatusChanged(PrinterControl printer, bool connected)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new PrinterControl.ConnectionStatusChangedDelegate(OnPrinterConnectionStatusChanged), printer, connected);
                return;
            }

            UpdateConnectionStatus();
        }

        /// <summary>
        /// Uses the same re-post pattern. Only the Idle state is handled: the serial number and MAC
        /// are read from LabelPrinter, not from the printer argument, and go into the tooltip.
        /// </summary>
        private void OnPrinterStatusChanged(PrinterControl printer, PrinterControl.CtrlState state)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new PrinterControl.StatusChangeDelegate(OnPrinterStatusChanged), printer, state);
                }
                else if (state == PrinterControl.CtrlState.Idle)
                {
                    printerSerialNumber = LabelPrinter.PrinterSerialNbr;
                    printerMac = LabelPrinter.PrinterMAC;
                    ShowPrinterInfo(printerSerialNumber + " MAC:" + printerMac);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.ERROR, "FrmMain: Printer_StausChange @ex", ex.Message + Constants.vbCrLf + ex);
            }
        }

        /// <summary>
        /// Maps a control state to a caption and colors. For example, PrintingLabel gives "Printer:
        /// Printing" in black on green. A state outside the listed cases shows "State error" in
        /// white on red.
        /// </summary>
        private void UpdatePrinterStatusLabel(PrinterControl.CtrlState state)
        {
            try
            {
                string sLabelTx = "Initializing";
                Color sFC = Color.Black;
                Color sBC = Color.Yellow;
                switch (state)
                {
                    case PrinterControl.CtrlState.Initializing:
                        {
                            sLabelTx = "Initializing";
                            sFC = Color.Black;
                            sBC = Color.Yellow;
                            break;
                        }
                    case PrinterControl.CtrlState.Stopped:
                        {
                            sLabelTx = "Disconnected";
                            sFC = Color.White;
                            sBC = Color.Red;
                            break;
                        }
                    case PrinterControl.CtrlState.Faulted:
                        {
                            sLabelTx = "Faulted";
                            sFC = Color.White;
                            sBC = Color.Red;
                            break;
                        }
                    case PrinterControl.CtrlState.Idle:
                        {
                            sLabelTx = "Connected";
                            sFC = Color.Black;
                            sBC = Color.LightGreen;
                            break;
                        }
                    case PrinterControl.CtrlState.PrintingLabel:
                        {
                            sLabelTx = "Printing";
                            sFC = Color.Black;
                            sBC = Color.Green;
                            break;
                        }
                    default:
                        {
                            sLabelTx = "State error";
                            sFC = Color.White;
                            sBC = Color.Red;
                            break;
                        }
                }

                lblPrinterStatus.Text = "Printer: " + sLabelTx;
                lblPrinterStatus.ForeColor = sFC;
                lblPrinterStatus.BackColor = sBC;
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.WARN, "FrmMain @form Printer_StausChange @ex", Text, ex.Message + Constants.vbCrLf + ex);
            }
        }

        /// <summary>
        /// A null printer counts as disconnected. Every check is written to the activity log. This
        /// overwrites the text and colors set by UpdatePrinterStatusLabel, so whichever method runs
        /// last decides what the label shows.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            try
            {
                bool connected = false;
                if (LabelPrinter != null)
                    connected = LabelPrinter.IsConnected;
                if (connected)
                {
                    ActivityLogger.Log("Printer Connection Test: CONNECTED");
                }
                else
                {
                    ActivityLogger.Log("Printer Connection Test: NOT CONNECTED");
                }

                string s = $"Printer: {(connected ? "Connected" : "Disconnected")}";
                lblPrinterStatus.Text = s;
                lblPrinterStatus.ForeColor = connected ? Color.Black : Color.White;
                lblPrinterStatus.BackColor = connected ? Color.LimeGreen : Color.Red;
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.WARN, "FrmMain @form UpdatePrinterStatus @ex", Text, ex.Message + Constants.vbCrLf + ex);
            }
        }

        private void OnPrintQueueEmpty(PrinterControl printer)
        {
        }

        private void OnLabelPrinted(PrinterControl printer, bool success, string labelNum)
        {
        }
        #endregion

        #region Barcode Handling
        /// <summary>
        /// Reaches the UI thread through BeginInvoke from the scanner engine. For example, "1234"
        /// and "A12345" are rejected, while "012345" passes.
        /// </summary>
        private void HandleScannedUnit(string barcode)
        {
            bool found;

            try
            {
                if (!IsFiveOrSixDigitNumber(barcode))
                {
                    // Argument {3} inserts a line break after "a ", so "valid 5-6 digit number"
                    // starts on its own line.
                    NorthernApex.Windows.Forms.BigMessageBox.Show(string.Format("Barcode scanned {0} is not a valid unit master barcode.{1}{2}The barcode must be a {3}valid 5-6 digit number.", new object[] { barcode, Constants.vbCrLf, Constants.vbCrLf, Constants.vbCrLf }), "Invalid Barcode!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Unit Tree window
                if (TabControlMain.SelectedTabPage == tbpTreeViewer)
                {
                    txTicketNum.Text = barcode;
                }
                else
                {
                    // verify unit is unmatched
                    found = false; // assume we didn't find the label number in the inbound units list.
                    foreach (var item in UnitMasters)
                    {
                        // Compares both with and without leading zeros, so a scan of "012345"
                        // matches a stored "12345" or "012345". A unit counts as matched only when
                        // both its inbound and outbound numbers equal the scan. The loop does not
                        // stop at a match, so a message shows for each matching entry.
                        if ((item.InboundUnit == barcode.TrimStart('0') || item.InboundUnit == barcode) && (item.OutboundUnit == barcode.TrimStart('0') || item.OutboundUnit == barcode))
                        {
                            found = true;
                            NorthernApex.Windows.Forms.BigMessageBox.Show("This label has already been matched.", "Invalid Barcode!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                    }

                    // If State is Processing and this unit label is not matched, process barcode
                    if (currentState == SysState.Processing && !found)
                    {
                        AddScannedUnit(barcode);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.ERROR, "FrmMain: Error in onBarcodeRead", ex);
            }
        }

        /// <summary>
        /// Looks the scan up in Core and takes one of three paths. A unit that is found becomes a
        /// tile and adds to the totals. A lookup error shows a message. A unit that is not found
        /// opens FrmInput and is saved with a zero amount.
        /// </summary>
        private void AddScannedUnit(string barcode)
        {
            CoreUnitMasterResponse response;
            NorthernApex.Velvalin.Core.UnitMaster unit;

            try
            {
                response = new CoreUnitMasterResponse();
                // Look up unit to inspect fields of unit master 
                if (coreClient != null)
                {
                    // The barcode is passed as both unit numbers. Converting it to long drops
                    // leading zeros, so "012345" is looked up as 12345.
                    coreClient.UnitMaster_GetByInboundAndOutboundUnit(Conversions.ToLong(barcode), Conversions.ToLong(barcode), ref response);
                    if (response.IsError == false)
                    {
                        // Found in UnitMaster table...
                        if (response.UnitMasterList != null && response.UnitMasterList.Count > 0)
                        {
                            unit = response.UnitMasterList[0];
                            if ((unit != null))
                            {
                                CoreTicketLogResponse t = null;
                                // The ticket log is searched with the barcode exactly as it was
                                // scanned, without padding.
                                coreClient.TicketLog_GetByLabelNum(barcode, ref t);
                                // When the unit's stored measure differs from the machine center's
                                // input unit, the amount is taken from the ticket instead. LF is
                                // used if the input unit is "LF", and BF otherwise. For example, a
                                // BF unit read by an LF machine with a ticket LF of "3000" becomes
                                // 3000.
                                if (mMachineCenter.InputQuantityUnit != unit.MaterialUM && t.TicketResponse != null)
                                {
                                    if (mMachineCenter.InputQuantityUnit == "LF")
                                    {
                                        unit.UnusedMaterialAmt = Conversions.ToInteger(t.TicketResponse.LF);
                                    }
                                    else
                                    {
                                        unit.UnusedMaterialAmt = Conversions.ToInteger(t.TicketResponse.BF);
                                    }
                                }

                                AddInboundTile(barcode, string.Concat(unit.UnusedMaterialAmt.ToString(), " ", mMachineCenter.InputQuantityUnit));
                                UnitMasters.Add(unit);
                                lblPrevScanUnit.Text = "Previous unit = " + barcode;
                                // An overflow throws here, and the catch below logs it. By then
                                // the tile and the UnitMasters entry have already been added.
                                MaterialAmtLeft = checked(MaterialAmtLeft + unit.UnusedMaterialAmt);
                                TotalInput = TotalInput + unit.UnusedMaterialAmt;
                                ConsumeMaterial(false, 0, null);
                                // populate WebProd Mx fields
                                if (response.IsError == false && t.TicketResponse != null)
                                {
                                    mVendor = t.TicketResponse.Vendor;
                                    mWidth = t.TicketResponse.Width;
                                    mSpecies = t.TicketResponse.Species;
                                    mGrade = t.TicketResponse.Grade;
                                    mThickness = t.TicketResponse.Thickness;
                                }
                            }
                        }
                        // Unit not found in the UnitMaster table
                        else
                        {
                            // Launch inbound unit input
                            using (FrmInput frm = new FrmInput(barcode))
                            {
                                if (frm.ShowDialog() == DialogResult.OK)
                                {
                                    if (frm.UserInput != null)
                                    {
                                        // save the unknown inbound to the db and add it to the list
                                        NorthernApex.Velvalin.Core.UnitMaster um = new NorthernApex.Velvalin.Core.UnitMaster(CurrentProductionRun.ProdRun, Conversions.ToLong(barcode), Conversions.ToLong(barcode), 0m, "", 0, mMachineCenter.InputQuantityUnit, "", 0, mMachineCenter.MachineCenter, "", "");
                                        CoreResponse r = null;
                                        var saveSucess = coreClient.UnitMaster_Insert(um, ref r);
                                        if (saveSucess == true)
                                        {
                                            UnitMasters.Add(um);
                                            AddInboundTile(barcode, "0 " + mMachineCenter.InputQuantityUnit);
                                            lblPrevScanUnit.Text = "Previous unit = " + barcode;
                                        }
                                        else
                                        {
                                            NorthernApex.Windows.Forms.BigMessageBox.Show("Error: Prod saving inbound unit, please contact support.", "0", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                            AppLogger.LogMsg(LogLevel.WARN, "FrmMain: Error saving inboud unit in database = @err", r?.ErrMsg);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Prod DB error looking up unit
                    else
                    {
                        NorthernApex.Windows.Forms.BigMessageBox.Show(string.Concat("Unit Master table error trying to locate unit! ", response.ErrMsg), "0", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        AppLogger.LogMsg(LogLevel.WARN, "FrmMain: VerifyUnit encountered error = @err", response.ErrMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogMsg(LogLevel.ERROR, "FrmMain: VerifyNumInDataSet", ex);
            }
        }
        #endregion

        #region Core, scanners and settings
        /// <summary>
        /// The client's configuration path is resolved against the application's base directory.
        /// The status timer starts here with the one-second interval set in the designer.
        /// </summary>
        private void StartCoreConnection()
        {
            coreClient = new CoreClient(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, App.Configuration.CoreConnection));
            tmrStatus.Start();
        }

        /// <summary>
        /// The connection test is a MachineCenterInfo_GetAll call that must succeed. The state
        /// advances only from Startup, so a later reconnect does not send a running form back to
        /// WaitingForProductionRun.
        /// </summary>
        private void CheckCoreConnection(bool logResult)
        {
            CoreMachineCenterResponse response = null;
            isCoreConnected = coreClient != null && coreClient.MachineCenterInfo_GetAll(ref response);
            if (logResult)
            {
                AppLogger.LogMsg(LogLevel.Info, "Core connected: {0} {1}", isCoreConnected, response?.ErrMsg);
            }
            if (isCoreConnected && currentState == SysState.Startup)
            {
                ChangeState(SysState.WaitingForProductionRun);
            }
        }

        /// <summary>
        /// Settings are applied before the scanners start. Scanner events fire off the UI thread
        /// and are posted with BeginInvoke, skipping the post once the form is disposed. The
        /// repeater and the first status update come before Start.
        /// </summary>
        private void InitializeControls()
        {
            ApplySettings();
            barcodeEngine = new ScannerEngine();
            barcodeEngine.BarcodeRead += barcode => { if (!IsDisposed) BeginInvoke(new Action<string>(HandleScannedUnit), barcode); };
            barcodeEngine.ScannersChanged += () => { if (!IsDisposed) BeginInvoke(new Action(UpdateScannerStatus)); };
            if (App.Configuration.BarcodeRepeaterEnabled)
            {
                StartBarcodeRepeater();
            }
            UpdateScannerStatus();
            barcodeEngine.Start();
        }

        private void StartBarcodeRepeater()
        {
            barcodeEngine.StartRepeater();
        }

        private void UpdateScannerStatus()
        {
            // The label turns green as soon as at least one scanner is connected.
            bool connected = barcodeEngine.ConnectedScanners.Count > 0;
            lblBarcodeStatus.Text = connected ? "Scanners Connected" : "No Scanners";
            lblBarcodeStatus.ForeColor = connected ? Color.Black : Color.White;
            lblBarcodeStatus.BackColor = connected ? Color.LimeGreen : Color.Red;
        }

        private void ShowPrinterInfo(string info)
        {
            toolTip.SetToolTip(lblPrinterStatus, "Printer S/N: " + info);
            ActivityLogger.Log("Printer S/N: " + info);
        }

        /// <summary>
        /// The allowed list is split on commas without trimming, so "A,B" gives two items, but "A,
        /// B" gives "A" and " B".
        /// </summary>
        private void ApplySettings()
        {
            cbMachineCenters.Items.Clear();
            cbMachineCenters.Items.AddRange(App.Configuration.AllowedMachineCenters.Split(','));
            cbMachineCenters.SelectedItem = App.Configuration.MachineCenter;
            // During Startup the list has not been loaded yet, so the null check keeps the current
            // mMachineCenter instead of clearing it.
            mMachineCenter = machineCenterList?.Find(item => item.MachineCenter == App.Configuration.MachineCenter) ?? mMachineCenter;
        }

        private void StopStatusTimer()
        {
            tmrStatus.Stop();
        }

        private void StopUnitMasterTimer()
        {
            tmrUnitMaster.Stop();
        }

        private void StopProductionRunTimer()
        {
            tmrProductionRun.Stop();
        }
        #endregion

        #region Production run and units
        private void StartProductionRun(object sender, EventArgs e)
        {
            // Starting and resuming a run take the same path. Processing reloads the run and
            // replays any units it already recorded.
            ChangeState(SysState.Processing);
        }

        private void EndProductionRun(object sender, EventArgs e)
        {
            // The totals are stored as their double strings. Only a successful Core update moves
            // the form to Summary. On failure the form stays in Processing with the run left open.
            CurrentProductionRun.Status = "Complete";
            CurrentProductionRun.CloseDate = DateTime.Now;
            CurrentProductionRun.InputMaterial = TotalInput.ToString();
            CurrentProductionRun.OutputMaterial = TotalOutput.ToString();
            CurrentProductionRun.TimeStamp = DateTime.Now;
            CoreResponse response = null;
            if (!coreClient.ProductionRunMaster_Update(CurrentProductionRun, ref response))
            {
                BigMessageBox.Show("Production Run " + CurrentProductionRun.ProdRun + " could not be completed." + Constants.vbCrLf + response.ErrMsg, "End Production Run", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ChangeState(SysState.Summary);
        }

        private void HandleInboundTileClick(object sender, DevExpress.XtraEditors.TileItemEventArgs e)
        {
            // The tile's first element holds the unit's label number, and RemoveInboundTile
            // receives it as the title.
            string title = e.Item.Elements[0].Text;
            if (BigMessageBox.Show("Remove inbound unit " + title + "?", "Remove Inbound Unit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                RemoveInboundTile(title, e.Item);
            }
        }

        private VelvalinLabel NewOutboundLabel()
        {
            // Copies the WebProd fields from the last scanned inbound unit's ticket, so an
            // outbound label made before any scan has empty values.
            return new VelvalinLabel { Direction = "OUT", Species = mSpecies, Grade = mGrade, Thickness = mThickness, Width = mWidth, Vendor = mVendor };
        }

        // The label's quantity in the unit that printing it consumes.
        private string OutputQuantity(VelvalinLabel label)
        {
            // Every unit other than "MBF", including "BF", reads LF. This matches the BF/LF branch
            // HandleTileItemClick uses to add to TotalOutput.
            return mMachineCenter.OutputQuantityUnit == "MBF" ? label.BF : label.LF;
        }

        private void CreateOutbound(object sender, EventArgs e)
        {
            VelvalinLabel label = NewOutboundLabel();
            // Opens in edit mode without a tile. Cancelling the dialog adds nothing.
            using (FrmTicket ticket = new FrmTicket(this, label, Bypass: false, PerformDataLoad: false, EditMode: true, null, suppressOutboundClick))
            {
                if (ticket.ShowDialog() == DialogResult.OK)
                {
                    AddOutboundTile(OutputQuantity(label) + " " + mMachineCenter.OutputQuantityUnit, label);
                }
            }
        }

        private void UseRemaining(object sender, EventArgs e)
        {
            VelvalinLabel label = NewOutboundLabel();
            // Both LF and BF are set, so OutputQuantity and HandleTileItemClick read the same
            // amount whichever output unit is in use. For example, 500 left gives a tile of "500
            // MBF" on an MBF machine.
            label.LF = label.BF = MaterialAmtLeft.ToString();
            AddOutboundTile(MaterialAmtLeft + " " + mMachineCenter.OutputQuantityUnit, label);
        }

        // On resume, shows a ticket printed in the paused run as a printed outbound tile.
        private void BackStepOutboundTicketForClosedProdRun(string labelNum)
        {
            CoreTicketLogResponse response = null;
            // The number is padded to six digits, so "4521" is searched as "004521". There is no
            // five-digit retry. A ticket that is not found is only logged, so the remaining
            // tickets are still restored.
            coreClient.TicketLog_GetByLabelNum(labelNum.PadLeft(6, '0'), ref response);
            if (response.IsError || response.TicketResponse == null)
            {
                AppLogger.LogMsg(LogLevel.Warning, "Printed ticket {0} not found: {1}", labelNum, response.ErrMsg);
                return;
            }
            // Records the label number exactly as Core returned it, not the padded search key.
            PrintedLabelNums.Add(response.TicketResponse.LabelNum);
            AddOutboundTile(OutputQuantity(response.TicketResponse) + " " + mMachineCenter.OutputQuantityUnit, response.TicketResponse, true);
        }

        private static bool IsFiveOrSixDigitNumber(string barcode)
        {
            // Null is treated as empty and fails. Exactly five or six ASCII digits pass, so
            // "12345" and "012345" match but "1234567" does not.
            return Regex.IsMatch(barcode ?? "", "^[0-9]{5,6}$");
        }

        private static string GetPercentageString(int part, int whole)
        {
            // Rounds to one decimal place. For example, 1 of 3 gives "33.3%" and 17 of 20 gives
            // "85%". The number uses the current culture's formatting.
            return whole == 0 ? "0%" : Math.Round(100.0 * part / whole, 1) + "%";
        }

        // The ZPL of a ticket: its label number as a Code 128 barcode, then its fields.
        private string BuildEvermarkLabel(VelvalinLabel label)
        {
            // ^XA and ^XZ open and close the ZPL format. The barcode is printed first, above the
            // text rows.
            var zpl = new StringBuilder("^XA^CI28\n");
            zpl.AppendFormat("^FO40,30^BY3^BCN,120,Y,N,N^FD{0}^FS\n", label.LabelNum);
            // The text rows start below the barcode, 45 dots apart. Species is at 200, Grade at
            // 245, and so on down to BF at 470.
            int y = 200;
            foreach (var (name, value) in new[] { ("Species", label.Species), ("Grade", label.Grade), ("Thickness", label.Thickness), ("Width", label.Width), ("Vendor", label.Vendor), ("LF", label.LF), ("BF", label.BF) })
            {
                // Values go into the format as they are. AppendFormat writes a null value as empty
                // text, so that row prints only its name.
                zpl.AppendFormat("^FO40,{0}^A0N,36,36^FD{1}: {2}^FS\n", y, name, value);
                y += 45;
            }
            return zpl.Append("^XZ\n").ToString();
        }
        #endregion
    }
}
