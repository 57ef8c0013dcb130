using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using RenleTro.Evermark.Core;
using RenleTro.Logger;
using RenleTro.Windows.Forms;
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
		private void HandleTileItemClick(object sender, DevExpress.XtraEditors.TileItemEventArgs e)
		{
			try
			{
				bool found = false;
				DevExpress.XtraEditors.TileItem item = e.Item;
				string labelNum = item.Elements[0].Text;
				string labelTime = item.Elements[1].Text;
				Dictionary<EvermarkLabel, EvermarkLabel> labelChanges = new Dictionary<EvermarkLabel, EvermarkLabel>();
				foreach (EvermarkLabel label in PrintQueue)
				{
					if ((object)label == item.Tag)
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
									new RenleTro.Evermark.Core.UnitMaster(CurrentProductionRun.ProdRun, Conversions.ToLong(label.LabelNum),
										Conversions.ToLong(label.LabelNum), 0M, "", UnusedMaterialAmt,
										mMachineCenter.InputQuantityUnit, "", 0, mMachineCenter.MachineCenter,
										"", "");
								CoreResponse oResponse4 = null;
								if (!coreClient.UnitMaster_Insert(newUMOut, ref oResponse4))
								{
									BigMessageBox.Show("ERROR:" + Environment.NewLine + oResponse4.ErrMsg, Conversions.ToString(0), (MessageBoxButtons)MessageBoxIcon.Exclamation, MessageBoxIcon.None);
									AppLogger.LogMsg(LogLevel.Error, "[ UNIT MASTER CONTROL ERROR ] - {0}", oResponse4.ErrMsg);
									return;
								}

								int remainingAmt = ExtractNumber(labelTime);
								foreach (RenleTro.Evermark.Core.UnitMaster usableInboundUnit in UnitMasters)
								{
									if (usableInboundUnit.UnusedMaterialAmt > 0)
									{
										var newUMIn =
											new RenleTro.Evermark.Core.UnitMaster(CurrentProductionRun.ProdRun,
												Conversions.ToLong(usableInboundUnit.InboundUnit),
												Conversions.ToLong(label.LabelNum), 0M, "", 0,
												mMachineCenter.InputQuantityUnit, "", 0,
												mMachineCenter.MachineCenter, "", "");
										CoreResponse oResponse5 = null;
										if (!coreClient.UnitMaster_Insert(newUMIn, ref oResponse5))
										{
											BigMessageBox.Show("ERROR:" + Environment.NewLine + oResponse5.ErrMsg, Conversions.ToString(0), (MessageBoxButtons)MessageBoxIcon.Exclamation, MessageBoxIcon.None);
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
									string useMe = BuildEvermarkLabel(ticket.mEvermarkLabel);
									LabelPrinter.SendLabelFormat(useMe);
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
										item.Elements[1].Text = labelTime;
									}
									else
									{
										DevExpress.XtraEditors.TileItemElement ele = new DevExpress.XtraEditors.TileItemElement();
										ele.Text = labelTime;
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
								foreach (KeyValuePair<EvermarkLabel, EvermarkLabel> change in labelChanges)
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
					coreClient.TicketLog_GetByLabelNum(text.ToString().PadLeft(6, '0'), ref oResponse7);
					if (!oResponse7.IsError && oResponse7.TicketResponse != null)
					{
						using (FrmTicket ticket2 = new FrmTicket(this, oResponse7.TicketResponse, Bypass: true, PerformDataLoad: false, EditMode: false, item, false))
						{
							if (ticket2.ShowDialog() == DialogResult.OK)
							{
								string useMe2 = BuildEvermarkLabel(oResponse7.TicketResponse);
								LabelPrinter.SendLabelFormat(useMe2);
							}
						}
						return;
					}
					coreClient.TicketLog_GetByLabelNum(text.ToString().PadLeft(5, '0'), ref oResponse7);
					if (!oResponse7.IsError && oResponse7.TicketResponse != null)
					{
						using (FrmTicket ticket3 = new FrmTicket(this, oResponse7.TicketResponse, Bypass: true, PerformDataLoad: false, EditMode: false, item, false))
						{
							if (ticket3.ShowDialog() == DialogResult.OK)
							{
								string useMe3 = BuildEvermarkLabel(oResponse7.TicketResponse);
								LabelPrinter.SendLabelFormat(useMe3);
							}
						}
						return;
					}

					BigMessageBox.Show("Manually lookup ticket # " + CurrentLabelNum + " to attach it the machine center." + Environment.NewLine + oResponse7.ErrMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.None);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				if (!ex.Message.Contains("StatusChangedEventArgs"))
				{
					BigMessageBox.Show("DEVEXPRESS RUNTIME ERROR - " + ex.Message, Conversions.ToString(0), (MessageBoxButtons)MessageBoxIcon.Exclamation, MessageBoxIcon.None);
					AppLogger.LogMsg(LogLevel.Error, "[ UNIT MASTER CONTROL DEVEXPRESS ERROR EVENT] - {0}", ex.Message);
				}

				ProjectData.ClearProjectError();
			}
		}

		public void checkIfProdRunWasExitedWithUnits()
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(CurrentProductionRun.InboundUnits))
				{
					List<string> usedInboundUnitArray =
						CurrentProductionRun.InboundUnits.Split(',').ToList();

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
					List<string> usedOutboundUnitArray = CurrentProductionRun.OutboundUnits.Split(',').ToList();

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
				ProjectData.SetProjectError(e);
				AppLogger.LogMsg(LogLevel.Error, "[ PRODUCTION RUN UNIT CHECK ERROR ] - {0}", e.Message);
				ProjectData.ClearProjectError();
			}
		}

	}
}
