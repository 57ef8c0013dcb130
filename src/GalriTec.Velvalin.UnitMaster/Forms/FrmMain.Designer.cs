using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using NorthernApex.Velvalin.Core;
using NorthernApex.Logger;
using NorthernApex.Windows.Forms;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace GalriTec.Velvalin.UnitMaster
{
	public partial class FrmMain : Form
	{
		private System.ComponentModel.IContainer components;
		private Label lblProductionRun, lblMachineCenter, lblBarcodeStatus, lblPrinterStatus, lblCoreWaitWarning;
		private Label lblInboundUnits, lblInboundNone, lblUMAvailable, lblPrevScanUnit, lblOutboundUnits, lblOutboundNone, lblUMUsed, lblSummary;
		private ComboBox cbMachineCenters, cbOutputProcess;
		private TextBox txTicketNum;
		private Button btnMenu, btnStartProductionRun, btnCreateOutbound, btnUseRemaining, btnEndProdRun, btnExitTreeView;
		private DevExpress.XtraTab.XtraTabControl TabControlMain;
		private DevExpress.XtraTab.XtraTabPage tbpInboundOutbound, tbpSummary, tbpTreeViewer;
		private DevExpress.XtraEditors.TileControl tcInbound, tcOutbound;
		private DevExpress.XtraEditors.TileGroup tgInbound, tgOutbound;
		private DataGridView dgvSummary;
		private ContextMenuStrip cmsMenu;
		private Timer tmrStatus, tmrUnitMaster, tmrProductionRun;
		private ToolTip toolTip;

		public FrmMain()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				components?.Dispose();
				barcodeEngine?.Stop();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			Font = new Font("Lucida Sans Unicode", 11f);
			Text = "Unit Master";
			ClientSize = new Size(1024, 700);
			Label TopLabel(string text) => new Label { Text = text, Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
			Button BarButton(string text) => new Button { Text = text, Size = new Size(230, 55), Visible = false };

			lblProductionRun = new Label { Text = "Production Run:", AutoSize = true, Location = new Point(8, 14) };
			lblMachineCenter = new Label { Text = "Machine Center:", AutoSize = true, Location = new Point(250, 14), Visible = false };
			cbMachineCenters = new ComboBox { Location = new Point(390, 10), Width = 170, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
			lblBarcodeStatus = new Label { Text = "No Scanners", TextAlign = ContentAlignment.MiddleCenter, Location = new Point(570, 8), Size = new Size(170, 34) };
			lblPrinterStatus = new Label { Text = "Printer: Initializing", TextAlign = ContentAlignment.MiddleCenter, Location = new Point(745, 8), Size = new Size(180, 34), BackColor = Color.Yellow };
			btnMenu = new Button { Text = "Menu", Dock = DockStyle.Right, Width = 90 };
			var topPanel = new Panel { Dock = DockStyle.Top, Height = 50 };
			topPanel.Controls.AddRange(new Control[] { lblProductionRun, lblMachineCenter, cbMachineCenters, lblBarcodeStatus, lblPrinterStatus, btnMenu });

			btnStartProductionRun = BarButton("Start Production");
			btnCreateOutbound = BarButton("Create Outbound");
			btnUseRemaining = BarButton("Use Remaining");
			btnEndProdRun = BarButton("End Production Run");
			btnExitTreeView = BarButton("Exit Tree Viewer");
			var bottomPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 65 };
			bottomPanel.Controls.AddRange(new Control[] { btnStartProductionRun, btnCreateOutbound, btnUseRemaining, btnEndProdRun, btnExitTreeView });

			lblCoreWaitWarning = new Label { Text = "Waiting for Core...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Lucida Sans Unicode", 24f), ForeColor = Color.DarkRed };

			tgInbound = new DevExpress.XtraEditors.TileGroup();
			tgOutbound = new DevExpress.XtraEditors.TileGroup();
			tcInbound = new DevExpress.XtraEditors.TileControl { Dock = DockStyle.Fill };
			tcOutbound = new DevExpress.XtraEditors.TileControl { Dock = DockStyle.Fill };
			tcInbound.Groups.Add(tgInbound);
			tcOutbound.Groups.Add(tgOutbound);
			lblInboundUnits = TopLabel("Inbound Units");
			lblInboundNone = TopLabel("No inbound units.");
			lblUMAvailable = TopLabel("");
			lblPrevScanUnit = TopLabel("");
			lblOutboundUnits = TopLabel("Outbound Units");
			lblOutboundNone = TopLabel("No outbound units.");
			lblUMUsed = TopLabel("");
			var inboundPanel = new Panel { Dock = DockStyle.Fill };
			inboundPanel.Controls.AddRange(new Control[] { tcInbound, lblPrevScanUnit, lblUMAvailable, lblInboundNone, lblInboundUnits });
			var outboundPanel = new Panel { Dock = DockStyle.Fill };
			outboundPanel.Controls.AddRange(new Control[] { tcOutbound, lblUMUsed, lblOutboundNone, lblOutboundUnits });
			var unitsTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
			unitsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
			unitsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
			unitsTable.Controls.Add(inboundPanel, 0, 0);
			unitsTable.Controls.Add(outboundPanel, 1, 0);
			tbpInboundOutbound = new DevExpress.XtraTab.XtraTabPage { Text = "Inbound / Outbound" };
			tbpInboundOutbound.Controls.Add(unitsTable);

			lblSummary = TopLabel("Production Run Summary");
			dgvSummary = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
			dgvSummary.Columns.Add("colItem", "Item");
			dgvSummary.Columns.Add("colValue", "Value");
			tbpSummary = new DevExpress.XtraTab.XtraTabPage { Text = "Summary" };
			tbpSummary.Controls.AddRange(new Control[] { dgvSummary, lblSummary });

			cbOutputProcess = new ComboBox { Location = new Point(180, 20), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
			txTicketNum = new TextBox { Location = new Point(180, 65), Width = 250 };
			tbpTreeViewer = new DevExpress.XtraTab.XtraTabPage { Text = "Tree Viewer" };
			tbpTreeViewer.Controls.AddRange(new Control[] { new Label { Text = "Output process:", Location = new Point(20, 24), AutoSize = true }, cbOutputProcess, new Label { Text = "Ticket #:", Location = new Point(20, 68), AutoSize = true }, txTicketNum });

			TabControlMain = new DevExpress.XtraTab.XtraTabControl { Dock = DockStyle.Fill, Visible = false };
			TabControlMain.TabPages.AddRange(new TabPage[] { tbpInboundOutbound, tbpSummary, tbpTreeViewer });

			cmsMenu = new ContextMenuStrip(components);
			cmsMenu.Items.Add("Tree Viewer", null, ShowTreeViewer);
			cmsMenu.Items.Add("Options", null, OpenOptions);
			cmsMenu.Items.Add("Exit", null, ExitApplication);
			cmsMenu.Closed += OnMenuClosed;
			btnMenu.Click += ShowMenuOnButtonClick;
			btnExitTreeView.Click += ExitTreeViewer;
			btnStartProductionRun.Click += StartProductionRun;
			btnEndProdRun.Click += EndProductionRun;
			btnCreateOutbound.Click += CreateOutbound;
			btnUseRemaining.Click += UseRemaining;
			tcOutbound.ItemClick += HandleTileItemClick;
			tcInbound.ItemClick += HandleInboundTileClick;

			tmrStatus = new Timer(components) { Interval = 1000 };
			tmrStatus.Tick += UpdateStatusIndicators;
			tmrUnitMaster = new Timer(components);
			tmrProductionRun = new Timer(components);
			toolTip = new ToolTip(components);

			Controls.AddRange(new Control[] { TabControlMain, lblCoreWaitWarning, bottomPanel, topPanel });
		}

		private void HandleTileItemClick(object sender, DevExpress.XtraEditors.TileItemEventArgs e)
		{
			try
			{
				bool found = false;
				DevExpress.XtraEditors.TileItem item = e.Item;
				string labelNum = item.Elements[0].Text;
				string description = item.Elements[1].Text;
				Dictionary<VelvalinLabel, VelvalinLabel> labelChanges = new Dictionary<VelvalinLabel, VelvalinLabel>();
				foreach (VelvalinLabel label in PrintQueue)
				{
					if (label == item.Tag)
					{
						found = true;
						using (FrmTicket ticket = new FrmTicket(this, label, Bypass: false, PerformDataLoad: false, EditMode: false, item, suppressOutboundClick))
						{
							if (ticket.ShowDialog() == DialogResult.OK)
							{
								labelChanges[label] = ticket.mEvermarkLabel;
								CoreTicketLogResponse oResponse3 = new CoreTicketLogResponse();
								if (Operators.CompareString(label.Direction, "OUT", TextCompare: false) == 0)
								{
									coreClient.TicketLog_GetHighestLabelNum("OUT", ref oResponse3);

									if (oResponse3 != null && (oResponse3.LabelNum != null || oResponse3.ErrCode == ErrorCode.NoRecordsFound) && (!oResponse3.IsError || oResponse3.ErrCode == ErrorCode.NoRecordsFound))
									{
										if (oResponse3.ErrCode == ErrorCode.NoRecordsFound)
										{
											CurrentLabelNum = 1;
											label.LabelNum = CurrentLabelNum.ToString().PadLeft(6, '0');
										}
										else if (!string.IsNullOrWhiteSpace(oResponse3.LabelNum))
										{
											CurrentLabelNum = Convert.ToInt32(oResponse3.LabelNum);
											CurrentLabelNum++;
											label.LabelNum = CurrentLabelNum.ToString().PadLeft(6, '0');
										}
									}
									else
									{
										AppLogger.LogMsg(LogLevel.Important, "[ TICKETLOG API CALL ERROR ] - {0}", oResponse3.ErrMsg);
										BigMessageBox.Show("Could Not Retrieve Highest Outbound Ticket #" + Environment.NewLine + "Contact ertaining System Administrator.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
										return;
									}
								}
								else if (Operators.CompareString(label.Direction, "INB", TextCompare: false) == 0)
								{
									coreClient.TicketLog_GetHighestLabelNum("INB", ref oResponse3);

									if (oResponse3 != null && (oResponse3.LabelNum != null || oResponse3.ErrCode == ErrorCode.NoRecordsFound) && (!oResponse3.IsError || oResponse3.ErrCode == ErrorCode.NoRecordsFound))
									{
										if (oResponse3.ErrCode == ErrorCode.NoRecordsFound)
										{
											CurrentLabelNum = 1;
											label.LabelNum = CurrentLabelNum.ToString().PadLeft(5, '0');
										}
										else if (!string.IsNullOrWhiteSpace(oResponse3.LabelNum))
										{
											CurrentLabelNum = Convert.ToInt32(oResponse3.LabelNum);
											CurrentLabelNum++;
											label.LabelNum = CurrentLabelNum.ToString().PadLeft(5, '0');
										}
									}
									else
									{
										AppLogger.LogMsg(LogLevel.Important, "[ TICKETLOG API CALL ERROR ] - {0}", oResponse3.ErrMsg);
										BigMessageBox.Show("Could Not Retrieve Highest Outbound Ticket #" + Environment.NewLine + "Contact ertaining System Administrator.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
										return;
									}
								}
								int UnusedMaterialAmt = 0;
								if (Operators.CompareString(mMachineCenter.OutputQuantityUnit, "BF", TextCompare: false) == 0 || Operators.CompareString(mMachineCenter.OutputQuantityUnit, "LF", TextCompare: false) == 0)
								{
									UnusedMaterialAmt = Conversions.ToInteger(label.LF);
								}
								else if (Operators.CompareString(mMachineCenter.OutputQuantityUnit, "MBF", TextCompare: false) == 0)
								{
									UnusedMaterialAmt = Conversions.ToInteger(label.BF);
								}
								else
								{
									UnusedMaterialAmt = 0;
								}
								var newUMOut =
									new NorthernApex.Velvalin.Core.UnitMaster(CurrentProductionRun.ProdRun, Conversions.ToLong(label.LabelNum),
										Conversions.ToLong(label.LabelNum), 0M, "", UnusedMaterialAmt,
										mMachineCenter.InputQuantityUnit, "", 0, mMachineCenter.MachineCenter,
										"", "");
								CoreResponse oResponse4 = null;
								if (!coreClient.UnitMaster_Insert(newUMOut, ref oResponse4))
								{
									BigMessageBox.Show("ERROR:" + Environment.NewLine + oResponse4.ErrMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
									AppLogger.LogMsg(LogLevel.Error, "[ UNIT MASTER CONTROL ERROR ] - {0}", oResponse4.ErrMsg);
									return;
								}

								int remainingAmt = ExtractNumber(description);
								foreach (NorthernApex.Velvalin.Core.UnitMaster usableInboundUnit in UnitMasters)
								{
									if (usableInboundUnit.UnusedMaterialAmt > 0)
									{
										var newUMIn =
											new NorthernApex.Velvalin.Core.UnitMaster(CurrentProductionRun.ProdRun,
												Conversions.ToLong(usableInboundUnit.InboundUnit),
												Conversions.ToLong(label.LabelNum), 0M, "", 0,
												mMachineCenter.InputQuantityUnit, "", 0,
												mMachineCenter.MachineCenter, "", "");
										CoreResponse oResponse5 = null;
										if (!coreClient.UnitMaster_Insert(newUMIn, ref oResponse5))
										{
											BigMessageBox.Show("ERROR:" + Environment.NewLine + oResponse5.ErrMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
											AppLogger.LogMsg(LogLevel.Error, "[ UNIT MASTER CONTROL ERROR ] - {0}", oResponse5.ErrMsg);
											return;
										}
									}

									if (usableInboundUnit.UnusedMaterialAmt > remainingAmt)
									{
										break;
									}
									remainingAmt -= usableInboundUnit.UnusedMaterialAmt;
								}

								if (ticket.mEvermarkLabel.FGDetails != null)
								{
									int lastIndex = ticket.mEvermarkLabel.FGDetails.Count - 1;
									for (int j = 0; j <= lastIndex; j++)
									{
										ticket.mEvermarkLabel.FGDetails[j].LabelNum = ticket.mEvermarkLabel.LabelNum;
									}
								}
								CoreResponse oResponse6 = null;
								coreClient.TicketLog_Insert(ticket.mEvermarkLabel, ref oResponse6);
								if (!oResponse6.IsError)
								{
									string zpl = BuildEvermarkLabel(ticket.mEvermarkLabel);
									LabelPrinter.SendLabelFormat(zpl);
									PrintedLabelNums.Add(ticket.mEvermarkLabel.LabelNum);
									item.AppearanceItem.Normal.BackColor = Color.DarkGreen;
									item.Checked = true;
									if (Operators.CompareString(mMachineCenter.OutputQuantityUnit, "MBF", TextCompare: false) == 0)
									{
										TotalOutput += Conversions.ToInteger(ticket.mEvermarkLabel.BF);
										lblUMUsed.Text = "Qty OUT: " + TotalOutput + " " + mMachineCenter.OutputQuantityUnit;
										ConsumeMaterial(true, Conversions.ToInteger(ticket.mEvermarkLabel.BF), null);
									}
									else if (Operators.CompareString(mMachineCenter.OutputQuantityUnit, "BF", TextCompare: false) == 0 || Operators.CompareString(mMachineCenter.OutputQuantityUnit, "LF", TextCompare: false) == 0)
									{
										TotalOutput += Conversions.ToInteger(ticket.mEvermarkLabel.LF);
										lblUMUsed.Text = "Qty OUT: " + TotalOutput + " " + mMachineCenter.OutputQuantityUnit;
										ConsumeMaterial(true, Conversions.ToInteger(ticket.mEvermarkLabel.LF), null);
									}

									if (item.Elements.Count > 0)
									{
										item.Elements[0].Text = label.LabelNum;
									}

									if (item.Elements.Count > 1)
									{
										item.Elements[1].Text = description;
									}
									else
									{
										DevExpress.XtraEditors.TileItemElement ele = new DevExpress.XtraEditors.TileItemElement();
										ele.Text = description;
										ele.TextAlignment = DevExpress.XtraEditors.TileItemContentAlignment.MiddleCenter;
										item.Elements.Add(ele);
									}

									item.AppearanceItem.Normal.Font = new Font("Lucida Grande", 11f, FontStyle.Regular);
									item.Tag = label;
									PrintQueue.Remove(label);
								}
								else
								{
									AppLogger.LogMsg(LogLevel.Important, "[ INSERT NEW TICKET LOG API FAILURE ] - {0}", oResponse6.ErrMsg);
									BigMessageBox.Show("Error inserting new ticket into ticket log." + Environment.NewLine + oResponse6.ErrMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
								}
							}
							else
							{
								foreach (KeyValuePair<VelvalinLabel, VelvalinLabel> change in labelChanges)
								{
									PrintQueue.Remove(change.Key);
									PrintQueue.Add(change.Value);
								}
							}
						}

						break;
					}
				}

				if (!found)
				{
					string text = labelNum;
					if (Operators.CompareString(labelNum, "", TextCompare: false) == 0)
					{
						text = Conversions.ToString(CurrentLabelNum);
					}

					CoreTicketLogResponse oResponse7 = null;
					coreClient.TicketLog_GetByLabelNum(text.PadLeft(6, '0'), ref oResponse7);
					if (!oResponse7.IsError && oResponse7.TicketResponse != null)
					{
						using (FrmTicket ticket2 = new FrmTicket(this, oResponse7.TicketResponse, Bypass: true, PerformDataLoad: false, EditMode: false, item, false))
						{
							if (ticket2.ShowDialog() == DialogResult.OK)
							{
								string zpl = BuildEvermarkLabel(oResponse7.TicketResponse);
								LabelPrinter.SendLabelFormat(zpl);
							}
						}
						return;
					}
					coreClient.TicketLog_GetByLabelNum(text.PadLeft(5, '0'), ref oResponse7);
					if (!oResponse7.IsError && oResponse7.TicketResponse != null)
					{
						using (FrmTicket ticket3 = new FrmTicket(this, oResponse7.TicketResponse, Bypass: true, PerformDataLoad: false, EditMode: false, item, false))
						{
							if (ticket3.ShowDialog() == DialogResult.OK)
							{
								string zpl = BuildEvermarkLabel(oResponse7.TicketResponse);
								LabelPrinter.SendLabelFormat(zpl);
							}
						}
						return;
					}

					BigMessageBox.Show("Manually lookup ticket # " + text + " to attach it the machine center." + Environment.NewLine + oResponse7.ErrMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.None);
				}
			}
			catch (Exception ex)
			{
				if (!ex.Message.Contains("StatusChangedEventArgs"))
				{
					BigMessageBox.Show("DEVEXPRESS RUNTIME ERROR - " + ex.Message, "0", (MessageBoxButtons)MessageBoxIcon.Exclamation, MessageBoxIcon.None);
					AppLogger.LogMsg(LogLevel.Error, "[ UNIT MASTER CONTROL DEVEXPRESS ERROR EVENT] - {0}", ex.Message);
				}
			}
		}

		public void checkIfProdRunWasExitedWithUnits()
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(CurrentProductionRun.InboundUnits))
				{
					List<string> usedInboundUnitArray =
						CurrentProductionRun.InboundUnits.Split('/').ToList();

					foreach (string labelNum in usedInboundUnitArray)
					{
						if (!string.IsNullOrWhiteSpace(labelNum))
						{
							AddScannedUnit(labelNum.PadLeft(6, '0'));
						}
					}
				}

				if(!string.IsNullOrWhiteSpace(CurrentProductionRun.OutboundUnits))
				{
					List<string> usedOutboundUnitArray = CurrentProductionRun.OutboundUnits.Split('/').ToList();

					foreach (string labelNum in usedOutboundUnitArray)
					{
						if (!string.IsNullOrWhiteSpace(labelNum))
						{
							BackStepOutboundTicketForClosedProdRun(labelNum);
						}
					}
				}
			}
			catch (Exception e)
			{
				AppLogger.LogMsg(LogLevel.Error, "[ PRODUCTION RUN UNIT CHECK ERROR ] - {0}", e.Message);
			}
		}

	}
}
