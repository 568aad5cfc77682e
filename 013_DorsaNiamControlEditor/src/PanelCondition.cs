/*
 * A designer-built user control that gathers the widgets for editing one condition: a type
 * selector, a comparison operator, and a set of panels, one per group of condition settings,
 * placed at overlapping positions and mostly created hidden. It holds no logic of its own. The
 * read-only properties hand out the controls themselves, so outside code can fill the empty
 * drop-downs, switch panel visibility and read back the choices. Dispose frees the component
 * container before the base class cleans up.
 */
#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    public class PanelCondition : PanelAddSvDelButtons
    {
        /// <summary>
        /// Container released in Dispose; InitializeComponent leaves it unassigned, so the null
        /// check there decides whether anything is freed.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Items run Sunday through Saturday, so item index 0 is Sunday, the same order as
        /// DayOfWeek; CheckOnClick toggles a day with one click.
        /// </summary>
        private CheckedListBox clbDays;
        /// <summary>
        /// Six fixed operators; a caller reading SelectedIndex gets 0 for Equals through 5 for
        /// Greater Than or Equals.
        /// </summary>
        private ComboBox cbComparisonOp;
        /// <summary>
        /// Holds only ON and OFF, at indexes 0 and 1.
        /// </summary>
        private ComboBox cboConditionCommand;
        /// <summary>
        /// Created empty, like the group, IR command, MCE action and media type lists; callers must
        /// add items before a selection is possible.
        /// </summary>
        private ComboBox cboConditionDevice;
        private ComboBox cboConditionGroup;
        private ComboBox cboConditionIrCommand;
        private ComboBox cboConditionMceAction;
        private ComboBox cboConditionMediaType;
        /// <summary>
        /// Signed minute strings from -60 to +60; positive values carry an explicit plus sign, such
        /// as "+5", which int.Parse still accepts.
        /// </summary>
        private ComboBox cboConditionOffset;
        /// <summary>
        /// Strings from "0" to "60"; the list skips 1, so the smallest nonzero choice is "2".
        /// </summary>
        private ComboBox cboConditionRandomness;
        /// <summary>
        /// Eleven types in fixed order, so index 4 is One Time and 10 is External; changing the
        /// order shifts every index.
        /// </summary>
        private ComboBox cboConditionType;
        private ComboBox cboTriggerZone;
        /// <summary>
        /// Custom format uses hh with tt, a 12-hour clock with AM/PM, and shows both date and time.
        /// </summary>
        private DateTimePicker dtpOneTimeTrigger;
        /// <summary>
        /// Time format with an up-down spinner; Value still carries a date part beside the time.
        /// </summary>
        private DateTimePicker dtpTriggerTime;
        private Label lblConditionCommand;
        private Label lblConditionDevice;
        private Label lblConditionGroup;
        private Label lblConditionOffset;
        private Label lblConditionRandomness;
        private Label lblConditionType;
        private Label lblConditionZone;
        private Label lbExTriggerName;
        private Label lbIrCommand;
        private Label lbMceAction;
        private Label lbMediaType;
        private Label lbPCName;
        /// <summary>
        /// Given no text at creation, so it stays blank until a caller sets it.
        /// </summary>
        private Label lbSunriseSunset;
        private TextBox txtConditionPCName;
        private TextBox txtExTriggerName;
        private Panel pnlConditionDeviceChange;
        /// <summary>
        /// Has no child controls, so showing it displays an empty area.
        /// </summary>
        private Panel pnlConditionDeviceStatus;
        private Panel pnlConditionIR;
        private Panel pnlConditionMCE;
        /// <summary>
        /// The one top-level settings panel not hidden at creation.
        /// </summary>
        private Panel pnlConditionOneTime;
        private Panel pnlConditionRandomness;
        private Panel pnlConditionSunOffset;
        /// <summary>
        /// Holds the days list, the time picker panel, the randomness panel, the sunrise/sunset
        /// label and the device change panel, so hiding it hides all of them.
        /// </summary>
        private Panel pnlConditionTime;
        private Panel plExConditionName;
        private Panel plTimeOfDay;

        /* BEGIN Accessors */

        public CheckedListBox Days
        {
            // Each accessor returns the live control, so changes made through it act on this form
            // directly.
            get { return clbDays; }
        }

        public ComboBox ComparisonOp
        {
            get { return cbComparisonOp; }
        }

        public ComboBox ConditionCommand
        {
            get { return cboConditionCommand; }
        }

        public ComboBox ConditionDevice
        {
            get { return cboConditionDevice; }
        }

        public ComboBox ConditionGroup
        {
            get { return cboConditionGroup; }
        }

        public ComboBox ConditionIrCommand
        {
            get { return cboConditionIrCommand; }
        }

        public ComboBox ConditionMceAction
        {
            get { return cboConditionMceAction; }
        }

        public ComboBox ConditionMediaType
        {
            get { return cboConditionMediaType; }
        }

        public ComboBox ConditionOffset
        {
            get { return cboConditionOffset; }
        }

        public ComboBox ConditionRandomness
        {
            get { return cboConditionRandomness; }
        }

        public ComboBox ConditionType
        {
            get { return cboConditionType; }
        }

        public ComboBox TriggerZone
        {
            get { return cboTriggerZone; }
        }

        public DateTimePicker OneTimeTrigger
        {
            get { return dtpOneTimeTrigger; }
        }

        public DateTimePicker TriggerTime
        {
            get { return dtpTriggerTime; }
        }

        public Panel PnlConditionDeviceChange
        {
            get { return pnlConditionDeviceChange; }
        }

        public Panel PnlConditionDeviceStatus
        {
            get { return pnlConditionDeviceStatus; }
        }

        public Panel PnlConditionIR
        {
            get { return pnlConditionIR; }
        }

        public Panel PnlConditionMCE
        {
            get { return pnlConditionMCE; }
        }

        public Panel PnlConditionOneTime
        {
            get { return pnlConditionOneTime; }
        }

        public Panel PnlConditionRandomness
        {
            get { return pnlConditionRandomness; }
        }

        public Panel PnlConditionSunOffset
        {
            get { return pnlConditionSunOffset; }
        }

        public Panel PnlConditionTime
        {
            get { return pnlConditionTime; }
        }

        public Panel PnlExConditionName
        {
            get { return plExConditionName; }
        }

        public Panel PnlTimeOfDay
        {
            get { return plTimeOfDay; }
        }

        public TextBox ConditionPCName
        {
            get { return txtConditionPCName; }
        }

        public TextBox ExTriggerName
        {
            get { return txtExTriggerName; }
        }

        public Label SunriseSunset
        {
            get { return lbSunriseSunset; }
        }

        public Label LblConditionGroup
        {
            // Starts hidden along with the group drop-down; callers show both together.
            get { return lblConditionGroup; }
        }

        /* END Accessors */

        public PanelCondition()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed components are freed only when disposing is true, meaning the call came from
            // Dispose rather than a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Runs in every case so the base control releases its own handle and children.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            cboConditionType = new ComboBox();
            lblConditionType = new Label();
            cbComparisonOp = new ComboBox();
            pnlConditionDeviceChange = new Panel();
            cboConditionGroup = new ComboBox();
            lblConditionGroup = new Label();
            cboConditionCommand = new ComboBox();
            lblConditionCommand = new Label();
            cboConditionDevice = new ComboBox();
            lblConditionDevice = new Label();
            cboTriggerZone = new ComboBox();
            lblConditionZone = new Label();
            pnlConditionTime = new Panel();
            pnlConditionRandomness = new Panel();
            cboConditionRandomness = new ComboBox();
            lblConditionRandomness = new Label();
            clbDays = new CheckedListBox();
            plTimeOfDay = new Panel();
            dtpTriggerTime = new DateTimePicker();
            lbSunriseSunset = new Label();
            pnlConditionSunOffset = new Panel();
            cboConditionOffset = new ComboBox();
            lblConditionOffset = new Label();
            pnlConditionDeviceStatus = new Panel();
            pnlConditionIR = new Panel();
            cboConditionIrCommand = new ComboBox();
            lbIrCommand = new Label();
            pnlConditionMCE = new Panel();
            txtConditionPCName = new TextBox();
            lbPCName = new Label();
            cboConditionMceAction = new ComboBox();
            lbMceAction = new Label();
            cboConditionMediaType = new ComboBox();
            lbMediaType = new Label();
            plExConditionName = new Panel();
            txtExTriggerName = new TextBox();
            lbExTriggerName = new Label();
            pnlConditionOneTime = new Panel();
            dtpOneTimeTrigger = new DateTimePicker();
            pnlConditionDeviceChange.SuspendLayout();
            pnlConditionTime.SuspendLayout();
            pnlConditionRandomness.SuspendLayout();
            plTimeOfDay.SuspendLayout();
            pnlConditionSunOffset.SuspendLayout();
            pnlConditionIR.SuspendLayout();
            pnlConditionMCE.SuspendLayout();
            plExConditionName.SuspendLayout();
            pnlConditionOneTime.SuspendLayout();
            SuspendLayout();
            // 
            // cboConditionType
            // 
            cboConditionType.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionType.Items.AddRange(new object[] { "Device Change", "Device Status", "IR Event", "MCE Event", "One Time", "Time of Day", "Time Range", "Countdown Timer", "Sunrise", "Sunset", "External" });
            cboConditionType.Location = new Point(13, 31);
            cboConditionType.Name = "cboConditionType";
            cboConditionType.Size = new Size(112, 21);
            cboConditionType.TabIndex = 42;
            // 
            // lblConditionType
            // 
            lblConditionType.AutoSize = true;
            lblConditionType.Location = new Point(10, 8);
            lblConditionType.Name = "lblConditionType";
            lblConditionType.Size = new Size(31, 13);
            lblConditionType.TabIndex = 41;
            lblConditionType.Text = "Type";
            // 
            // cbComparisonOp
            // 
            cbComparisonOp.DropDownStyle = ComboBoxStyle.DropDownList;
            cbComparisonOp.Items.AddRange(new object[] { "Equals", "Not Equals", "Less Than", "Less Than or Equals", "Greater Than", "Greater Than or Equals" });
            cbComparisonOp.Location = new Point(14, 69);
            cbComparisonOp.Name = "cbComparisonOp";
            cbComparisonOp.Size = new Size(111, 21);
            cbComparisonOp.TabIndex = 43;
            // 
            // pnlConditionDeviceChange
            // 
            pnlConditionDeviceChange.Controls.Add(cboConditionGroup);
            pnlConditionDeviceChange.Controls.Add(lblConditionGroup);
            pnlConditionDeviceChange.Controls.Add(cboConditionCommand);
            pnlConditionDeviceChange.Controls.Add(lblConditionCommand);
            pnlConditionDeviceChange.Controls.Add(cboConditionDevice);
            pnlConditionDeviceChange.Controls.Add(lblConditionDevice);
            pnlConditionDeviceChange.Controls.Add(cboTriggerZone);
            pnlConditionDeviceChange.Controls.Add(lblConditionZone);
            pnlConditionDeviceChange.Location = new Point(52, 8);
            pnlConditionDeviceChange.Name = "pnlConditionDeviceChange";
            pnlConditionDeviceChange.Size = new Size(144, 200);
            pnlConditionDeviceChange.TabIndex = 44;
            pnlConditionDeviceChange.Visible = false;
            // 
            // cboConditionGroup
            // 
            cboConditionGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionGroup.Location = new Point(8, 168);
            cboConditionGroup.Name = "cboConditionGroup";
            cboConditionGroup.Size = new Size(121, 21);
            cboConditionGroup.TabIndex = 9;
            cboConditionGroup.Visible = false;
            // 
            // lblConditionGroup
            // 
            lblConditionGroup.Location = new Point(8, 152);
            lblConditionGroup.Name = "lblConditionGroup";
            lblConditionGroup.Size = new Size(88, 16);
            lblConditionGroup.TabIndex = 8;
            lblConditionGroup.Text = "Group";
            lblConditionGroup.Visible = false;
            // 
            // cboConditionCommand
            // 
            cboConditionCommand.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionCommand.Items.AddRange(new object[] { "ON", "OFF" });
            cboConditionCommand.Location = new Point(8, 120);
            cboConditionCommand.Name = "cboConditionCommand";
            cboConditionCommand.Size = new Size(121, 21);
            cboConditionCommand.TabIndex = 7;
            // 
            // lblConditionCommand
            // 
            lblConditionCommand.Location = new Point(8, 104);
            lblConditionCommand.Name = "lblConditionCommand";
            lblConditionCommand.Size = new Size(100, 16);
            lblConditionCommand.TabIndex = 6;
            lblConditionCommand.Text = "Command";
            // 
            // cboConditionDevice
            // 
            cboConditionDevice.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionDevice.Location = new Point(8, 72);
            cboConditionDevice.Name = "cboConditionDevice";
            cboConditionDevice.Size = new Size(121, 21);
            cboConditionDevice.TabIndex = 5;
            // 
            // lblConditionDevice
            // 
            lblConditionDevice.Location = new Point(8, 56);
            lblConditionDevice.Name = "lblConditionDevice";
            lblConditionDevice.Size = new Size(40, 16);
            lblConditionDevice.TabIndex = 4;
            lblConditionDevice.Text = "Device";
            // 
            // cboTriggerZone
            // 
            cboTriggerZone.DropDownStyle = ComboBoxStyle.DropDownList;
            cboTriggerZone.Location = new Point(8, 24);
            cboTriggerZone.Name = "cboTriggerZone";
            cboTriggerZone.Size = new Size(121, 21);
            cboTriggerZone.TabIndex = 3;
            // 
            // lblConditionZone
            // 
            lblConditionZone.AutoSize = true;
            lblConditionZone.Location = new Point(8, 8);
            lblConditionZone.Name = "lblConditionZone";
            lblConditionZone.Size = new Size(31, 13);
            lblConditionZone.TabIndex = 2;
            lblConditionZone.Text = "Zone";
            // 
            // pnlConditionTime
            // 
            pnlConditionTime.Controls.Add(pnlConditionRandomness);
            pnlConditionTime.Controls.Add(clbDays);
            pnlConditionTime.Controls.Add(plTimeOfDay);
            pnlConditionTime.Controls.Add(lbSunriseSunset);
            pnlConditionTime.Controls.Add(pnlConditionDeviceChange);
            pnlConditionTime.Location = new Point(155, 40);
            pnlConditionTime.Name = "pnlConditionTime";
            pnlConditionTime.Size = new Size(338, 200);
            pnlConditionTime.TabIndex = 21;
            pnlConditionTime.Visible = false;
            // 
            // pnlConditionRandomness
            // 
            pnlConditionRandomness.Controls.Add(cboConditionRandomness);
            pnlConditionRandomness.Controls.Add(lblConditionRandomness);
            pnlConditionRandomness.Location = new Point(202, 119);
            pnlConditionRandomness.Name = "pnlConditionRandomness";
            pnlConditionRandomness.Size = new Size(136, 49);
            pnlConditionRandomness.TabIndex = 23;
            // 
            // cboConditionRandomness
            // 
            cboConditionRandomness.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionRandomness.Items.AddRange(new object[] { "0", "2", "3", "5", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55", "60" });
            cboConditionRandomness.Location = new Point(8, 24);
            cboConditionRandomness.Name = "cboConditionRandomness";
            cboConditionRandomness.Size = new Size(121, 21);
            cboConditionRandomness.TabIndex = 1;
            // 
            // lblConditionRandomness
            // 
            lblConditionRandomness.Location = new Point(8, 8);
            lblConditionRandomness.Name = "lblConditionRandomness";
            lblConditionRandomness.Size = new Size(88, 16);
            lblConditionRandomness.TabIndex = 0;
            lblConditionRandomness.Text = "Randomness";
            // 
            // clbDays
            // 
            clbDays.CheckOnClick = true;
            clbDays.Items.AddRange(new object[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" });
            clbDays.Location = new Point(210, 5);
            clbDays.Name = "clbDays";
            clbDays.Size = new Size(120, 109);
            clbDays.TabIndex = 22;
            clbDays.ThreeDCheckBoxes = true;
            // 
            // plTimeOfDay
            // 
            plTimeOfDay.Controls.Add(dtpTriggerTime);
            plTimeOfDay.Location = new Point(0, 40);
            plTimeOfDay.Name = "plTimeOfDay";
            plTimeOfDay.Size = new Size(200, 69);
            plTimeOfDay.TabIndex = 21;
            plTimeOfDay.Visible = false;
            // 
            // dtpTriggerTime
            // 
            dtpTriggerTime.Format = DateTimePickerFormat.Time;
            dtpTriggerTime.Location = new Point(8, 16);
            dtpTriggerTime.Name = "dtpTriggerTime";
            dtpTriggerTime.ShowUpDown = true;
            dtpTriggerTime.Size = new Size(177, 20);
            dtpTriggerTime.TabIndex = 0;
            // 
            // lbSunriseSunset
            // 
            lbSunriseSunset.Location = new Point(8, 8);
            lbSunriseSunset.Name = "lbSunriseSunset";
            lbSunriseSunset.Size = new Size(128, 23);
            lbSunriseSunset.TabIndex = 0;
            // 
            // pnlConditionSunOffset
            // 
            pnlConditionSunOffset.Controls.Add(cboConditionOffset);
            pnlConditionSunOffset.Controls.Add(lblConditionOffset);
            pnlConditionSunOffset.Location = new Point(127, 108);
            pnlConditionSunOffset.Name = "pnlConditionSunOffset";
            pnlConditionSunOffset.Size = new Size(136, 69);
            pnlConditionSunOffset.TabIndex = 24;
            pnlConditionSunOffset.Visible = false;
            // 
            // cboConditionOffset
            // 
            cboConditionOffset.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionOffset.Items.AddRange(new object[] { "-60", "-45", "-30", "-20", "-15", "-10", "-5", "+0", "+5", "+10", "+15", "+20", "+30", "+45", "+60" });
            cboConditionOffset.Location = new Point(8, 24);
            cboConditionOffset.Name = "cboConditionOffset";
            cboConditionOffset.Size = new Size(121, 21);
            cboConditionOffset.TabIndex = 1;
            // 
            // lblConditionOffset
            // 
            lblConditionOffset.Location = new Point(8, 8);
            lblConditionOffset.Name = "lblConditionOffset";
            lblConditionOffset.Size = new Size(88, 16);
            lblConditionOffset.TabIndex = 0;
            lblConditionOffset.Text = "Offset";
            // 
            // pnlConditionDeviceStatus
            // 
            pnlConditionDeviceStatus.Location = new Point(138, 21);
            pnlConditionDeviceStatus.Name = "pnlConditionDeviceStatus";
            pnlConditionDeviceStatus.Size = new Size(144, 187);
            pnlConditionDeviceStatus.TabIndex = 46;
            pnlConditionDeviceStatus.Visible = false;
            // 
            // pnlConditionIR
            // 
            pnlConditionIR.Controls.Add(cboConditionIrCommand);
            pnlConditionIR.Controls.Add(lbIrCommand);
            pnlConditionIR.Location = new Point(155, 58);
            pnlConditionIR.Name = "pnlConditionIR";
            pnlConditionIR.Size = new Size(144, 168);
            pnlConditionIR.TabIndex = 45;
            pnlConditionIR.Visible = false;
            // 
            // cboConditionIrCommand
            // 
            cboConditionIrCommand.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionIrCommand.Location = new Point(8, 32);
            cboConditionIrCommand.Name = "cboConditionIrCommand";
            cboConditionIrCommand.Size = new Size(121, 21);
            cboConditionIrCommand.TabIndex = 3;
            // 
            // lbIrCommand
            // 
            lbIrCommand.Location = new Point(8, 16);
            lbIrCommand.Name = "lbIrCommand";
            lbIrCommand.Size = new Size(100, 16);
            lbIrCommand.TabIndex = 2;
            lbIrCommand.Text = "IR Command";
            // 
            // pnlConditionMCE
            // 
            pnlConditionMCE.Controls.Add(txtConditionPCName);
            pnlConditionMCE.Controls.Add(lbPCName);
            pnlConditionMCE.Controls.Add(cboConditionMceAction);
            pnlConditionMCE.Controls.Add(lbMceAction);
            pnlConditionMCE.Controls.Add(cboConditionMediaType);
            pnlConditionMCE.Controls.Add(lbMediaType);
            pnlConditionMCE.Location = new Point(155, 58);
            pnlConditionMCE.Name = "pnlConditionMCE";
            pnlConditionMCE.Size = new Size(144, 168);
            pnlConditionMCE.TabIndex = 47;
            pnlConditionMCE.Visible = false;
            // 
            // txtConditionPCName
            // 
            txtConditionPCName.Location = new Point(8, 128);
            txtConditionPCName.Name = "txtConditionPCName";
            txtConditionPCName.Size = new Size(120, 20);
            txtConditionPCName.TabIndex = 7;
            // 
            // lbPCName
            // 
            lbPCName.Location = new Point(8, 112);
            lbPCName.Name = "lbPCName";
            lbPCName.Size = new Size(100, 16);
            lbPCName.TabIndex = 6;
            lbPCName.Text = "PC Name";
            // 
            // cboConditionMceAction
            // 
            cboConditionMceAction.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionMceAction.Location = new Point(8, 80);
            cboConditionMceAction.Name = "cboConditionMceAction";
            cboConditionMceAction.Size = new Size(121, 21);
            cboConditionMceAction.TabIndex = 5;
            // 
            // lbMceAction
            // 
            lbMceAction.Location = new Point(8, 64);
            lbMceAction.Name = "lbMceAction";
            lbMceAction.Size = new Size(64, 16);
            lbMceAction.TabIndex = 4;
            lbMceAction.Text = "MCE Action";
            // 
            // cboConditionMediaType
            // 
            cboConditionMediaType.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConditionMediaType.Location = new Point(8, 32);
            cboConditionMediaType.Name = "cboConditionMediaType";
            cboConditionMediaType.Size = new Size(121, 21);
            cboConditionMediaType.TabIndex = 3;
            // 
            // lbMediaType
            // 
            lbMediaType.Location = new Point(8, 16);
            lbMediaType.Name = "lbMediaType";
            lbMediaType.Size = new Size(100, 16);
            lbMediaType.TabIndex = 2;
            lbMediaType.Text = "Media Type";
            // 
            // plExConditionName
            // 
            plExConditionName.Controls.Add(txtExTriggerName);
            plExConditionName.Controls.Add(lbExTriggerName);
            plExConditionName.Location = new Point(155, 58);
            plExConditionName.Name = "plExConditionName";
            plExConditionName.Size = new Size(144, 66);
            plExConditionName.TabIndex = 49;
            plExConditionName.Visible = false;
            // 
            // txtExTriggerName
            // 
            txtExTriggerName.Location = new Point(8, 24);
            txtExTriggerName.Name = "txtExTriggerName";
            txtExTriggerName.Size = new Size(100, 20);
            txtExTriggerName.TabIndex = 1;
            // 
            // lbExTriggerName
            // 
            lbExTriggerName.Location = new Point(8, 8);
            lbExTriggerName.Name = "lbExTriggerName";
            lbExTriggerName.Size = new Size(40, 16);
            lbExTriggerName.TabIndex = 0;
            lbExTriggerName.Text = "Name";
            // 
            // pnlConditionOneTime
            // 
            pnlConditionOneTime.Controls.Add(dtpOneTimeTrigger);
            pnlConditionOneTime.Location = new Point(21, 104);
            pnlConditionOneTime.Name = "pnlConditionOneTime";
            pnlConditionOneTime.Size = new Size(202, 64);
            pnlConditionOneTime.TabIndex = 48;
            // 
            // dtpOneTimeTrigger
            // 
            dtpOneTimeTrigger.CustomFormat = "yyyy/MM/dd hh:mm tt";
            dtpOneTimeTrigger.Format = DateTimePickerFormat.Custom;
            dtpOneTimeTrigger.Location = new Point(8, 24);
            dtpOneTimeTrigger.Name = "dtpOneTimeTrigger";
            dtpOneTimeTrigger.Size = new Size(177, 20);
            dtpOneTimeTrigger.TabIndex = 0;
            dtpOneTimeTrigger.Value = new DateTime(2006, 7, 13, 0, 0, 0, 0);
            // 
            // PanelCondition
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(pnlConditionSunOffset);
            Controls.Add(cboConditionType);
            Controls.Add(lblConditionType);
            Controls.Add(cbComparisonOp);
            Controls.Add(pnlConditionIR);
            Controls.Add(pnlConditionMCE);
            Controls.Add(plExConditionName);
            Controls.Add(pnlConditionTime);
            Controls.Add(pnlConditionOneTime);
            Controls.Add(pnlConditionDeviceStatus);
            Name = "PanelCondition";
            Size = new Size(380, 260);
            Controls.SetChildIndex(pnlConditionDeviceStatus, 0);
            Controls.SetChildIndex(pnlConditionOneTime, 0);
            Controls.SetChildIndex(pnlConditionTime, 0);
            Controls.SetChildIndex(plExConditionName, 0);
            Controls.SetChildIndex(pnlConditionMCE, 0);
            Controls.SetChildIndex(pnlConditionIR, 0);
            Controls.SetChildIndex(cbComparisonOp, 0);
            Controls.SetChildIndex(lblConditionType, 0);
            Controls.SetChildIndex(cboConditionType, 0);
            Controls.SetChildIndex(pnlConditionSunOffset, 0);
            pnlConditionDeviceChange.ResumeLayout(false);
            pnlConditionDeviceChange.PerformLayout();
            pnlConditionTime.ResumeLayout(false);
            pnlConditionRandomness.ResumeLayout(false);
            plTimeOfDay.ResumeLayout(false);
            pnlConditionSunOffset.ResumeLayout(false);
            pnlConditionIR.ResumeLayout(false);
            pnlConditionMCE.ResumeLayout(false);
            pnlConditionMCE.PerformLayout();
            plExConditionName.ResumeLayout(false);
            plExConditionName.PerformLayout();
            pnlConditionOneTime.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
