/*
 * Fills the editor's detail panels from the node selected in the zone and macro trees, and checks
 * names and device addresses before they are saved. TreeView_AfterSelect first clears every panel
 * through ResetFields. It then dispatches on the node's Tag: a plain string marks a trigger or
 * action folder node, and an XmlNode's element name picks a Display method. Each Display method
 * reads child elements of that node, binds the matching _mServer list to a grid and selects combo
 * items, sometimes calling a combo's change handler directly so dependent controls refresh. The
 * Validating handlers set the name and address flags that btSaveAdd_Click reads before saving a
 * device, and GetDeviceOptions builds the pipe-joined options string that DisplayDevice splits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using DorsaNia.mControl.Lib;
using DorsaNia.mHome.Api;
using System.Diagnostics.CodeAnalysis;

namespace DorsaNia.mControlEditor
{
    public partial class mControlEditor : System.Windows.Forms.Form
    {

        #region Zone and Macro Views

        /// <summary>
        /// Fills the device panel for a selected device node; the parent tree node carries the zone
        /// element. Reads the id, adapter, module, name, address and options child elements. A
        /// missing element makes the XmlNode indexer return null, so the InnerText access throws,
        /// and TreeView_AfterSelect catches that and shows it in a message box.
        /// </summary>
        private void DisplayDevice()
        {
            XmlNode zoneNode = (XmlNode)tvZones.SelectedNode.Parent.Tag;
            XmlNode element = (XmlNode)tvZones.SelectedNode.Tag;
            gbZone.Visible = false;
            gbDevice.Visible = true;
            pnlDevice.SetButtonsView(AddEditOp.Edit);

            // Single quotes are doubled so an id such as a'b becomes the filter id='a''b' instead
            // of ending the quoted literal in the RowFilter expression.
            _dsXML.Tables[DEVICE].DefaultView.RowFilter = "id='" + element[ID].InnerText.Replace("'", "''") + "'";
            // int.Parse throws on a non-numeric id; otherwise the grid shows only the device with
            // that id.
            dgZones.DataSource = _mServer.DevicesList.Filter(new int[] { int.Parse(element[ID].InnerText) });
            pnlDevice.ZoneID.Text = zoneNode[ID].InnerText;

            string adapterName = element["adapter"].InnerText;
            // Camera devices keep port, user and password in the options element as three
            // pipe-separated fields, e.g. 8080|viewer|abc fills index 0, 1 and 2; fewer than three
            // fields throws IndexOutOfRangeException.
            if (adapterName == CAMERA)
            {
                pnlDevice.Adapter.SelectedItem = _mServer.AdaptersList[CAMERA];
                gbCamera.Visible = true;
                string[] cameraOptions = element["options"].InnerText.Split('|');
                pnlCamera.tbCameraPort.Text = cameraOptions[0];
                pnlCamera.tbUser.Text = cameraOptions[1];
                pnlCamera.tbPassword.Text = cameraOptions[2];
            }
            else
            {
                // An adapter name not found in AdaptersList leaves the combo's current selection.
                // The handler is still called, so the module list and camera group follow
                // whichever adapter ends up selected.
                if (_mServer.AdaptersList.ContainsKey(adapterName))
                {
                    pnlDevice.Adapter.SelectedItem = _mServer.AdaptersList[adapterName];
                }
                // Calling the handler directly refills the module combo from the adapter's
                // supported protocols before the module is selected below, so the stored module
                // can be found in the refreshed list.
                cbAdapter_SelectedIndexChanged(pnlDevice.Adapter, null);
            }

            // The name, address and option fields are filled only for a module known to
            // DeviceModulesList; otherwise they keep the values ResetFields gave them.
            if (_mServer.DeviceModulesList.ContainsKey(element["module"].InnerText))
            {
                DeviceModule module = _mServer.DeviceModulesList[element["module"].InnerText];
                pnlDevice.DeviceModule.SelectedItem = module;
                // Run directly so the protocol label and the advanced option rows match this
                // module before any option value is selected.
                cbDeviceModule_SelectedIndexChanged(pnlDevice.DeviceModule, null);
                pnlDevice.DevName.Text = element[NAME].InnerText;
                pnlDevice.Address.Text = element["address"].InnerText;

                // Non-camera options hold up to three pipe-separated values: dim/bright step,
                // preset-on level and ramp rate. For example 10|50|2.0 selects 10%, 50% and 2.0
                // Seconds; the Length checks skip the later fields when fewer are stored.
                string[] options = element["options"].InnerText.Split('|');
                if (module != null)
                {
                    if (module.Class == EModuleClass.MLVLSWITCH.ToString())
                    {
                        // Split returns at least one element, so options[0] exists even for an
                        // empty options string. The percent sign is appended to match the combo's
                        // item text.
                        cbDimBrightBy.SelectedItem = options[0] + "%";
                    }
                    if (module.GetParamBool("SupportsPresetOn", false) && options.Length > 1)
                    {
                        cbPresetOn.SelectedItem = options[1] + "%";
                    }
                    if (module.GetParamBool("SupportsRampRate", false) && options.Length > 2)
                    {
                        // Ramp items end in " Seconds", so "2.0" is matched as "2.0 Seconds".
                        cbRampRate.SelectedItem = options[2] + " Seconds";
                    }
                }
            }
        }

        /// <summary>
        /// Shows every macro in the grid and puts the macro panel in add mode; this is the view for
        /// the macros root node.
        /// </summary>
        private void DisplayMacros()
        {
            dgMacros.DataSource = _mServer.MacrosList.GetValues();
            gbMacro.Visible = true;
            pnlMacro.SetButtonsView(AddEditOp.Add);
            dgMacros.DataSource = _mServer.MacrosList.GetValues();
        }

        /// <summary>
        /// Loads one macro: the grid is filtered to its id, the name comes from the tree node text,
        /// the zone checkbox from the triggers bitmask and the zone combo from the zoneid element.
        /// </summary>
        private void DisplayMacro()
        {
            XmlNode element = (XmlNode)tvMacros.SelectedNode.Tag;
            gbMacro.Visible = true;
            pnlMacro.SetButtonsView(AddEditOp.Edit);

            dgMacros.DataSource = _mServer.MacrosList.Filter(new int[] { int.Parse(element[ID].InnerText) });
            pnlMacro.MacroName.Text = tvMacros.SelectedNode.Text;

            // Starting at 0 means a missing or unparsable triggers value leaves the checkbox
            // unchecked. TryParse also writes 0 on failure, and the empty catch absorbs the
            // exception raised when the triggers element is missing.
            uint triggers = 0;
            try
            {
                uint.TryParse(element["triggers"].InnerText, out triggers);
            }
            catch
            {
            }

            // The handler is detached while the checkbox is set from stored data, so loading a
            // macro does not run chbMacroZone_CheckedChanged. It is attached again afterwards so
            // user clicks still do.
            pnlMacro.ShowInZone.CheckedChanged -= new EventHandler(chbMacroZone_CheckedChanged);
            // Only bit 0 is tested: triggers 5 (binary 101) checks the box, and triggers 4 (binary
            // 100) clears it.
            if ((triggers & 1u) == 1u)
            {
                pnlMacro.ShowInZone.Checked = true;
            }
            else
            {
                pnlMacro.ShowInZone.Checked = false;
            }
            pnlMacro.ShowInZone.CheckedChanged += new EventHandler(chbMacroZone_CheckedChanged);

            // ZonesList is indexed by the integer zone id; int.Parse throws if zoneid is not a
            // number.
            pnlMacro.MacroZone.SelectedItem = _mServer.ZonesList[int.Parse(element["zoneid"].InnerText)];
        }

        /// <summary>
        /// Edit view for one action. The stored action-type is mapped to the matching sub-panel,
        /// whose Name is selected in the type combo. Only DEVICE loads extra fields, through
        /// LoadDeviceAction, and an unlisted type leaves the combo unchanged.
        /// </summary>
        private void DisplayAction()
        {
            XmlNode element = (XmlNode)tvMacros.SelectedNode.Tag;
            gbAction.Text = "Edit Action";
            gbAction.Visible = true;
            pnlAction.SetButtonsView(AddEditOp.Edit);

            dgMacros.DataSource = _mServer.ActionsList.Filter(new int[] { int.Parse(element[ID].InnerText) });

            switch (element["action-type"].InnerText)
            {
                case "DELAY":
                    pnlAction.ActionType.SelectedItem = pnlAction.PnlActionDelay.Name;
                    break;
                case "DEVICE":
                    pnlAction.ActionType.SelectedItem = pnlAction.PnlActionDevice.Name;
                    LoadDeviceAction(element);
                    break;
                case "EMAIL":
                    pnlAction.ActionType.SelectedItem = pnlAction.PnlActionEmail.Name;
                    break;
                case "IR":
                    pnlAction.ActionType.SelectedItem = pnlAction.PnlActionIR.Name;
                    break;
                case "MACRO":
                    pnlAction.ActionType.SelectedItem = pnlAction.PnlActionMacro.Name;
                    break;
                case "RUNAPP":
                    pnlAction.ActionType.SelectedItem = pnlAction.PnlActionRunApp.Name;
                    break;
            }
        }

        /// <summary>
        /// Runs for a string-tagged folder node under a macro. The parent node's Tag is the macro
        /// element, and its id selects the actions listed in the grid.
        /// </summary>
        private void DisplayActions()
        {
            XmlNode element = (XmlNode)tvMacros.SelectedNode.Parent.Tag;
            gbAction.Text = "Add Action";
            gbAction.Visible = true;
            pnlAction.SetButtonsView(AddEditOp.Add);

            int macroID = int.Parse(element[ID].InnerText);

            IList<MacroAction> list = new List<MacroAction>();
            // Scans every action and keeps those of this macro in ActionsList.Values order; a
            // macro with no actions binds an empty list to the grid.
            foreach (MacroAction action in _mServer.ActionsList.Values)
            {
                if (action.MacroID == macroID)
                    list.Add(action);
            }

            dgMacros.DataSource = list;
            // Setting index 0 and then calling the handler directly shows the first action type's
            // sub-panel even when the index was already 0, because in that case
            // SelectedIndexChanged does not fire.
            pnlAction.ActionType.SelectedIndex = 0;

            cbActionType_SelectedIndexChanged(pnlAction.ActionType, EventArgs.Empty);
        }

        #endregion

        #region Trigger Views

        #region Trigger Detail
        /// <summary>
        /// Add view for the triggers of the macro that owns the selected folder node; the triggers
        /// are collected the same way DisplayActions collects actions.
        /// </summary>
        private void DisplayTriggers()
        {
            XmlNode element = (XmlNode)tvMacros.SelectedNode.Parent.Tag;
            int macroID = int.Parse(element[ID].InnerText);

            IList<MacroTrigger> list = new List<MacroTrigger>();
            foreach (MacroTrigger trigger in _mServer.TriggersList.Values)
            {
                if (trigger.MacroID == macroID)
                    list.Add(trigger);
            }

            dgMacros.DataSource = list;
            gbTrigger.Text = "Add Trigger";
            gbTrigger.Visible = true;
            pnlAction.ActionType.SelectedIndex = 0; // trigger and action comboboxes (taxing, as indeces have to be in sync) have matching ordering
            pnlTrigger.SetButtonsView(AddEditOp.Add);

            cbTriggerType_SelectedIndexChanged(pnlAction.ActionType, EventArgs.Empty); // fire off event in order to create control and show it

        }

        /// <summary>
        /// Edit view for one trigger, shown with a condition panel in add mode. The last grid
        /// binding lists the conditions whose TriggerID matches this trigger and replaces the
        /// earlier binding to the trigger itself.
        /// </summary>
        private void DisplayTrigger()
        {

            XmlNode element = (XmlNode)tvMacros.SelectedNode.Tag;

            dgMacros.DataSource = _mServer.TriggersList.Filter(new int[] { int.Parse(element[ID].InnerText) });
            gbTrigger.Text = "Edit Trigger";
            gbCondition.Text = "Add Contition";
            pnlTrigger.SetButtonsView(AddEditOp.Edit);
            pnlCondition.SetButtonsView(AddEditOp.Add);

            pnlTrigger.TriggerName.Text = tvMacros.SelectedNode.Text;
            // Giving the condition group a TabIndex one higher than the trigger group's puts it
            // next in the tab order.
            gbCondition.TabIndex = gbTrigger.TabIndex + 1;
            gbTrigger.Visible = true;
            gbCondition.Visible = true;

            int triggerID = int.Parse(element[ID].InnerText);

            IList<TriggerCondition> listOfConditions = new List<TriggerCondition>();
            foreach (TriggerCondition condition in _mServer.ConditionsList.Values)
            {
                if (condition.TriggerID == triggerID)
                    listOfConditions.Add(condition);
            }

            dgMacros.DataSource = listOfConditions;
        }
        #endregion

        #region Condition Detail

        /// <summary>
        /// Edit view for one condition. The condition-type element picks both the type label
        /// selected in the combo and the loader that fills the condition panel.
        /// </summary>
        private void DisplayCondition()
        {
            XmlNode element = (XmlNode)tvMacros.SelectedNode.Tag;

            dgMacros.DataSource = _mServer.ConditionsList.Filter(new int[] { int.Parse(element[ID].InnerText) });
            gbCondition.Text = "Edit Contition";
            gbCondition.Visible = true;
            pnlCondition.SetButtonsView(AddEditOp.Edit);

            XmlNode node = element["condition-type"];
            // A missing condition-type element becomes an empty string, which matches no case, so
            // the panel stays in its reset state instead of throwing.
            string conditionType = node == null ? string.Empty : node.InnerText;
            switch (conditionType)
            {
                case "DEVICECHANGE":
                    pnlAction.ActionType.SelectedItem = "Device Change";
                    LoadDeviceChangeTriggerInfo(element);
                    break;
                case "DEVICESTATUS":
                    pnlAction.ActionType.SelectedItem = "Device Status";
                    LoadDeviceStatusTriggerInfo(element);
                    break;
                case "IR":
                    pnlAction.ActionType.SelectedItem = "IR Event";
                    LoadIRTriggerInfo(element);
                    break;
                case "MCE":
                    pnlAction.ActionType.SelectedItem = "MCE Event";
                    LoadMCETriggerInfo(element);
                    break;
                case "ONETIMEONLY":
                    pnlAction.ActionType.SelectedItem = "One Time";
                    LoadOneTimeTriggerInfo(element);
                    break;
                case "TIMEOFDAY":
                    pnlAction.ActionType.SelectedItem = "Time of Day";
                    LoadTimeOfDayTriggerInfo(element);
                    break;
                // Sunrise and sunset share one loader; only the selected type label differs.
                case "SUNRISE":
                    pnlAction.ActionType.SelectedItem = "Sunrise";
                    LoadSunTriggerInfo(element);
                    break;
                case "SUNSET":
                    pnlAction.ActionType.SelectedItem = "Sunset";
                    LoadSunTriggerInfo(element);
                    break;
                case "TIMERANGE":
                    pnlAction.ActionType.SelectedItem = "Time Range";
                    LoadTimeRangeTriggerInfo(element);
                    break;
                case "COUNTDOWNTIMER":
                    pnlAction.ActionType.SelectedItem = "Countdown Timer";
                    LoadCountdownTimerTriggerInfo(element);
                    break;
                case "EXTERNAL":
                    pnlAction.ActionType.SelectedItem = "External";
                    LoadExternalConditionInfo(element);
                    break;
            }

        }

        /// <summary>
        /// Reads the condition element as deviceId|command. For example 12|ON selects device 12,
        /// then its zone through the device's ZoneID, then the command ON. int.Parse throws on a
        /// non-numeric id, and a single field throws IndexOutOfRangeException.
        /// </summary>
        private void LoadDeviceChangeTriggerInfo(XmlNode node)
        {
            string[] vals = node["condition"].InnerText.Split('|');

            Device device = _mServer.DevicesList[int.Parse(vals[0])];
            Zone zone = _mServer.ZonesList[device.ZoneID];
            pnlCondition.TriggerZone.SelectedItem = zone;
            pnlCondition.ConditionDevice.SelectedItem = device;
            pnlCondition.ConditionCommand.SelectedItem = vals[1].ToString();

        }

        /// <summary>
        /// Reads the condition element as deviceId|operator|value. For example 7|GE|50 selects
        /// device 7 and its zone, command item 50 and comparison index 5.
        /// </summary>
        private void LoadDeviceStatusTriggerInfo(XmlNode node)
        {
            string[] vals = node["condition"].InnerText.Split('|');
            Device device = _mServer.DevicesList[int.Parse(vals[0])];
            Zone zone = _mServer.ZonesList[device.ZoneID];
            pnlCondition.TriggerZone.SelectedItem = zone;
            pnlCondition.ConditionDevice.SelectedItem = device;

            pnlCondition.ConditionCommand.SelectedItem = vals[2].ToString();

            // The operator code maps to a ComparisonOp position, so the combo items must stay in
            // the order EQ, NE, LT, LE, GT, GE. ToUpper makes ge and GE equal, and an unknown code
            // falls back to index 0.
            int index = 0;
            switch (vals[1].ToString().ToUpper())
            {
                case "EQ":
                    index = 0;
                    break;
                case "NE":
                    index = 1;
                    break;
                case "LT":
                    index = 2;
                    break;
                case "LE":
                    index = 3;
                    break;
                case "GT":
                    index = 4;
                    break;
                case "GE":
                    index = 5;
                    break;

            }
            pnlCondition.ComparisonOp.SelectedIndex = index;

        }

        /// <summary>
        /// Selects the IR command stored in _irDictionary under the node's id, which throws if that
        /// key is absent. It then brings the extra condition group to the front, titled with the
        /// node's name and showing the code of the command whose Id matches the condition text.
        /// </summary>
        private void LoadIRTriggerInfo(XmlNode node)
        {
            pnlCondition.ConditionIrCommand.SelectedItem = _irDictionary[node[ID].InnerText];

            gbExCondition.Visible = true;
            gbExCondition.BringToFront();

            gbExCondition.Text = node[NAME].InnerText;
            string commandID = node["condition"].InnerText;

            foreach (Command command in _mServer.CommandsList.Values)
            {
                // Ids are compared as strings, ignoring case, and the loop stops at the first
                // match; with no match the rich text box keeps its earlier text.
                if (string.Compare(command.Id.ToString(), commandID, true) == 0)
                {
                    rtbExTrigger.Text = command.Code;
                    break;
                }
            }

        }
        #endregion

        #endregion

        private void tvConfiguration_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            try
            {
                object item = e.Node.Tag;
                Type t = item.GetType();

                string nodeText = ((XmlNode)e.Node.Tag).Name;
            }
            catch
            {

            }
        }

        #region Navigation
        /// <summary>
        /// Shared selection handler for the trees. ResetFields runs first, so every group box is
        /// hidden and every error icon cleared before the chosen Display method shows its own
        /// group.
        /// </summary>
        private void TreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            try
            {
                ResetFields();
                object item = e.Node.Tag;
                Type t = item.GetType();
                // Dispatch is by the runtime type name of the Tag. String tags mark folder nodes;
                // XmlElement and XmlBoundElement, the element type an XmlDataDocument creates,
                // mark XML data nodes. Any other type does nothing after the reset, and a null Tag
                // throws at GetType.
                switch (t.Name)
                {
                    case "String":
                        switch (item.ToString())
                        {
                            // Only the TRIGGERS label opens the trigger view; any other string tag
                            // is handled as the actions folder.
                            case TRIGGERS:
                                DisplayTriggers();
                                break;
                            default:
                                DisplayActions();
                                break;
                        }
                        break;
                    case "XmlElement":
                    case "XmlBoundElement":
                        switch (((XmlNode)e.Node.Tag).Name)
                        {
                            case ZONES:
                                DisplayZones();
                                break;
                            case ZONE:
                                DisplayZone();
                                break;
                            case DEVICE:
                                DisplayDevice();
                                break;
                            case MACROS:
                                DisplayMacros();
                                break;
                            case MACRO:
                                DisplayMacro();
                                break;
                            case ACTION:
                                DisplayAction();
                                break;
                            case TRIGGER:
                                DisplayTrigger();
                                break;
                            case CONDITION:
                                DisplayCondition();
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the Display methods, such as a missing element or a failed
                // int.Parse, end here and are shown in full, so a bad node does not close the
                // form.
                MessageBox.Show(this, ex.ToString());
            }
        }
        #endregion

        #region Validation Methods
        /// <summary>
        /// Shared Validating handler for the name text boxes. Each call first clears the validity
        /// flags, then sets only the flag of the sender's box once the empty, character and length
        /// checks pass; errorProvider shows the first check that fails.
        /// </summary>
        private void tbName_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Regex nameProfanityBlock = new Regex("^*[\\<\\>\\;\\\\/\\\"'\\[\\]\\!\\@\\#\\$\\%\\^\\&\\*\\?\\~\\`\\{\\}\\+]");
            zone_nameIsValid = device_nameIsValid = device_nameIsValid = trigger_nameIsValid = false;

            if (sender == null) return;
            if (!(sender is TextBox)) return;

            TextBox tb = (TextBox)sender;
            // Whitespace-only names count as empty.
            if (tb.Text.Trim() == string.Empty)
            {
                errorProvider.SetError(tb, "Name is required");
                return;
            }

            if (nameProfanityBlock.IsMatch(tb.Text))
            {
                errorProvider.SetError(tb, "Please ensure that you have not entered any illegal characters.\n(Only alpha-numeric characters allowed)");
                return;
            }

            // The 16-character limit is checked only for macro, zone and trigger names, so a
            // longer device name passes this step.
            if (tb.Text.Length > 16)
            {
                if (sender.Equals(pnlMacro.MacroName))
                {
                    errorProvider.SetError(tb, "Macro names are limited to 16 charactesr in size");
                    return;
                }
                else if (sender.Equals(pnlZone.ZoneName))
                {
                    errorProvider.SetError(tb, "Zone names are limited to 16 characters in size");
                    return;
                }
                else if (sender.Equals(pnlTrigger.TriggerName))
                {
                    errorProvider.SetError(tb, "Triggers names are limited to 16 characters in size");
                    return;
                }
            }

            // The flags record which box passed last; btSaveAdd_Click reads device_nameIsValid
            // before it saves a device.
            if (sender.Equals(pnlMacro.MacroName))
            {
                macro_nameIsValid = true;
            }
            else if (sender.Equals(pnlZone.ZoneName))
            {
                zone_nameIsValid = true;
            }
            else if (sender.Equals(pnlDevice.DevName))
            {
                device_nameIsValid = true;
            }
            else if (sender.Equals(pnlTrigger.TriggerName))
            {
                trigger_nameIsValid = true;
            }
            // Clearing the error text removes the icon left by an earlier failed check.
            errorProvider.SetError(tb, string.Empty);
        }

        /// <summary>
        /// Picks an address pattern from the protocol label that
        /// cbDeviceModule_SelectedIndexChanged fills from the module's MProtocol, then trims and
        /// checks the address box. It reads pnlDevice.Address and not the sender, so the result
        /// always concerns the address box.
        /// </summary>
        private void tbAddress_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            string regexPattern;
            string protocol = pnlDevice.DeviceProtocol.Text;
            // The protocol is matched case-insensitively. An unlisted protocol, including the
            // empty label before any module is chosen, reports that an adapter must be selected
            // and returns before devAddressIsValid is changed.
            switch (protocol.ToLower())
            {
                case "insteon":
                    regexPattern = "^\\b([0-9a-fA-F][0-9a-fA-F].){2}([0-9a-fA-F][0-9a-fA-F])\\b$";
                    break;
                case "x10ext":
                case "x10":
                    // Examples: A1, p16 and B016 pass because leading zeros are allowed, while Q1
                    // and A17 fail.
                    regexPattern = "^\\b[A-Pa-p](0*)(1[0-6]|[1-9])\\b$";
                    break;
                case "x10pdim":
                    regexPattern = "^\\b([A-Pa-p]{1})\\b$";
                    break;
                case "ipcam":
                    regexPattern = "^\\b(\\d{1,3}\\.){3}\\d{1,3}$|^([\\w-]+\\.)+[\\w-]+(/[\\w- ./?%&=]*)?\\b$";
                    break;
                case "zwave":
                    // Accepts 1 to 999 with optional leading zeros; 0 alone fails because the
                    // first digit kept must be 1-9.
                    regexPattern = "^\\b(0*)([1-9][0-9]?[0-9]?)\\b$";
                    break;
                case "dscps":
                case "elkm1":
                case "vista":
                    // A single value from 1 to 8, e.g. 3 or 03.
                    regexPattern = "^\\b(0*)([1-8])\\b$";
                    break;
                case "hairc":
                    // Accepts 1 to 127 through the alternatives 120-127, 100-119, 1-9 and 10-99;
                    // 128 fails.
                    regexPattern = "^\\b(0*)(12[0-7]|1[0-1][0-9]|[1-9]|([1-9][0-9]))\\b$";
                    break;
                case "rako":
                    // Two numbers joined by a colon, 0-255 then 0-15, so 12:3 passes and 12:16
                    // fails.
                    regexPattern = "^\\b(0*)(25[0-5]|2[0-4]\\d|1\\d\\d|[1-9]?\\d){1}:(0*)(1[0-5]|\\d){1}\\b$";
                    break;
                default:
                    errorProvider.SetError(pnlDevice.Address, "Must select adapter for this device");

                    return;
            }
            Regex rx = new Regex(regexPattern);

            // Reset before the checks so any failure below leaves the address marked invalid.
            devAddressIsValid = false;

            // trim textbox
            pnlDevice.Address.Text = pnlDevice.Address.Text.Trim();

            if (pnlDevice.Address.Text == string.Empty)
            {
                errorProvider.SetError(pnlDevice.Address, "Address is required");
                return;
            }

            // Protocols without a case of their own, such as x10ext, ipcam, dscps, vista, hairc
            // and rako, get the generic message.
            if (!rx.IsMatch(pnlDevice.Address.Text))
            {
                switch (protocol.ToLower())
                {
                    case "insteon":
                        errorProvider.SetError(pnlDevice.Address, "Please check the syntax of your INSTEON module address. ( Sample Address: XX.XX.XX )\nWhere X denotes 0-9 or A-F.");
                        break;
                    case "x10":
                        errorProvider.SetError(pnlDevice.Address, "X10 address error");
                        break;
                    case "dlink":
                        errorProvider.SetError(pnlDevice.Address, "Not a valid IP address");
                        break;
                    case "zwave":
                        errorProvider.SetError(pnlDevice.Address, "ZWAVE address error");
                        break;
                    case "x10pdim":
                    case "x10thermo":
                        errorProvider.SetError(pnlDevice.Address, "Not a valid X10 house code");
                        break;
                    case "elkm1":
                        errorProvider.SetError(pnlDevice.Address, "Not a valid ELK area");
                        break;
                    default:
                        errorProvider.SetError(pnlDevice.Address, "Invalid address");
                        break;
                }
            }
            else
            {
                devAddressIsValid = true;
                errorProvider.SetError(pnlDevice.Address, string.Empty);
            }
        }

        private string ValidateIP(string address)
        {
            return "^\\b(\\d{1,3}\\.){3}\\d{1,3}$|^([\\w-]+\\.)+[\\w-]+(/[\\w- ./?%&=]*)?\\b$";
        }

        #endregion

        /// <summary>
        /// Returns every panel to its empty state, hides every detail group as well as the advanced
        /// and extra condition groups and the condition delete button, and clears the error icons
        /// on the name and address boxes. TreeView_AfterSelect runs it before each Display method
        /// so only the newly chosen view remains visible.
        /// </summary>
        private void ResetFields()
        {
            pnlZone.ResetControls();

            pnlDevice.ResetControls();

            pnlCamera.ResetControls();

            pnlMacro.ResetControls();

            pnlTrigger.ResetControls();

            pnlAction.ResetControls();

            pnlCondition.ResetControls();

            // The chained assignment sets all ten Visible properties to false in one statement.
            this.gbZone.Visible = gbDevice.Visible = gbCamera.Visible = gbMacro.Visible = gbAction.Visible = gbTrigger.Visible = gbCondition.Visible = this.gbAdvanced.Visible = gbExCondition.Visible = btDeleteCondition.Visible = false;

            errorProvider.SetError(this.pnlDevice.DevName, string.Empty);
            errorProvider.SetError(this.pnlDevice.Address, string.Empty);
            errorProvider.SetError(this.pnlZone.ZoneName, string.Empty);

            errorProvider.SetError(this.pnlMacro.MacroName, string.Empty);
            errorProvider.SetError(this.pnlTrigger.TriggerName, string.Empty);

        }


        #region Add/Update/Remove Methods

        /// <summary>
        /// Passes the given values to LoadTableRow as a row for the MACRO table.
        /// </summary>
        private void AddNewMacro(params object[] args)
        {
            object[] oArray = args;
            LoadTableRow(MACRO, oArray);

        }

        /// <summary>
        /// Shared save/add handler. The active tab decides which tree's selected node is used, and
        /// that node's element name together with the clicked button decides which routine runs.
        /// Root nodes pass an empty id, while a selected zone, device or macro passes its own id.
        /// </summary>
        private void btSaveAdd_Click(object sender, System.EventArgs e)
        {
            XmlNode node = null;
            if (tcMain.SelectedTab.Equals(tpZones))
            {
                node = (XmlNode)tvZones.SelectedNode.Tag;
            }
            else if (tcMain.SelectedTab.Equals(tpMacros))
            {
                if (tvMacros.SelectedNode == null)
                {
                    // With nothing selected on the macros tab, the first root node is selected.
                    // Setting SelectedNode raises AfterSelect, so that node's view is shown before
                    // its Tag is read.
                    tvMacros.SelectedNode = tvMacros.Nodes[0];
                }
                node = (XmlNode)tvMacros.SelectedNode.Tag;
            }

            switch (node.Name)
            {
                case ZONES:
                    btAddZone_Click(string.Empty);
                    break;
                case ZONE:
                    if (sender.Equals(pnlZone.SaveButton))
                    {
                        btAddZone_Click(node[ID].InnerText);
                    }
                    else if (sender.Equals(pnlDevice.AddButton))
                    {
                        btAddDevice_Click("");
                    }
                    break;
                case DEVICE:
                    if (sender.Equals(pnlDevice.SaveButton))
                    {
                        // Moving focus from name to address to adapter makes the name and address
                        // boxes lose focus in turn. Because tb_Enter turned on CausesValidation,
                        // each then raises Validating, which refreshes device_nameIsValid and
                        // devAddressIsValid before they are read.
                        pnlDevice.DevName.Focus();
                        pnlDevice.Address.Focus();
                        pnlDevice.Adapter.Focus();
                        if (device_nameIsValid && devAddressIsValid)
                            btAddDevice_Click(node[ID].InnerText);
                    }
                    break;
                case MACROS:
                    btAddMacro_Click(string.Empty);
                    break;
                case MACRO:
                    if (sender.Equals(pnlMacro.SaveButton))
                    {
                        XmlNode macro = (XmlNode)tvMacros.SelectedNode.Tag;
                        btAddMacro_Click(macro[ID].InnerText);
                    }
                    break;
            }

            ((Button)sender).Enabled = false;
        }



        private string GetCameraOptions()
        {
            return pnlCamera.GetOptions();
        }

        /// <summary>
        /// Builds the non-camera options string in the order DisplayDevice reads it: percent signs
        /// and the " Seconds" suffix are removed, so 10%, 50% and 2.0 Seconds give 10|50|2.0. All
        /// three combos need a selected item, because ToString is called on each SelectedItem.
        /// </summary>
        private string GetDeviceOptions()
        {
            return cbDimBrightBy.SelectedItem.ToString().Replace("%", "") + "|" + cbPresetOn.SelectedItem.ToString().Replace("%", "") + "|" + cbRampRate.SelectedItem.ToString().Replace(" Seconds", "");
        }

        #endregion

        #region GUI Events

        /// <summary>
        /// Turns on CausesValidation when a text box gains focus, so its Validating handler runs
        /// when focus later leaves it.
        /// </summary>
        private void tb_Enter(object sender, EventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.CausesValidation = true;
        }
        #endregion

        /// <summary>
        /// The About form is opened modeless with Show, so the editor stays usable while it is
        /// open.
        /// </summary>
        private void menuItem3_Click(object sender, System.EventArgs e)
        {
            About about = new About();
            about.Show();
        }

        /// <summary>
        /// Disabling the timer first makes each enable produce a single tick. Then every table in
        /// the dataset discards the changes made since its last AcceptChanges.
        /// </summary>
        private void tmRejectChanges_Tick(object sender, System.EventArgs e)
        {
            tmRejectChanges.Enabled = false;

            foreach (DataTable dtbl in _dsXML.Tables)
            {
                dtbl.RejectChanges();
            }
        }

        /// <summary>
        /// Refills the module combo with the modules whose MProtocol matches one of the adapter's
        /// pipe-separated Supports entries, and shows the camera group only for the camera adapter.
        /// DisplayDevice also calls it directly; a null selection returns before anything changes.
        /// </summary>
        private void cbAdapter_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;

            if (cb.SelectedItem == null) return;

            Adapter adapter = (Adapter)cb.SelectedItem;

            // Supports "x10|insteon" gives two protocols. A missing parameter gives an empty
            // string, which Split turns into one empty entry that matches only modules whose
            // MProtocol is also empty.
            string[] protocols = adapter.GetParamStr("Supports", string.Empty).Split('|');

            pnlDevice.DeviceModule.DataSource = GetModulesForProtocols(protocols);

            // show/hide camera control
            if (adapter.ToString() == CAMERA) // not elegant, will have to put camera in a collection later if others need specialized controls
            {
                this.gbCamera.Visible = true;
            }
            else
            {
                this.gbCamera.Visible = false;
            }
        }

        /// <summary>
        /// Compares each module's MProtocol with every protocol, ignoring case, and keeps
        /// DeviceModulesList.Values order. A module is added once per matching entry, so a protocol
        /// listed twice adds the same module twice.
        /// </summary>
        private List<DeviceModule> GetModulesForProtocols(string[] protocols)
        {
            List<DeviceModule> list = new List<DeviceModule>();

            IEnumerator<DeviceModule> iter = _mServer.DeviceModulesList.Values.GetEnumerator();
            while (iter.MoveNext())
            {
                string module = iter.Current.GetParamStr("MProtocol", string.Empty);
                foreach (string protocol in protocols)
                {
                    if (string.Compare(protocol, module, true) == 0)
                    {
                        list.Add(iter.Current);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Sets the protocol label that tbAddress_Validating switches on, then shows only the
        /// advanced rows the module supports: dim/bright for MLVLSWITCH modules, and preset-on and
        /// ramp rate when those parameters are true. This handler only ever makes the advanced
        /// group visible; ResetFields is what hides it.
        /// </summary>
        private void cbDeviceModule_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (pnlDevice.DeviceModule.SelectedItem == null) return;
            DeviceModule module = (DeviceModule)pnlDevice.DeviceModule.SelectedItem;

            pnlDevice.DeviceProtocol.Text = module.GetParamStr("MProtocol", string.Empty);

            // Hiding every child first means that switching from a module with options to one
            // without leaves none of the old rows showing.
            foreach (Control ctrl in this.gbAdvanced.Controls)
            {
                ctrl.Visible = false;
            }

            if (module.Class == EModuleClass.MLVLSWITCH.ToString())
            {
                this.gbAdvanced.Visible = true;
                this.plAdvanced.Visible = true;
                this.lbDimBrightBy.Visible = true;
                this.cbDimBrightBy.Visible = true;
            }

            if (module.GetParamBool("SupportsPresetOn", false))
            {
                this.gbAdvanced.Visible = true;
                this.plAdvanced.Visible = true;
                this.lbPresetOn.Visible = true;
                this.cbPresetOn.Visible = true;
            }

            if (module.GetParamBool("SupportsRampRate", false))
            {
                this.gbAdvanced.Visible = true;
                this.plAdvanced.Visible = true;
                this.lbRampRate.Visible = true;
                this.cbRampRate.Visible = true;
            }


        }
    }
}
