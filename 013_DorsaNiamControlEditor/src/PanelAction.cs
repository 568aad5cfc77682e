/*
 * A user control that lets the user pick one of six action types from a drop-down list and shows
 * the matching sub-panel for that action's settings. The constructor builds each sub-panel with
 * ActionPanelFactory, adds it as a child, names it after its combo-box entry and sends its change
 * events to EnableButtons. Picking a type hides every child Panel whose Name differs from the
 * selected text, so panel names and combo items must stay equal. Properties hand out the combo
 * box, the sub-panels and some of their inner controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DorsaNia.mHome.Api;

namespace DorsaNia.mControlEditor
{
    public class PanelAction : PanelAddSvDelButtons
    {
        // Action Type Panels
        private DelayActionPanel pnlActionDelay;
        private DeviceActionPanel pnlActionDevice;
        private EmailActionPanel pnlActionEmail;
        private IrActionPanel pnlActionIR;
        private MacroActionPanel pnlActionMacro;
        private RunAppActionPanel pnlActionRunApp;

        private IContainer components;
        private ComboBox cboActionType;
        private Label lblActionType;

        public PanelAction()
        {
            // This must run first, because the Name assignments below read cboActionType.Items;
            // before it runs the combo box is null.
            InitializeComponent();

            // Each cast needs the factory to return the concrete class for that enum value; any
            // other type throws InvalidCastException here.
            pnlActionDelay = (DelayActionPanel)ActionPanelFactory.CreatePanel(EMacroActionType.DELAY);
            pnlActionDevice = (DeviceActionPanel)ActionPanelFactory.CreatePanel(EMacroActionType.DEVICE);
            pnlActionEmail = (EmailActionPanel)ActionPanelFactory.CreatePanel(EMacroActionType.EMAIL);
            pnlActionIR = (IrActionPanel)ActionPanelFactory.CreatePanel(EMacroActionType.IR);
            pnlActionMacro = (MacroActionPanel)ActionPanelFactory.CreatePanel(EMacroActionType.MACRO);
            pnlActionRunApp = (RunAppActionPanel)ActionPanelFactory.CreatePanel(EMacroActionType.RUNAPP);

            Controls.Add(pnlActionDelay);
            Controls.Add(pnlActionDevice);
            Controls.Add(pnlActionEmail);
            Controls.Add(pnlActionIR);
            Controls.Add(pnlActionMacro);
            Controls.Add(pnlActionRunApp);

            // Each call moves that panel to the front of the z-order, so the panels sit in front
            // of the label and combo box, which were placed earlier in InitializeComponent.
            Controls.SetChildIndex(pnlActionDelay, 0);
            Controls.SetChildIndex(pnlActionDevice, 0);
            Controls.SetChildIndex(pnlActionEmail, 0);
            Controls.SetChildIndex(pnlActionIR, 0);
            Controls.SetChildIndex(pnlActionMacro, 0);
            Controls.SetChildIndex(pnlActionRunApp, 0);

            // One delegate instance is shared by all six panels, so a change in any of them runs
            // the same ControlChanged.
            EventHandler h = new EventHandler(ControlChanged);

            pnlActionDelay.OnControlChange += h;
            pnlActionDevice.OnControlChange += h;
            pnlActionEmail.OnControlChange += h;
            pnlActionIR.OnControlChange += h;
            pnlActionMacro.OnControlChange += h;
            pnlActionRunApp.OnControlChange += h;

            // The indexes follow the order of the combo items (Device, Delay, IR, Run Macro, Send
            // Mail, Run Application). For example, item 1 is "Delay", so the delay panel is named
            // "Delay" and matches when that entry is selected.
            pnlActionDelay.Name = (String)cboActionType.Items[1];
            pnlActionDevice.Name = (String)cboActionType.Items[0];
            pnlActionEmail.Name = (String)cboActionType.Items[4];
            pnlActionIR.Name = (String)cboActionType.Items[2];
            pnlActionMacro.Name = (String)cboActionType.Items[3];
            pnlActionRunApp.Name = (String)cboActionType.Items[5];
        }

		public override void ResetControls()
		{
			base.ResetControls();
			// Setting -1 raises SelectedIndexChanged with a null SelectedItem, which the handler
			// ignores. Panel visibility is left as it was.
			cboActionType.SelectedIndex = -1;
		}
		
		private void ControlChanged(object sender, EventArgs e)
		{
			EnableButtons();
		}

        private void cboActionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cboActionType.SelectedItem != null)
            {
                // Only children that are Panels are toggled, so the Label and ComboBox stay
                // visible. The one panel whose Name equals the selected string is shown.
                foreach (Control c in this.Controls)
                    if (c is Panel)
                        c.Visible = (cboActionType.SelectedItem != null && cboActionType.SelectedItem.Equals(c.Name));

                // Refreshes the buttons after a type change, just as a change inside a sub-panel
                // does.
                ControlChanged(sender, e);
            }
        }

        public ComboBox ActionType
        {
            get { return cboActionType; }
        }

        public ActionTypePanel PnlActionDelay
        {
            get { return pnlActionDelay; }
        }

        public ActionTypePanel PnlActionDevice
        {
            get { return pnlActionDevice; }
        }

        public ActionTypePanel PnlActionEmail
        {
            get { return pnlActionEmail; }
        }

        public ActionTypePanel PnlActionIR
        {
            get { return pnlActionIR; }
        }

        public ActionTypePanel PnlActionMacro
        {
            get { return pnlActionMacro; }
        }

        public ActionTypePanel PnlActionRunApp
        {
            get { return pnlActionRunApp; }
        }

        // To preserver backwards compatability...
        public ComboBox ActionDevZone
        {
            // This and the following forwarding properties read the concrete panel fields, not the
            // ActionTypePanel-typed properties above.
            get { return pnlActionDevice.ActionDevZone; }
        }

        public ComboBox ActionDevice
        {
            get { return pnlActionDevice.ActionDevice; }
        }

        public ComboBox ActionDevCmd
        {
            get { return pnlActionDevice.ActionCommand; }
        }

        public TextBox ActionMailTo
        {
            get { return pnlActionEmail.ActionMailTo; }
        }

        public TextBox ActionMailServer
        {
            get { return pnlActionEmail.ActionMailServer; }
        }

        public ComboBox ActionIRDevice
        {
            get { return pnlActionIR.ActionIRDevice; }
        }

        public ComboBox ActionIRCommand
        {
            get { return pnlActionIR.ActionIRCommand; }
        }

        // The command repeat goes with the IR control methodology.
        public ComboBox ActionRepeat
        {
            get { return pnlActionIR.ActionRepeat; }
        }

        public ComboBox ActionMacro
        {
            get { return pnlActionMacro.ActionMacro; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblActionType = new Label();
            cboActionType = new ComboBox();
            SuspendLayout();

            lblActionType.Location = new Point(10, 15);
            lblActionType.Name = "lblActionType";
            lblActionType.Size = new Size(31, 13);
            lblActionType.TabIndex = 0;
            lblActionType.Text = "Type";

            cboActionType.DropDownStyle = ComboBoxStyle.DropDownList;
            cboActionType.Items.AddRange(new object[] {
                "Device",
                "Delay",
                "IR",
                "Run Macro",
                "Send Mail",
                "Run Application"});
            cboActionType.Location = new Point(58, 12);
            cboActionType.Name = "cboActionType";
            cboActionType.Size = new Size(129, 21);
            cboActionType.TabIndex = 0;
            cboActionType.SelectedIndexChanged += new EventHandler(cboActionType_SelectedIndexChanged);

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(cboActionType);
            Controls.Add(lblActionType);
            Name = "PanelAction";
            Size = new Size(230, 260);
            Controls.SetChildIndex(lblActionType, 0);
            Controls.SetChildIndex(cboActionType, 0);
            ResumeLayout(false);
        }
    }
}
