/*
 * Adds a trigger name box and an "Enabled?" check box to the add/save/delete panel it inherits. An
 * edit to either one calls the inherited EnableButtons. Read-only properties hand the two controls
 * to callers.
 */
#region Using Directives

using System;

#endregion

namespace DorsaNia.mControlEditor
{
    public class PanelTrigger : PanelAddSvDelButtons
    {

        #region Private Controls

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.CheckBox chkTriggerEnabled;
        private System.Windows.Forms.Label lbTriggerName;
        private System.Windows.Forms.TextBox txtTriggerName;

        #endregion Private Controls

        #region Public Construction & Destruction

        public PanelTrigger()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A reset leaves a blank name with Enabled ticked. The designer code never sets Checked,
        /// so a new panel starts unticked until ResetControls runs. The switch to ticked raises
        /// CheckedChanged and so makes another EnableButtons call.
        /// </summary>
        public override void ResetControls()
        {
            base.ResetControls();

            txtTriggerName.Text = String.Empty;
            chkTriggerEnabled.Checked = true;
        }

        #endregion Public Construction & Destruction

        #region Private Events

        private void txtTriggerName_TextChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }
        private void chkTriggerEnabled_CheckedChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }

        #endregion Private Events

        #region Public Properties

        /// <summary>
        /// Returns the text box itself rather than its text, so a caller reads or sets .Text on the
        /// same live control the user edits.
        /// </summary>
        public System.Windows.Forms.TextBox TriggerName
        {
            get { return txtTriggerName; }
        }
        public System.Windows.Forms.CheckBox TriggerEnabled
        {
            get { return chkTriggerEnabled; }
        }

        #endregion Public Properties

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

        private void InitializeComponent()
        {
            this.chkTriggerEnabled = new System.Windows.Forms.CheckBox();
            this.lbTriggerName = new System.Windows.Forms.Label();
            this.txtTriggerName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            //
            // chkTriggerEnabled
            //
            this.chkTriggerEnabled.AutoSize = true;
            this.chkTriggerEnabled.Location = new System.Drawing.Point(11, 71);
            this.chkTriggerEnabled.Name = "chkTriggerEnabled";
            this.chkTriggerEnabled.Size = new System.Drawing.Size(69, 17);
            this.chkTriggerEnabled.TabIndex = 8;
            this.chkTriggerEnabled.Text = "Enabled?";
            this.chkTriggerEnabled.UseVisualStyleBackColor = true;
            this.chkTriggerEnabled.CheckedChanged += new System.EventHandler(this.chkTriggerEnabled_CheckedChanged);
            //
            // lbTriggerName
            //
            this.lbTriggerName.AutoSize = true;
            this.lbTriggerName.Location = new System.Drawing.Point(11, 7);
            this.lbTriggerName.Name = "lbTriggerName";
            this.lbTriggerName.Size = new System.Drawing.Size(75, 13);
            this.lbTriggerName.TabIndex = 6;
            this.lbTriggerName.Text = "Trigger Name:";
            //
            // txtTriggerName
            //
            this.txtTriggerName.Location = new System.Drawing.Point(11, 31);
            this.txtTriggerName.Name = "txtTriggerName";
            this.txtTriggerName.Size = new System.Drawing.Size(109, 20);
            this.txtTriggerName.TabIndex = 7;
            this.txtTriggerName.TextChanged += new System.EventHandler(this.txtTriggerName_TextChanged);
            //
            // PanelTrigger
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkTriggerEnabled);
            this.Controls.Add(this.lbTriggerName);
            this.Controls.Add(this.txtTriggerName);
            this.Name = "PanelTrigger";
            this.Size = new System.Drawing.Size(200, 260);
            this.Controls.SetChildIndex(this.txtTriggerName, 0);
            this.Controls.SetChildIndex(this.lbTriggerName, 0);
            this.Controls.SetChildIndex(this.chkTriggerEnabled, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

    }
}
