/*
 * Handles the editor form's user-interface events for zones, devices, macros, actions and
 * triggers, turning clicks, drags and combo-box choices into calls on _mServer or edits to the
 * _dsXML data set. Each tree node carries an XmlNode in its Tag, and most handlers read the
 * selected node's Tag and pass its ID child's text on. The delete handlers ask for confirmation
 * first; a No answer starts tmRejectChanges instead, and either answer sets userInitiated. The
 * drag handlers share prevNode to track the highlighted drop target across ItemDrag, DragOver and
 * DragDrop. The action and trigger type combos hide the Panels in their group box and then show
 * and fill the panel for the chosen type, while the XmlNode overloads refill those panels from
 * pipe-separated strings.
 */
using System;
using System.Data;
using System.Drawing;
using System.Xml;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using DorsaNia.mControl.Lib;

namespace DorsaNia.mControlEditor
{
	public partial class mControlEditor : System.Windows.Forms.Form
	{
        /// <summary>
        /// Asks for confirmation before deleting the zone whose XmlNode sits in the selected
        /// tvZones node's Tag, then deletes it on the UI thread by passing that node's ID text to
        /// DeleteZone.
        /// </summary>
        void pnlZone_DeleteClicked(object sender, EventArgs e)
        {
            if (tvZones.SelectedNode != null)
            {
                XmlNode xmlNode = (System.Xml.XmlNode)tvZones.SelectedNode.Tag;
                string msg = "Delete Zone?";
                string title = "Deleting Zone";
                MessageBoxIcon icon = MessageBoxIcon.Question;
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                if (MessageBox.Show(this, msg, title, buttons, icon) == DialogResult.Yes)
                {
                    DeleteZone(xmlNode[ID].InnerText);
                }
                else
                {
                    // Declining the delete starts the tmRejectChanges timer, and nothing is
                    // deleted.
                    tmRejectChanges.Enabled = true;
                }

                // userInitiated is set after either answer, but not when no node was selected.
                userInitiated = true;
            }
            else
            {
                MessageBox.Show(this, "No Zone seleced. Please select a Zone", "No Zone", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Works like the zone delete, but passes the selected node's ID text to DeleteDevice; the
        /// selection is read from tvZones, where device nodes appear.
        /// </summary>
        void plDevice_DeleteClicked(object sender, EventArgs e)
        {
            if (tvZones.SelectedNode != null)
            {
                XmlNode xmlNode = (System.Xml.XmlNode)tvZones.SelectedNode.Tag;
                string msg = "Delete Device?";
                string title = "Deleting Device";
                MessageBoxIcon icon = MessageBoxIcon.Question;
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                if (MessageBox.Show(this, msg, title, buttons, icon) == DialogResult.Yes)
                {
                    DeleteDevice(xmlNode[ID].InnerText);
                }
                else
                {
                    tmRejectChanges.Enabled = true;
                }

                userInitiated = true;
            }
            else
            {
                MessageBox.Show(this, "No Device seleced. Please select a Device", "No Device", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Runs after the save dialog is confirmed and writes all of _dsXML to the chosen file; an
        /// exception is shown as full text and does not cancel the dialog.
        /// </summary>
        private void sfdExportToXML_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try 
			{
				_dsXML.WriteXml(sfdExportToXML.FileName);
			} 
			catch(Exception ex) 
			{
				MessageBox.Show(this, ex.ToString());
			}
		}

		/// <summary>
		/// Raises the group box to the top of the z-order each time it is shown or hidden, so it is
		/// drawn over overlapping sibling controls.
		/// </summary>
		private void gbCamera_VisibleChanged(object sender, System.EventArgs e)
		{
			GroupBox gb = (GroupBox)sender;
			gb.BringToFront();
		}

        /// <summary>
        /// Only nodes whose XmlNode is named DEVICE start a drag, so zones cannot be moved.
        /// prevNode is seeded with the dragged node so the first DragOver call has a node whose
        /// highlight it can clear.
        /// </summary>
        private void tvZones_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
        {
            TreeNode node = (TreeNode)e.Item;
            XmlNode xNode = (XmlNode)node.Tag;
            if (xNode.Name == DEVICE)
            {
                this.prevNode = node;
                // The TreeNode itself is the drag data that tvZones_DragDrop reads back with
                // GetData(typeof(TreeNode)).
                tvZones.DoDragDrop(e.Item, DragDropEffects.Move);
            }
        }

        private void tvZones_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            // Every entering drag is accepted as a Move here; tvZones_DragOver then narrows this
            // for each node under the cursor.
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// Completes a device move: adds a copy of the dragged node under the drop target, removes
        /// the original and tells _mServer the device's new zone. The drop only reaches here over a
        /// ZONE node, because tvZones_DragOver sets the effect to None everywhere else.
        /// </summary>
        private void tvZones_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode)))
            {
                TreeNode nodeDestination, nodeSource;
                // Drag events give screen coordinates, so they must be converted to client
                // coordinates before GetNodeAt can find the node under the cursor.
                Point point = ((TreeView)sender).PointToClient(new Point(e.X, e.Y));
                nodeDestination = ((TreeView)sender).GetNodeAt(point);
                nodeSource = (System.Windows.Forms.TreeNode)e.Data.GetData(typeof(TreeNode));

                // Drops are only handled on a node of the same tree; dropping on empty space
                // leaves nodeDestination null.
                if (nodeDestination != null && nodeDestination.TreeView == nodeSource.TreeView) 
                {
                    ((TreeView)sender).BeginUpdate();
                    try
                    {
                        // A clone is added because the source node is still in the tree and is
                        // removed only after this step.
                        nodeDestination.Nodes.Add((TreeNode)nodeSource.Clone());
                        nodeDestination.Expand();

                        ((TreeView)sender).SelectedNode = nodeDestination;

                        XmlNode xNode = (System.Xml.XmlNode)nodeSource.Tag;

                        try
                        {
                            // Clears the PowderBlue highlight that tvZones_DragOver left on the
                            // target zone.
                            nodeDestination.BackColor = Color.Transparent;
                            nodeSource.Remove();

                            // Finds the device row by id in the DEVICE table. Single quotes in the
                            // id text are doubled so they cannot end the filter's string literal.
                            // When no row matches, rows[0] throws and the catch below reports it.
                            DataRow[] rows = _dsXML.Tables[DEVICE].Select("id='" + xNode[ID].InnerText.Replace("'", "''") + "'");
                            // Both ids are converted from text: the device id comes from the data
                            // row, and the new zone id comes from the drop target's XmlNode.
                            _mServer.MoveDeviceToNewZone(Convert.ToInt32(rows[0][ID].ToString()), Convert.ToInt32(((XmlNode)nodeDestination.Tag)[ID].InnerText));
                        }
                        catch (Exception ex)
                        {
                            // Any failure from the removal, the row lookup or the server call is
                            // shown to the user as the full exception text.
                            MessageBox.Show(this, ex.ToString());
                        }
                    }
                    finally
                    {
                        ((TreeView)sender).EndUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// The macros-tree counterpart of tvZones_ItemDrag: only ACTION nodes can be dragged, and
        /// prevNode is seeded for the DragOver handler.
        /// </summary>
        private void tvMacros_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
        {
            TreeNode node = (TreeNode)e.Item;
            XmlNode xNode = (XmlNode)node.Tag;
            if (xNode.Name == ACTION)
            {
                this.prevNode = node;
                tvMacros.DoDragDrop(e.Item, DragDropEffects.Move);
            }
        }

        private void tvMacros_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// Decides, for each mouse move during a drag, whether the node under the cursor can take
        /// the drop, and keeps only that node highlighted. prevNode carries the last hovered node
        /// between calls.
        /// </summary>
        private void tvMacros_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
        {
            Point point = ((TreeView)sender).PointToClient(new Point(e.X, e.Y));
            TreeNode nodeHover = ((TreeView)sender).GetNodeAt(point);
            // Highlighting is shown only over macro nodes; anything else refuses the drop and
            // clears the previous highlight. Hovering over empty space gives a null node, which
            // also refuses the drop.
            if (nodeHover == null)
            {
                e.Effect = DragDropEffects.None;
                // prevNode is non-null here: ItemDrag seeds it, and only non-null hovered nodes
                // are stored back at the end, because the null case returns first.
                prevNode.BackColor = Color.Transparent;
                return;
            }
            if (((XmlNode)nodeHover.Tag).Name == MACRO)
            {
                e.Effect = DragDropEffects.Move;
                nodeHover.BackColor = Color.PowderBlue;
            }
            else
            {
                e.Effect = DragDropEffects.None;
                prevNode.BackColor = Color.Transparent;
            }

            // For example, moving from macro A to macro B highlights B and then clears A, because
            // prevNode (A) differs from B; further moves over B keep B highlighted, because
            // prevNode equals B.
            if (!prevNode.Equals(nodeHover))
            {
                prevNode.BackColor = Color.Transparent;
            }
            this.prevNode = nodeHover;
        }

        /// <summary>
        /// Same logic as tvMacros_DragOver, but only ZONE nodes accept the drop, so a device can be
        /// dropped only on a zone.
        /// </summary>
        private void tvZones_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
        {
            Point point = ((TreeView)sender).PointToClient(new Point(e.X, e.Y));
            TreeNode nodeHover = ((TreeView)sender).GetNodeAt(point);
            if (nodeHover == null)
            {
                e.Effect = DragDropEffects.None;
                prevNode.BackColor = Color.Transparent;
                return;
            }
            if (((XmlNode)nodeHover.Tag).Name == ZONE)
            {
                e.Effect = DragDropEffects.Move;
                nodeHover.BackColor = Color.PowderBlue;
            }
            else
            {
                e.Effect = DragDropEffects.None;
                prevNode.BackColor = Color.Transparent;
            }

            if (!prevNode.Equals(nodeHover))
            {
                prevNode.BackColor = Color.Transparent;
            }
            this.prevNode = nodeHover;
        }
        
        /// <summary>
        /// Saves the macro in pnlMacro under id. Without a chosen zone it calls RedirectToZone and
        /// stops. The validity flag is reset first so a true value left from an earlier attempt
        /// cannot let invalid input through.
        /// </summary>
        void btAddMacro_Click(string id)
        {
            this.macro_nameIsValid = false;

            if (pnlMacro.MacroZone.SelectedIndex == -1)
            {
                RedirectToZone();
                return;
            }

            // Focus goes to the name box and then to whichever button is visible, so the name box
            // loses focus and its validation runs before macro_nameIsValid is read.
            pnlMacro.MacroName.Focus();
            if(pnlMacro.AddButton.Visible)
                pnlMacro.AddButton.Focus();
            else
                pnlMacro.SaveButton.Focus();

            if (macro_nameIsValid)
            {
                // A new macro gets the sentinel id from IdStrToInt; the zone id comes from the
                // Zone object selected in the combo.
                _mServer.UpdateMacro(IdStrToInt(id), pnlMacro.MacroName.Text, ((Zone)pnlMacro.MacroZone.SelectedItem).Id, "Macro.gif", pnlMacro.ShowInZone.Checked);
            }
        }

        /// <summary>
        /// Turns a record id from text into an int. Text that parses, such as "17", gives 17; text
        /// that does not parse, such as "abc", gives the new-entry value below.
        /// </summary>
        int IdStrToInt(string idStr)
        {
            int id;

            if(!Int32.TryParse(idStr, out id))
            {
                //This is a new entry
                id = -999999;
            }

            return id;
        }
                
        void btAddZone_Click(string idStr)
        {
            // The zone name is sent as typed; unlike devices and macros, no validity flags are
            // checked first.
            _mServer.UpdateZone(IdStrToInt(idStr), pnlZone.ZoneName.Text);
        }

        /// <summary>
        /// Saves the device in pnlDevice under idStr. The selected adapter decides the icon name,
        /// the adapter text, the protocol and the options that are sent.
        /// </summary>
        void btAddDevice_Click(string idStr)
        {
            try
            {
                int id = IdStrToInt(idStr);
                //This forces the controls to lose focus so that they are validated before the new record will be committed.
                pnlDevice.DevName.Focus();
                pnlDevice.Address.Focus();
                this.pnlDevice.AddButton.Focus();
                //  The data will not be committed if the data is invalid.
                if ((device_nameIsValid == true) && (devAddressIsValid == true))
                {
                    // SelectedItem is typed object, so == compares references: the selected item
                    // must be the same object that is stored in AdaptersList.
                    if (pnlDevice.Adapter.SelectedItem == _mServer.AdaptersList[CAMERA])
                        _mServer.UpdateDevice(id, pnlDevice.DevName.Text,
                            pnlDevice.Address.Text, pnlDevice.DeviceModule.SelectedItem.ToString(),
                            "Camera.gif", Convert.ToInt32(pnlDevice.ZoneID.Text),
                            CAMERA, string.Empty, "32767", pnlCamera.GetOptions());
                    else if (pnlDevice.Adapter.SelectedItem == _mServer.AdaptersList["ELKM1"])
                    {
                        // This branch and the default branch differ only in the icon name. Both
                        // send the adapter name in upper case, the typed protocol and
                        // GetDeviceOptions, whereas the camera branch sends CAMERA, no protocol
                        // and pnlCamera's options.
                        _mServer.UpdateDevice(id, pnlDevice.DevName.Text,
                            pnlDevice.Address.Text, pnlDevice.DeviceModule.SelectedItem.ToString(),
                            "Security.gif", Convert.ToInt32(pnlDevice.ZoneID.Text),
                            pnlDevice.Adapter.SelectedItem.ToString().ToUpper(), pnlDevice.DeviceProtocol.Text,
                            "32767", GetDeviceOptions());
                    }
                    else
                    {
                        _mServer.UpdateDevice(id, pnlDevice.DevName.Text,
                            pnlDevice.Address.Text, pnlDevice.DeviceModule.SelectedItem.ToString(),
                            "Lights.gif", Convert.ToInt32(pnlDevice.ZoneID.Text),
                            pnlDevice.Adapter.SelectedItem.ToString().ToUpper(), pnlDevice.DeviceProtocol.Text,
                            "32767", GetDeviceOptions());
                    }
                }
            }
            catch (Exception ex)
            {
                // A non-numeric ZoneID text makes Convert.ToInt32 throw, and the exception ends up
                // here.
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Saves the action in pnlAction. For the Add button, the XmlNode passed on comes from the
        /// selected node's parent and no id is read. For Save, the selected node is the action
        /// itself, so its grandparent's XmlNode and its own ID text are passed on.
        /// </summary>
        void btSaveAddAction_Click(object sender, EventArgs e)
        {
            XmlNode xNode;
            string id = "";
            if (sender.Equals(pnlAction.AddButton))
            {
                xNode = (XmlNode)tvMacros.SelectedNode.Parent.Tag;
            }
            else
            {
                xNode = (XmlNode)tvMacros.SelectedNode.Parent.Parent.Tag;
                id = ((XmlNode)tvMacros.SelectedNode.Tag)[ID].InnerText;
            }


            // The strings here must match those in cbActionType_SelectedIndexChanged. A null or
            // unknown selection falls to the default case and saves nothing.
            switch (pnlAction.ActionType.SelectedItem as String)
            {
                case DEVICE:
                    AddDeviceAction(xNode, id);
                    break;
                case "Delay":
                    AddDelayAction(xNode, id);
                    break;
                case "IR":
                    AddIRAction(xNode, id);
                    break;
                case "Run Macro":
                    AddMacroAction(xNode, id);
                    break;
                case "Send Mail":
                    AddSendMailAction(xNode, id);
                    break;
                case "Run Application":
            AddRunAppAction(xNode, id);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds a seven-character mask with '1' at each checked index of the Days list and '0'
        /// elsewhere. For example, checking items 0 and 6 gives "1000001"; SetDays reads the same
        /// format back.
        /// </summary>
        private string GetDays()
        {
            char[] days = new char[7];
            for (int i = 0; i < 7; i++)
                days[i] = '0';

            for (int i = 0; i < pnlCondition.Days.CheckedIndices.Count; i++)
                days[pnlCondition.Days.CheckedIndices[i]] = '1';

            return new string(days);
        }

        /// <summary>
        /// Inserts or updates one row of the named table; elements must follow the table's column
        /// order. LoadDataRow with true updates the row whose primary key matches, or adds a new
        /// row, and marks it unchanged.
        /// </summary>
        void LoadTableRow(string tblName, params object[] elements)
        {
            try
            {
                _dsXML.Tables[tblName].BeginLoadData();
                try
                {
					_dsXML.Tables[tblName].LoadDataRow(elements, true);
                }
                finally
                {
                    // EndLoadData sits in a finally block so the table leaves load mode even when
                    // LoadDataRow throws; otherwise notifications, index upkeep and constraints
                    // would stay suspended.
                    _dsXML.Tables[tblName].EndLoadData();
                }

				_dsXML.Tables[tblName].AcceptChanges();

            }
            catch(Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }


        /// <summary>
        /// Deletes the row whose primary key equals id, with the form's own RowDeleting callback
        /// detached so the callback does not run for this deletion. A missing row is ignored.
        /// </summary>
        void DeleteTableRow(string tblName, string id, RowDeleting rowDeleting)
        {
            try
            {
                DataRowCollection dataRows = _dsXML.Tables[tblName].Rows;
                DataRow row = dataRows.Find(id);
                if (row != null)
                {
                    // The handler is rebuilt from the delegate's target and method so the -= and += below
                    // match, detaching and reattaching the same callback.
                    DataRowChangeEventHandler rowChanging = (DataRowChangeEventHandler)Delegate.CreateDelegate(typeof(DataRowChangeEventHandler), rowDeleting.Target, rowDeleting.Method);
                    // DefaultView.Table is the same table, so this detaches the callback from the
                    // table for the duration of the delete.
                    _dsXML.Tables[tblName].DefaultView.Table.RowDeleting -= rowChanging;
                    try
                    {
                        _dsXML.Tables[tblName].BeginLoadData();
                        try
                        {
                            row.Delete();
                        }
                        finally
                        {
                            _dsXML.Tables[tblName].EndLoadData();
                        }

                        // AcceptChanges after Delete removes the row from the collection instead
                        // of leaving it marked Deleted.
                        _dsXML.Tables[tblName].AcceptChanges();
                    }
                    finally
                    {
                        // The callback is reattached in finally, so a failing delete cannot leave
                        // the table without its handler.
                        _dsXML.Tables[tblName].DefaultView.Table.RowDeleting += rowChanging;
                    }
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }

        /// <summary>
        /// After confirmation, the macro is deleted on a thread-pool thread so the UI is not
        /// blocked; DeleteMacro receives the macro's ID text as its state object.
        /// </summary>
        void btDeleteMacro_Click(object sender, EventArgs e)
        {
            if (tvMacros.SelectedNode != null)
            {
                XmlNode xmlNode = (System.Xml.XmlNode)tvMacros.SelectedNode.Tag;
                string msg = "Delete Macro?";
                string title = "Deleting Macro";
                MessageBoxIcon icon = MessageBoxIcon.Question;
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                if (MessageBox.Show(this, msg, title, buttons, icon) == DialogResult.Yes)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DeleteMacro), xmlNode[ID].InnerText);
                }
                else
                {
                    tmRejectChanges.Enabled = true;
                }

                userInitiated = true;
            }
            else
            {
                MessageBox.Show(this, "No Macro seleced. Please select a Macro on the TreeView", "No Macro", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Same queued delete as for macros, but passes the trigger's ID to DeleteTrigger, and
        /// shows no warning when no node is selected.
        /// </summary>
        void btnDeleteTrigger_Click(object sender, System.EventArgs e)
        {
            if (tvMacros.SelectedNode != null)
            {
                XmlNode xNode = (XmlNode)tvMacros.SelectedNode.Tag;
                string msg = "Delete Trigger?";
                string title = "Delete";
                DialogResult dlgResult = MessageBox.Show(this, msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (dlgResult == DialogResult.Yes)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DeleteTrigger), xNode[ID].InnerText);
                }
                else
                {
                    tmRejectChanges.Enabled = true;
                }

                userInitiated = true;
            }
        }

        void btDeleteCondition_Click(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Rebinds the device combo to the devices in the zone chosen in ActionDevZone. It reads
        /// the zone from the panel rather than from sender, which lets LoadDeviceAction call it
        /// directly with null arguments.
        /// </summary>
        void cboActionZone_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            pnlAction.ActionDevice.DataSource = _mServer.DevicesList.Filter(new int[] { ((Zone)(pnlAction.ActionDevZone.SelectedItem)).Id });
        }

		
		/// <summary>
		/// Hides every Panel in gbAction, then loads defaults for the chosen action type and shows
		/// its panel after resetting it. "Run Application" has no loader, and an unknown type
		/// returns with every panel hidden.
		/// </summary>
		void cbActionType_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            ComboBox ab = sender as ComboBox;
            HideControls(gbAction);
            ActionTypePanel panel;
            switch (ab.SelectedItem.ToString())
            {
                case DEVICE:
                    panel = pnlAction.PnlActionDevice;
                    LoadDeviceAction();
                    break;

                case "Delay":
                    panel = pnlAction.PnlActionDelay;
                    LoadDelayAction();
                    break;

                case "IR":
                    panel = pnlAction.PnlActionIR;
                    LoadIRCommandAction();
                    break;

                case "Run Macro":
                    panel = pnlAction.PnlActionMacro;
                    LoadMacroAction();
                    break;

                case "Send Mail":
                    panel = pnlAction.PnlActionEmail;
                    LoadSendMailAction();
                    break;
                case "Run Application":
                    panel = pnlAction.PnlActionRunApp;
                    break;
                default:
                    return;
            }

            panel.ResetControls();
            panel.Visible = true;
        }

        /// <summary>
        /// Fills the device action controls from a stored action. For example, a command of "12|On"
        /// selects device 12, that device's zone and the command "On".
        /// </summary>
        void LoadDeviceAction(XmlNode xNode)
        {
            string actionMetaData = xNode["command"].InnerText;
            string[] temp = actionMetaData.Split(new char[] { '|' }); //Device Actions are stored with the following string in the Action_Text Column - "DeviceId|Action"
            Device device = _mServer.DevicesList[Int32.Parse(temp[0])];
            pnlAction.ActionDevice.SelectedItem = device;
            pnlAction.ActionDevZone.SelectedItem = _mServer.ZonesList[device.ZoneID];
            pnlAction.ActionDevCmd.SelectedItem = temp[1];
        }

        /// <summary>
        /// Sets default selections for a new device action: the first zone, the first device and
        /// the first command, each only when its list has items.
        /// </summary>
        void LoadDeviceAction()
        {
            if (pnlAction.ActionDevZone.Items.Count > 0)
            {
                pnlAction.ActionDevZone.SelectedIndex = 0;
                // Setting SelectedIndex to 0 raises no change event when it is already 0, so the
                // zone handler is called directly to make sure the device list matches the
                // selected zone.
                cboActionZone_SelectedIndexChanged((object)pnlAction.ActionDevZone, null);
            }

            if (pnlAction.ActionDevice.Items.Count > 0)
            {
                //by default set device to first on list
                pnlAction.ActionDevice.SelectedIndex = 0;
            }

            if (pnlAction.ActionDevCmd.Items.Count > 0)
            {
                //default to display first combobox value
                pnlAction.ActionDevCmd.SelectedIndex = 0;
            }
        }

        void LoadDelayAction()
        {
            pnlAction.PnlActionDelay.ResetControls();
        }

        void LoadIRCommandAction()
        {
            // Binds the IR command list, lists the devices DevicesList.Filter returns for the id
            // -2, and selects the first repeat option.
            pnlAction.ActionIRCommand.DataSource = _irDictionary.IRCommands();
            pnlAction.ActionIRDevice.DataSource = _mServer.DevicesList.Filter(new int[] { -2 });
            pnlAction.ActionRepeat.SelectedIndex = 0;
        }


        void LoadMacroAction()
        {
            // Offers every known macro as the target of a Run Macro action.
            pnlAction.ActionMacro.DataSource = _mServer.MacrosList.GetValues();
        }

        void LoadSendMailAction()
        {
            pnlAction.PnlActionEmail.ResetControls();
		}

		
		/// <summary>
		/// Resets the offset box to "0" each time it is shown or hidden.
		/// </summary>
		void tbTimeMacroOffset_VisibleChanged(object sender, System.EventArgs e)
		{
			((TextBox)sender).Text = "0";
		}

        /// <summary>
        /// Refreshes the command combo to match the device that was just selected.
        /// </summary>
        void cbActionDevice_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            SetDeviceCommandsSelection(sender, pnlAction.ActionDevCmd);
        }

        void cbActionCommand_SelectedIndexChanged(object sender, System.EventArgs e)
        {
        }


        void tbHours_TextChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Same confirmation and queued delete as for macros, but passes the selected action's ID
        /// to DeleteAction.
        /// </summary>
        void btDeleteAction_Click(object sender, EventArgs e)
        {
            if (tvMacros.SelectedNode != null)
            {
                XmlNode xmlNode = (System.Xml.XmlNode)tvMacros.SelectedNode.Tag;
                string msg = "Delete Action?";
                string title = "Deleting Action";
                MessageBoxIcon icon = MessageBoxIcon.Question;
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                if (MessageBox.Show(this, msg, title, buttons, icon) == DialogResult.Yes)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DeleteAction), xmlNode[ID].InnerText);
                }
                else
                {
                    tmRejectChanges.Enabled = true;
                }

                userInitiated = true;
            }
            else
            {
                MessageBox.Show(this, "No Action seleced. Please select an Action on the TreeView", "No Action", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// On a tab change, clears the selection in all three trees. It then selects the first root
        /// node of the zones or macros tree if that tab is now shown and the tree has nodes; the
        /// configuration tree stays unselected.
        /// </summary>
        void tcMain_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            TabControl _tc = (TabControl)sender;

            TreeView tv1 = this.tvZones;
            TreeView tv2 = this.tvMacros;
            TreeView tv3 = this.tvConfiguration;
            tv3.SelectedNode = null;
            // Clearing first means the first node counts as a new selection even if it was
            // selected before, so the tree's selection events run for it again.
            tv1.SelectedNode = tv2.SelectedNode = null;
            if (_tc.SelectedTab == this.tpZones)
            {
                if (tvZones.Nodes.Count > 0)
                {
                    tvZones.SelectedNode = tvZones.Nodes[0];
                }
            }
            else if (_tc.SelectedTab == tpMacros)
            {
                if (tvMacros.Nodes.Count > 0)
                {
                    tvMacros.SelectedNode = tvMacros.Nodes[0];
                }
            }
        }

        /// <summary>
        /// Checks a delay time box, chosen by its Name, against a pattern, sets the matching
        /// validity flag and shows or clears the error icon. Text is trimmed first.
        /// </summary>
        void tbTime_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            System.Text.RegularExpressions.Regex pattern = null;

            TextBox tb = (TextBox)sender;

            switch (tb.Name)
            {
                case "pnlAction.ActionDelayHours":
                    // Accepts 0 to 23 with an optional leading zero: "7", "07" and "23" pass, "24"
                    // fails.
                    pattern = new System.Text.RegularExpressions.Regex("^([0-9])$|^(1[0-9])$|^(2[0-3])$|^(0[0-9])$");
                    break;

                case "pnlAction.ActionDelayMinutes":
                case "pnlAction.ActionDelaySeconds":
                    // Accepts 0 to 59 with an optional leading zero: "5", "05" and "59" pass, "60"
                    // fails.
                    pattern = new System.Text.RegularExpressions.Regex("^([0-9])$|^([1-5][0-9])$|^(00)$|^(0[0-9])$");
                    break;
                default:
                    break;
            }

            if (pattern.IsMatch(tb.Text.Trim()))
            {
                switch (tb.Name)
                {
                    case "pnlAction.ActionDelayHours":
                        hourIsValid = true;
                        break;

                    case "pnlAction.ActionDelaySeconds":
                        secondIsValid = true;
                        break;

                    case "pnlAction.ActionDelayMinutes":
                        minuteIsValid = true;
                        break;
                    default:
                        break;
                }

                errorProvider.SetError(tb, string.Empty);
            }
            else
            {
                switch (tb.Name)
                {
                    case "pnlAction.ActionDelayHours":
                        hourIsValid = false;
                        errorProvider.SetError(tb, "valid hours (0-23)");
                        break;

                    case "pnlAction.ActionDelaySeconds":
                        secondIsValid = false;
                        errorProvider.SetError((Control)tb, "valid seconds (0-60)");
                        break;

                    case "pnlAction.ActionDelayMinutes":
                        minuteIsValid = false;
                        errorProvider.SetError((Control)tb, "valid minutes (0-60)");
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Runs setDB on the tree's UI thread with a null source and an empty member, and waits for
        /// it through EndInvoke; any exception it throws is shown in a message box.
        /// </summary>
        private void ClearData(SetDataBinding setDB, TreeView tv)
        {
            try
            {
                IAsyncResult ar = tv.BeginInvoke(setDB, new object[] { null, string.Empty });
                tv.EndInvoke(ar);
            }
            catch(Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }

		
		/// <summary>
		/// Hides every Panel in gbTrigger and the external condition box, then shows and fills the
		/// panel for the chosen trigger type. Sunrise and Sunset share the time panel, and the
		/// chosen name is passed to the loader. Time Range and Countdown Timer show no panel here.
		/// </summary>
		void cbTriggerType_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			ComboBox cb = sender as ComboBox;

            HideControls(gbTrigger);
            gbExCondition.Visible = false;
            switch (cb.SelectedItem.ToString())
            {
                case "Device Change":
                    pnlCondition.PnlConditionDeviceChange.Visible = true;
                    LoadDeviceChangeTriggerInfo();
                    break;

                case "Device Status":
                    pnlCondition.PnlConditionDeviceStatus.Visible = true;
                    LoadDeviceStatusTriggerInfo();
                    break;

                case "IR Event":
                    pnlCondition.PnlConditionIR.Visible = true;
                    LoadIRTriggerInfo();
                    break;

                case "MCE Event":
                    pnlCondition.PnlConditionMCE.Visible = true;
                    LoadMCETriggerInfo();
                    break;

                case "One Time":
                    pnlCondition.PnlConditionOneTime.Visible = true;
                    LoadOneTimeTriggerInfo();
                    break;

                case "Time of Day":
                    pnlCondition.PnlConditionTime.Visible = true;
                    LoadTimeOfDayTriggerInfo();
                    break;

                case "Sunrise":
                case "Sunset":
                    pnlCondition.PnlConditionTime.Visible = true;
                    LoadSunTriggerInfo(cb.SelectedItem.ToString());
                    break;
			
				case "Time Range":
					LoadTimeRangeTriggerInfo();
					break;
			
				case "Countdown Timer":
					LoadCountdownTimerTriggerInfo();
					break;

				case "External":
                    pnlCondition.PnlExConditionName.Visible = true;
					LoadExternalConditionInfo();
					break;

                default:
                    break;
            }
		}

        /// <summary>
        /// Only direct children whose runtime type is exactly Panel are hidden; subclasses of Panel
        /// and nested controls are left as they are.
        /// </summary>
        private void HideControls(object sender)
        {
            Control c = sender as Control;
            foreach (Control control in c.Controls)
            {
                if (control.GetType() == typeof(Panel))
                {
                    control.Visible = false;
                }
            }
        }


		void LoadDeviceChangeTriggerInfo()
		{
            // Device Change and Device Status triggers both start from the full list of zones.
            pnlCondition.TriggerZone.DataSource = _mServer.ZonesList.GetValues();
		}

		
		void LoadDeviceStatusTriggerInfo()
		{
            pnlCondition.TriggerZone.DataSource = _mServer.ZonesList.GetValues();
        }

        void LoadIRTriggerInfo()
        {
            // Binds the IR command list and clears the external condition box's title and code,
            // which may still hold an earlier trigger's text.
            pnlCondition.ConditionIrCommand.DataSource = _irDictionary.IRCommands();
            gbExCondition.Text = rtbExTrigger.Text = String.Empty;
        }

        void LoadMCETriggerInfo()
        {
            // Binds the media type and action lists, selects the first entry of each and clears
            // the PC name for a new trigger.
            pnlCondition.ConditionMediaType.DataSource = MCETriggers;
            pnlCondition.ConditionMceAction.DataSource = MCEActions;
            pnlCondition.ConditionMediaType.SelectedIndex = 0;
            pnlCondition.ConditionMceAction.SelectedIndex = 0;
            pnlCondition.ConditionPCName.Text = "";
        }

        /// <summary>
        /// Reads a stored condition of the form "mediaType|action" with an optional "|pcName". For
        /// example, "a|b|c" selects a and b and sets the PC name to c; with only two parts, the PC
        /// name box keeps its current text.
        /// </summary>
        void LoadMCETriggerInfo(XmlNode xNode)
        {
            string conditionMetaData = xNode["condition"].InnerText;
            string[] temp = conditionMetaData.Split(new char[] { '|' });
            pnlCondition.ConditionMediaType.SelectedItem = temp[0];
            pnlCondition.ConditionMceAction.SelectedItem = temp[1];
            if (temp.Length == 3)
            {
                pnlCondition.ConditionPCName.Text = temp[2];
            }
        }


        void LoadOneTimeTriggerInfo()
        {
            pnlCondition.OneTimeTrigger.Value = DateTime.Now;
        }

        /// <summary>
        /// Reads a stored condition of the form "days|time|randomness". For example,
        /// "0111110|07:30:00|0" sets the time to 07:30, checks days 1 to 5 and selects the
        /// randomness item "0".
        /// </summary>
        void LoadTimeOfDayTriggerInfo(XmlNode xNode)
        {
            string conditionMetaData = xNode["condition"].InnerText;
            string[] temp = conditionMetaData.Split(new char[] { '|' });

            //Time is stored as a single character for each day of the week starting at zero in the next var. A value of 0 means
            // that the device is not to run on that day. A value of 1 means that it will run on that day.
            this.pnlCondition.TriggerTime.Value = DateTime.Parse(temp[1]);
            // The days are cleared first because SetDays only checks boxes and never unchecks
            // them.
            ClearDays();
            SetDays(temp[0]);
            pnlCondition.ConditionRandomness.SelectedItem = temp[2];
        }

        /// <summary>
        /// Sets defaults for a new time-of-day trigger: hides the sunrise and sunset controls and
        /// the offset panel, shows the time-of-day panel, sets midnight, clears all days and
        /// selects the first randomness option.
        /// </summary>
        void LoadTimeOfDayTriggerInfo()
        {
            pnlCondition.SunriseSunset.Visible = false;
            pnlCondition.PnlTimeOfDay.Visible = true;
            pnlCondition.PnlConditionSunOffset.Visible = false;
            pnlCondition.TriggerTime.Value = DateTime.Parse("00:00:00");
            ClearDays();
            pnlCondition.ConditionRandomness.SelectedIndex = 0;
        }

        void LoadOneTimeTriggerInfo(XmlNode xNode)
        {
			// The whole condition text is parsed as one DateTime.
			this.pnlCondition.OneTimeTrigger.Value = DateTime.Parse(xNode["condition"].InnerText);
        }
		
		void LoadTimeRangeTriggerInfo()
		{
		}

		void LoadTimeRangeTriggerInfo(XmlNode xNode)
		{
		}

        void LoadCountdownTimerTriggerInfo()
        {
        }

		void LoadCountdownTimerTriggerInfo(XmlNode xNode)
		{
		}

		/// <summary>
		/// Shows the external condition box on top and clears its title, the trigger name and the
		/// code for a new entry.
		/// </summary>
		void LoadExternalConditionInfo()
		{
			gbExCondition.Visible = true;
			gbExCondition.BringToFront();
            pnlCondition.ExTriggerName.Text = gbExCondition.Text = rtbExTrigger.Text = string.Empty;
        }

        /// <summary>
        /// Shows a stored external trigger. The condition text holds a command id, and the scan
        /// below takes the name and code of the first command whose id text matches it, ignoring
        /// case. With no match, the name and code boxes keep their current text.
        /// </summary>
        void LoadExternalConditionInfo(XmlNode xNode)
        {
            gbExCondition.Visible = true;
            gbExCondition.BringToFront();
            gbExCondition.Text = xNode[NAME].InnerText;

            string conditionMetaData = xNode["condition"].InnerText;

			foreach (Command command in _mServer.CommandsList.Values)
			{
                if (String.Compare(command.Id.ToString(), conditionMetaData, true) == 0)
				{
					pnlCondition.ExTriggerName.Text = command.Name;
					rtbExTrigger.Text = command.Code;
					break;
				}
			}
		}

        /// <summary>
        /// Unchecks every day that is currently checked, so SetDays starts from an empty set.
        /// </summary>
        private void ClearDays()
        {
            foreach (int i in pnlCondition.Days.CheckedIndices)
                pnlCondition.Days.SetItemCheckState(i, CheckState.Unchecked);
        }

        /// <summary>
        /// Reads the first seven characters of a mask made by GetDays. A '1' checks that day's
        /// index, and any other character leaves it as it is.
        /// </summary>
        void SetDays(string days)
        {
            for (int i = 0; i < 7; i++)
            {
                if (days[i] == '1')
                    pnlCondition.Days.SetItemCheckState(i, CheckState.Checked);
            }
        }

	}
}
