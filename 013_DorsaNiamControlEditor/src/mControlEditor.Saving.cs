/*
 * Edits the triggers, conditions and actions of macros. Zone and device selections fill the
 * device, command and group lists that the save handlers later read, so those lists must be chosen
 * first. Each save handler gets zone and item ids from the XmlNode tags of the selected tvMacros
 * node, builds a pipe-separated payload from panel values and sends it through _mServer's Update
 * methods. Dataset row-deletion events ask for confirmation and send confirmed deletes to the
 * thread pool. External conditions are edited as XML text that can be loaded from a file and must
 * parse before saving.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using DorsaNia.mControl.Lib;
using DorsaNia.mHome.Api;
using Console = System.Diagnostics.Debug;

namespace DorsaNia.mControlEditor
{
	public partial class mControlEditor : Form
	{
		delegate int AddNodeToTreeView(TreeNode tNode);
		delegate void ProcessServerEventDelegate(XmlDocument xDoc);
		delegate void RowDeleting(object obj, DataRowChangeEventArgs args);
		delegate void SetDataBinding(object dataSource, string dataMember);

		#region Trigger Conditions
		/// <summary>
		/// Reads the "days|offset|randomness" layout that AddSunriseTrigger and AddSunsetTrigger
		/// write. For example, "&lt;days&gt;|+15|&lt;r&gt;" selects "+15" as the offset. Input with
		/// fewer than three parts throws on the index.
		/// </summary>
		private void LoadSunTriggerInfo(XmlNode xNode)
		{
			string[] conditions = xNode["condition"].InnerText.Split('|');
			ClearDays();
			SetDays(conditions[0]);
			pnlCondition.ConditionOffset.SelectedItem = conditions[1];
			pnlCondition.ConditionRandomness.SelectedItem = conditions[2];
		}

		/// <summary>
		/// Resets the sun-related controls to default values and shows the sun time for the chosen
		/// type. Any type other than "Sunrise" or "Sunset" leaves the label text unchanged.
		/// </summary>
		private void LoadSunTriggerInfo(string type)
		{
			pnlCondition.SunriseSunset.Visible = true;
			pnlCondition.PnlConditionSunOffset.Visible = true;
			pnlCondition.PnlTimeOfDay.Visible = false;
			pnlCondition.ConditionOffset.SelectedItem = "+0";
			pnlCondition.ConditionRandomness.SelectedIndex = 0;
			ClearDays();
			switch (type)
			{
				case "Sunrise":
					pnlCondition.SunriseSunset.Text = "Sun rise is at ";
					pnlCondition.SunriseSunset.Text += SunriseTime;
					break;
				case "Sunset":
					pnlCondition.SunriseSunset.Text = "Sun set is at ";
					pnlCondition.SunriseSunset.Text += SunsetTime;
					break;
			}
		}

		private void cboTriggerZone_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Swaps the device list for the list of the selected zone. Because this changes the
			// data source, the device and command selection handlers run after it.
			pnlCondition.ConditionDevice.DataSource =
				_mServer.DevicesList[((Zone)pnlCondition.TriggerZone.SelectedItem).Id];
		}

		private void cbTriggerDevice_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDeviceCommandsSelection(sender, pnlCondition.ConditionCommand);
		}

		/// <summary>
		/// Fills target with the commands the selected device's module class allows. BINSWITCH
		/// gives ON/OFF and SENSOR gives Dim/Bright. Any other class gives an empty list, and
		/// AddDeviceChangeTrigger reports that as "does not support triggers".
		/// </summary>
		private void SetDeviceCommandsSelection(object sender, ComboBox target)
		{
			// Hidden first so that a device without group support does not keep the group controls
			// of the previously selected device.
			pnlCondition.ConditionGroup.Visible = false;
			pnlCondition.LblConditionGroup.Visible = false;
			ComboBox cbDevice = sender as ComboBox;
			Device d = cbDevice.SelectedItem as Device;
			DeviceModule m = _mServer.DeviceModulesList[d.Module];
			ArrayList reference = new ArrayList();
			if (m.Class == EModuleClass.BINSWITCH.ToString())
			{
				reference.Add("ON");
				reference.Add("OFF");
			}
			if (m.Class == EModuleClass.SENSOR.ToString())
			{
				reference.Add("Dim");
				reference.Add("Bright");
			}
			if (m.GetParamBool("SupportsGroupTrigger", false))
			{
				pnlCondition.ConditionGroup.Visible = true;
				pnlCondition.LblConditionGroup.Visible = true;
				ArrayList numberList = new ArrayList();
				// Builds an inclusive range. Min 2 and max 4 give [2,3,4], and the defaults give
				// [1]. If min is greater than max the list is empty.
				int minimunNo = m.GetParamInt("GroupTriggersMin", 1);
				int maximumNo = m.GetParamInt("GroupTriggersMax", 1);
				int i = minimunNo;
				while (i <= maximumNo)
				{
					numberList.Add(i);
					i++;
				}
				pnlCondition.ConditionGroup.DataSource = numberList;
			}
			target.DataSource = reference;
		}
		#endregion

		#region Button Actions
		/// <summary>
		/// Enables every disabled control in gbMacro. It never disables any, whichever way the box
		/// is checked.
		/// </summary>
		private void chbMacroZone_CheckedChanged(object sender, EventArgs e)
		{
			foreach (Control c in this.gbMacro.Controls)
			{
				if (!c.Enabled)
				{
					c.Enabled = true;
				}
			}
		}

		/// <summary>
		/// A name that failed validation blocks both adding and saving.
		/// </summary>
		private void btSaveAddTrigger_Click(object sender, EventArgs e)
		{
			if (!this.trigger_nameIsValid) return;

			XmlNode tag;
			string tId;
			string zId;
			// For an add, the selected node is directly under the zone node and the trigger id is
			// empty. For a save, the selected node is the trigger, and its zone is two levels up.
			if (sender.Equals(pnlTrigger.AddButton))
			{
				tId = string.Empty;
				tag = (XmlNode)tvMacros.SelectedNode.Parent.Tag;
				zId = tag[ID].InnerText;
			}
			else if (sender.Equals(pnlTrigger.SaveButton))
			{
				tag = (XmlNode)tvMacros.SelectedNode.Tag;
				tId = tag[ID].InnerText;
				tag = (XmlNode)tvMacros.SelectedNode.Parent.Parent.Tag;
				zId = tag[ID].InnerText;
			}
			else return;
			((Button)sender).Enabled = false;
			_mServer.UpdateTrigger(IdStrToInt(tId), pnlTrigger.TriggerName.Text, Convert.ToInt32(zId));
		}

		/// <summary>
		/// Only pnlAction's AddButton takes the add path. Any other sender is treated as a save of
		/// the selected node, which must then carry an ID and a condition element.
		/// </summary>
		private void btSaveAddCondition_Click(object sender, EventArgs eventDetail)
		{
			XmlNode tagZ;
			string tId;
			string cId;

			if (sender.Equals(pnlAction.AddButton))
			{
				tagZ = (XmlNode)tvMacros.SelectedNode.Parent.Tag;
				tId = string.Empty;
				cId = string.Empty;
			}
			else
			{
				tagZ = (XmlNode)tvMacros.SelectedNode.Parent.Parent.Tag;
				tId = ((XmlNode)tvMacros.SelectedNode.Tag)[ID].InnerText;
				cId = ((XmlNode)tvMacros.SelectedNode.Tag)["condition"].InnerText;
			}

			// If the selected item matches none of these cases, nothing is sent.
			switch (pnlAction.ActionType.SelectedItem as string)
			{
				case "Device Change":
					// Add a new DEVICE CHANGE condition
					AddDeviceChangeTrigger(tagZ, tId);
					break;
				case "Device Status":
					// Add a new DEVICE STATUS condition
					AddDeviceStatusTrigger(tagZ, tId);
					break;
				case "IR Event":
					// Add a new IR condition
					AddIRTrigger(tagZ, tId);
					break;
				case "MCE Event":
					// Add a new MCE condition
					AddMCETrigger(tagZ, tId);
					break;
				case "One Time":
					// Add a new ONE-TIME condition
					AddOneTimeTrigger(tagZ, tId);
					break;
				case "Time of Day":
					// Add a new TIME-OF-DAY condition
					AddTimeOfDayTrigger(tagZ, tId);
					break;
				case "Sunrise":
					// Add a new SUNRISE condition
					AddSunriseTrigger(tagZ, tId);
					break;
				case "Sunset":
					// Add a new SUNSET condition
					AddSunsetTrigger(tagZ, tId);
					break;
				case "Time Range":
					// Add a new TIME RANGE condition
					AddTimeRangeTrigger(tagZ, tId);
					break;
				case "Countdown Timer":
					// Add a new COUNTDOWN TIMER condition
					AddCountDownTimerTrigger(tagZ, tId);
					break;
				case "External":
					// Add a new External Condition
					AddExternalCondition(tagZ, tId, cId);
					break;
			}
		}

		/// <summary>
		/// The checks run in the order zone, device, command, so each message points at the first
		/// missing step. The payload is "deviceId|command", for example device 12 with "ON" gives
		/// "12|ON".
		/// </summary>
		private void AddDeviceChangeTrigger(XmlNode xNode, string id)
		{
			if (pnlCondition.TriggerZone.SelectedIndex == -1)
			{
				RedirectToZone();
				return;
			}
			if (pnlCondition.ConditionDevice.SelectedIndex == -1)
			{
				RedirectDevice(GetSecondLevelNode(((Zone)pnlCondition.TriggerZone.SelectedItem).Id.ToString(), ZONE, tvZones));
				return;
			}
			if (pnlCondition.ConditionCommand.SelectedIndex == -1)
			{
				MessageBox.Show(this, "This device does not support triggers", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			_mServer.UpdateCondition(IdStrToInt(id), ETrigConditionType.DEVICECHANGE.ToString(), Convert.ToInt32(xNode[ID].InnerText), string.Concat(new object[] { ((Device)pnlCondition.ConditionDevice.SelectedItem).Id.ToString(), "|", pnlCondition.ConditionCommand.SelectedItem }));
		}

		private void AddDeviceStatusTrigger(XmlNode xNode, string id)
		{
		}

		private void AddIRTrigger(XmlNode xNode, string id)
		{
			if (pnlCondition.ConditionIrCommand.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please add an IR command in mControl", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			_mServer.UpdateCondition(IdStrToInt(id), ETrigConditionType.IR.ToString(), Convert.ToInt32(xNode[ID].InnerText), ((IRCommand)pnlCondition.ConditionIrCommand.SelectedItem).ID);
		}

		private void AddMCETrigger(XmlNode xNode, string id)
		{
			// Payload is "mediaType|action|pcName". Unselected items add nothing between the
			// separators.
			_mServer.UpdateCondition(IdStrToInt(id), ETrigConditionType.MCE.ToString(), Convert.ToInt32(xNode[ID].InnerText), string.Concat(new object[] { pnlCondition.ConditionMediaType.SelectedItem, "|", pnlCondition.ConditionMceAction.SelectedItem, "|", pnlCondition.ConditionPCName.Text }));
		}

		private void AddOneTimeTrigger(XmlNode xNode, string id)
		{
			_mServer.UpdateCondition(IdStrToInt(id), ETrigConditionType.ONETIMEONLY.ToString(), Convert.ToInt32(xNode[ID].InnerText), pnlCondition.OneTimeTrigger.Value.ToString());
		}

		private void AddTimeOfDayTrigger(XmlNode xNode, string id)
		{
			// Payload is "days|time|randomness". The time comes from ToShortTimeString, so its
			// format follows the current culture.
			string days = GetDays();
			_mServer.UpdateCondition(IdStrToInt(id), ETrigConditionType.TIMEOFDAY.ToString(), Convert.ToInt32(xNode[ID].InnerText), string.Concat(new object[] { days, "|", pnlCondition.TriggerTime.Value.ToShortTimeString(), "|", pnlCondition.ConditionRandomness.SelectedItem }));
		}

		private void AddTimeRangeTrigger(XmlNode xNode, string id)
		{
			throw new ApplicationException("This function is not implemeted yet");
		}

		private void AddCountDownTimerTrigger(XmlNode xNode, string id)
		{
			throw new ApplicationException("This function is not implemeted yet");
		}

		private void AddSunriseTrigger(XmlNode xNode, string id)
		{
			// Uses the same "days|offset|randomness" layout that LoadSunTriggerInfo splits.
			_mServer.UpdateCondition(IdStrToInt(id), ETrigConditionType.SUNRISE.ToString(), Convert.ToInt32(xNode[ID].InnerText), string.Concat(new object[] { GetDays(), "|", pnlCondition.ConditionOffset.SelectedItem, "|", pnlCondition.ConditionRandomness.SelectedItem }));
		}

		private void AddSunsetTrigger(XmlNode xNode, string id)
		{
			_mServer.UpdateCondition(IdStrToInt(id), ETrigConditionType.SUNSET.ToString(), Convert.ToInt32(xNode[ID].InnerText), string.Concat(new object[] { GetDays(), "|", pnlCondition.ConditionOffset.SelectedItem, "|", pnlCondition.ConditionRandomness.SelectedItem }));
		}

		/// <summary>
		/// For a save, cmdId is the condition text taken from the selected node. For an add it is
		/// empty.
		/// </summary>
		private void AddExternalCondition(XmlNode xNode, string id, string cmdId)
		{
			try
			{
				// The document is parsed only to check that the text is well formed and is then
				// discarded. Any parse exception shows the message and stops the save.
				XmlDocument xDoc = new XmlDocument();
				xDoc.LoadXml(this.rtbExTrigger.Text);
			}
			catch
			{
				MessageBox.Show(this, "XSL not well formed", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			_mServer.UpdateCommand(IdStrToInt(cmdId), pnlCondition.ExTriggerName.Text, 'T', ETrigConditionType.EXTERNAL.ToString(), rtbExTrigger.Text);
		}

		private void AddDeviceAction(XmlNode xNode, string id)
		{
			if (pnlAction.ActionDevice.SelectedIndex == -1)
			{
				MessageBox.Show(this, "There are no devices in this zone");
				return;
			}
			if (pnlAction.ActionDevCmd.SelectedIndex == -1)
			{
				MessageBox.Show(this, "This device does not support actions", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			_mServer.UpdateAction(IdStrToInt(id), EMacroActionType.DEVICE.ToString(), Convert.ToInt32(xNode[ID].InnerText), pnlAction.PnlActionDevice.ActionCommandText);
		}

		/// <summary>
		/// Moving focus to the add button first makes the time fields lose focus, so their
		/// validation runs and sets the flags before they are read.
		/// </summary>
		private void AddDelayAction(XmlNode xNode, string id)
		{
			pnlAction.AddButton.Focus();
			if (this.hourIsValid && this.minuteIsValid && this.secondIsValid)
			{
				// The flags are cleared after use, so the next delay save needs fresh validation.
				this.hourIsValid = false;
				this.minuteIsValid = false;
				this.secondIsValid = false;
				_mServer.UpdateAction(IdStrToInt(id), EMacroActionType.DELAY.ToString(), Convert.ToInt32(xNode[ID].InnerText), this.pnlAction.PnlActionDevice.ActionCommandText);
			}
		}

		private void AddIRAction(XmlNode xNode, string id)
		{
			if (pnlAction.ActionIRCommand.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please add an IR command in mControl", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			if (pnlAction.ActionIRDevice.SelectedIndex == -1)
			{
				MessageBox.Show(this, "Please connect the GC-100 to mControl", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			_mServer.UpdateAction(IdStrToInt(id), EMacroActionType.IR.ToString(), Convert.ToInt32(xNode[ID].InnerText), this.pnlAction.PnlActionDevice.ActionCommandText);
		}

		private void AddMacroAction(XmlNode xNode, string id)
		{
			_mServer.UpdateAction(IdStrToInt(id), EMacroActionType.MACRO.ToString(), Convert.ToInt32(xNode[ID].InnerText), this.pnlAction.PnlActionDevice.ActionCommandText);
		}

		private void AddRunAppAction(XmlNode xNode, string id)
		{
			_mServer.UpdateAction(IdStrToInt(id), EMacroActionType.RUNAPP.ToString(), Convert.ToInt32(xNode[ID].InnerText), this.pnlAction.PnlActionDevice.ActionCommandText);
		}

		private void AddSendMailAction(XmlNode xNode, string id)
		{
			// The trimmed text is written back to the boxes, so the empty checks treat
			// whitespace-only input as empty.
			pnlAction.ActionMailServer.Text = pnlAction.ActionMailServer.Text.Trim();
			pnlAction.ActionMailTo.Text = pnlAction.ActionMailTo.Text.Trim();
			if (pnlAction.ActionMailServer.Text == string.Empty)
			{
				MessageBox.Show(this, "Please specify the address of the SMPT server", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				pnlAction.ActionMailServer.Focus();
				return;
			}
			if (pnlAction.ActionMailTo.Text == string.Empty)
			{
				MessageBox.Show(this, "Please specify the email address of the recipient", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				pnlAction.ActionMailTo.Focus();
				return;
			}
			Regex rx = new Regex("\\w+([-+.']\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*");
			if (!rx.IsMatch(pnlAction.ActionMailTo.Text))
			{
				MessageBox.Show(this, "Please specify a valid email address for the recipient", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			_mServer.UpdateAction(IdStrToInt(id), EMacroActionType.EMAIL.ToString(), Convert.ToInt32(xNode[ID].InnerText), pnlAction.PnlActionDevice.ActionCommandText);
		}
		#endregion

		#region Redirect Functions
		private void RedirectToZone()
		{
			MessageBox.Show(this, "Please create a new zone", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			tcMain.SelectedTab = tpZones;
		}

		/// <summary>
		/// Shows the zones tab with the given zone node selected, so the user can add a device
		/// there.
		/// </summary>
		private void RedirectDevice(TreeNode zone)
		{
			MessageBox.Show(this, "There are no devices in that zone. Please add a device", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			tcMain.SelectedTab = tpZones;
			tvZones.SelectedNode = zone;
		}
		#endregion

		/// <summary>
		/// When the new device list leaves nothing selected, for example an empty zone, the command
		/// list is cleared so it does not show commands for a device that is no longer listed.
		/// </summary>
		private void cbActionDevice_DataSourceChanged(object sender, EventArgs e)
		{
			ComboBox cb = sender as ComboBox;
			if (cb.SelectedIndex == -1) pnlAction.ActionDevCmd.DataSource = null;
		}

		#region StronglyTyped Dataset Events

		#region Triggers Data Set

		/// <summary>
		/// The handler does not cancel the delete. A Yes queues DeleteTrigger on a pool thread with
		/// the row id, so the server call does not block the UI. A No only enables tmRejectChanges.
		/// </summary>
		private void Trigger_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			string text = "Delete Trigger?";
			string caption = "Deleting Trigger";
			MessageBoxIcon icon = MessageBoxIcon.Question;
			MessageBoxButtons buttons = MessageBoxButtons.YesNo;
			DialogResult dr = MessageBox.Show(this, text, caption, buttons, icon);
			if (dr == DialogResult.Yes)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(DeleteTrigger), e.Row[ID].ToString());
			}
			else tmRejectChanges.Enabled = true;
		}

		#endregion

		#region Conditions Data Set

		/// <summary>
		/// Works the same way as Trigger_RowDeleting, but queues DeleteCondition with the condition
		/// row's id.
		/// </summary>
		private void Condition_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			string text = "Delete Condition?";
			string caption = "Deleting Condition";
			MessageBoxIcon icon = MessageBoxIcon.Question;
			MessageBoxButtons buttons = MessageBoxButtons.YesNo;
			DialogResult dr = MessageBox.Show(this, text, caption, buttons, icon);
			if (dr == DialogResult.Yes)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(DeleteCondition), e.Row[ID].ToString());
			}
			else tmRejectChanges.Enabled = true;
		}

		#endregion

		#region External trigger(s) and condition(s) Events

		private void miOpenXSL_Click(object sender, EventArgs e)
		{
			// Sets the dialog's starting location to the application executable's path.
			ofdOpenXSL.InitialDirectory = Application.ExecutablePath;
			ofdOpenXSL.ShowDialog();
		}

		private void ofdOpenXSL_FileOk(object sender, CancelEventArgs e)
		{
			try
			{
				// Reads line by line and joins the lines with "\n". As a result, CRLF line endings
				// become LF and the text always ends with a newline, even if the file did not.
				StreamReader file = File.OpenText(ofdOpenXSL.FileName);
				string line = file.ReadLine();
				StringBuilder buffer = new StringBuilder();
				while (line != null)
				{
					buffer.Append(line + "\n");
					line = file.ReadLine();
				}
				file.Close();
				this.rtbExTrigger.Text = buffer.ToString();
			}
			catch (Exception ex)
			{
				// Any read error shows the full exception text, and the editor text stays as it
				// was.
				MessageBox.Show(this, ex.ToString());
			}
		}

		/// <summary>
		/// Makes the open-XSL menu item visible exactly when the external condition group is shown.
		/// </summary>
		private void gbExCondition_VisibleChanged(object sender, EventArgs e)
		{
			GroupBox gb = sender as GroupBox;
			if (gb.Visible) miOpenXSL.Visible = true;
			else miOpenXSL.Visible = false;
		}

		private void btNewEvent_Click(object sender, EventArgs e)
		{
			gbExCondition.Visible = true;
			gbExCondition.BringToFront();
		}

		#endregion

		#endregion
	}
}
