/*
 * Holds three fixed-choice lists inside a panel nested in a right-docked group box: dim/bright
 * step, preset-on level and ramp rate. Its IPanelExtension methods do nothing, so selections
 * survive a reset and SetButtonsView ignores the operation passed to it.
 */
#region Using Directives

using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    public class PanelDeviceAdvanced : UserControl, IPanelExtension
    {

        #region Private Controls

        private System.ComponentModel.IContainer components = null;
        internal System.Windows.Forms.GroupBox gbAdvanced;
        internal System.Windows.Forms.Panel plAdvanced;
        internal System.Windows.Forms.ComboBox cbDimBrightBy;
        internal System.Windows.Forms.ComboBox cbRampRate;
        internal System.Windows.Forms.ComboBox cbPresetOn;
        internal System.Windows.Forms.Label lbPresetOn;
        internal System.Windows.Forms.Label lbDimBrightBy;
        internal System.Windows.Forms.Label lbRampRate;

        #endregion Private Controls

        #region Public Construction & Destruction

        public PanelDeviceAdvanced()
        {
            InitializeComponent();
        }

        #endregion Public Construction & Destruction

        #region Public Implementation of IPanelExtension

        public void ResetControls()
        {
        }
        public void SetButtonsView(AddEditOp operation)
        {
        }

        #endregion Public Implementation of IPanelExtension

        #region From W|Designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ramp rate list and its label have no Visible = false of their own. Both plAdvanced
        /// and gbAdvanced start hidden, though, so nothing in the panel shows until both containers
        /// are made visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.gbAdvanced = new System.Windows.Forms.GroupBox();
            this.plAdvanced = new System.Windows.Forms.Panel();
            this.cbDimBrightBy = new System.Windows.Forms.ComboBox();
            this.cbRampRate = new System.Windows.Forms.ComboBox();
            this.cbPresetOn = new System.Windows.Forms.ComboBox();
            this.lbPresetOn = new System.Windows.Forms.Label();
            this.lbDimBrightBy = new System.Windows.Forms.Label();
            this.lbRampRate = new System.Windows.Forms.Label();
            this.gbAdvanced.SuspendLayout();
            this.plAdvanced.SuspendLayout();
            this.SuspendLayout();
            //
            // gbAdvanced
            //
            this.gbAdvanced.Controls.Add(this.plAdvanced);
            this.gbAdvanced.Dock = System.Windows.Forms.DockStyle.Right;
            this.gbAdvanced.Location = new System.Drawing.Point(6, 0);
            this.gbAdvanced.Name = "gbAdvanced";
            this.gbAdvanced.Size = new System.Drawing.Size(200, 217);
            this.gbAdvanced.TabIndex = 28;
            this.gbAdvanced.TabStop = false;
            this.gbAdvanced.Text = "Advanced";
            this.gbAdvanced.Visible = false;
            //
            // plAdvanced
            //
            this.plAdvanced.Controls.Add(this.cbDimBrightBy);
            this.plAdvanced.Controls.Add(this.cbRampRate);
            this.plAdvanced.Controls.Add(this.cbPresetOn);
            this.plAdvanced.Controls.Add(this.lbPresetOn);
            this.plAdvanced.Controls.Add(this.lbDimBrightBy);
            this.plAdvanced.Controls.Add(this.lbRampRate);
            this.plAdvanced.Location = new System.Drawing.Point(8, 16);
            this.plAdvanced.Name = "plAdvanced";
            this.plAdvanced.Size = new System.Drawing.Size(184, 176);
            this.plAdvanced.TabIndex = 6;
            this.plAdvanced.Visible = false;
            //
            // cbDimBrightBy
            //
            this.cbDimBrightBy.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDimBrightBy.Items.AddRange(new object[] {
            "10%",
            "20%",
            "25%",
            "50%",
            "75%"});
            this.cbDimBrightBy.Location = new System.Drawing.Point(8, 24);
            this.cbDimBrightBy.Name = "cbDimBrightBy";
            this.cbDimBrightBy.Size = new System.Drawing.Size(121, 21);
            this.cbDimBrightBy.TabIndex = 1;
            this.cbDimBrightBy.Visible = false;
            //
            // cbRampRate
            //
            this.cbRampRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRampRate.Items.AddRange(new object[] {
            "0.1 Seconds",
            "0.2 Seconds",
            "0.3 Seconds",
            "0.5 Seconds",
            "2.0 Seconds",
            "4.5 Seconds",
            "6.5 Seconds",
            "8.5 Seconds"});
            this.cbRampRate.Location = new System.Drawing.Point(8, 136);
            this.cbRampRate.Name = "cbRampRate";
            this.cbRampRate.Size = new System.Drawing.Size(121, 21);
            this.cbRampRate.TabIndex = 5;
            //
            // cbPresetOn
            //
            this.cbPresetOn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPresetOn.Items.AddRange(new object[] {
            "13%",
            "25%",
            "38%",
            "50%",
            "63%",
            "75%",
            "88%",
            "100%"});
            this.cbPresetOn.Location = new System.Drawing.Point(8, 80);
            this.cbPresetOn.Name = "cbPresetOn";
            this.cbPresetOn.Size = new System.Drawing.Size(121, 21);
            this.cbPresetOn.TabIndex = 3;
            this.cbPresetOn.Visible = false;
            //
            // lbPresetOn
            //
            this.lbPresetOn.AutoSize = true;
            this.lbPresetOn.Location = new System.Drawing.Point(8, 63);
            this.lbPresetOn.Name = "lbPresetOn";
            this.lbPresetOn.Size = new System.Drawing.Size(55, 13);
            this.lbPresetOn.TabIndex = 2;
            this.lbPresetOn.Text = "Preset On";
            this.lbPresetOn.Visible = false;
            //
            // lbDimBrightBy
            //
            this.lbDimBrightBy.AutoSize = true;
            this.lbDimBrightBy.Location = new System.Drawing.Point(8, 7);
            this.lbDimBrightBy.Name = "lbDimBrightBy";
            this.lbDimBrightBy.Size = new System.Drawing.Size(71, 13);
            this.lbDimBrightBy.TabIndex = 0;
            this.lbDimBrightBy.Text = "Dim/Bright By";
            this.lbDimBrightBy.Visible = false;
            //
            // lbRampRate
            //
            this.lbRampRate.AutoSize = true;
            this.lbRampRate.Location = new System.Drawing.Point(8, 119);
            this.lbRampRate.Name = "lbRampRate";
            this.lbRampRate.Size = new System.Drawing.Size(60, 13);
            this.lbRampRate.TabIndex = 4;
            this.lbRampRate.Text = "Ramp Rate";
            //
            // PanelDeviceAdvanced
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gbAdvanced);
            this.Name = "PanelAdvanced";
            this.Size = new System.Drawing.Size(206, 217);
            this.gbAdvanced.ResumeLayout(false);
            this.plAdvanced.ResumeLayout(false);
            this.plAdvanced.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

    }
}
