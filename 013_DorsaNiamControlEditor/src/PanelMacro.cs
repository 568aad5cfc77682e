/*
 * Adds a macro name box, a "Display in Zone" check box and a zone list to the add/save/delete
 * panel it inherits. A change to any of the three calls the inherited EnableButtons. Read-only
 * properties give callers the controls themselves, so they can fill the zone list and read values.
 */
#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    public class PanelMacro : PanelAddSvDelButtons
    {

        #region Private Controls

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox cboMacroZone;
        private System.Windows.Forms.CheckBox chkShowInZone;
        private System.Windows.Forms.Label lblMacroName;
        private System.Windows.Forms.TextBox txtMacroName;

        #endregion Private Controls

        #region Public Construction & Destruction

        public PanelMacro()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the base reset first, then blanks the name and sets the zone list to index -1,
        /// which leaves no item selected. Both changes raise their change events and so call
        /// EnableButtons. chkShowInZone keeps its checked state.
        /// </summary>
        public override void ResetControls()
        {
            base.ResetControls();

            txtMacroName.Text = String.Empty;
            cboMacroZone.SelectedIndex = cboMacroZone.SelectedIndex = -1;
        }

        #endregion Public Construction & Destruction

        #region Private Events

        private void txtMacroName_TextChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }
        private void chkMacroZone_CheckedChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }
        private void cboMacroZone_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }

        #endregion Private Events

        #region Public Properties

        public TextBox MacroName
        {
            get { return txtMacroName; }
        }
        public ComboBox MacroZone
        {
            get { return cboMacroZone; }
        }
        public CheckBox ShowInZone
        {
            get { return chkShowInZone; }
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

        /// <summary>
        /// cboMacroZone is a DropDownList and no items are added here, so it stays empty until a
        /// caller fills MacroZone.Items.
        /// </summary>
        private void InitializeComponent()
        {
            this.cboMacroZone = new System.Windows.Forms.ComboBox();
            this.chkShowInZone = new System.Windows.Forms.CheckBox();
            this.lblMacroName = new System.Windows.Forms.Label();
            this.txtMacroName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            //
            // cboMacroZone
            //
            this.cboMacroZone.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboMacroZone.Location = new System.Drawing.Point(13, 92);
            this.cboMacroZone.Name = "cboMacroZone";
            this.cboMacroZone.Size = new System.Drawing.Size(135, 21);
            this.cboMacroZone.TabIndex = 16;
            this.cboMacroZone.SelectedIndexChanged += new System.EventHandler(this.cboMacroZone_SelectedIndexChanged);
            //
            // chkShowInZone
            //
            this.chkShowInZone.AutoSize = true;
            this.chkShowInZone.Location = new System.Drawing.Point(13, 69);
            this.chkShowInZone.Name = "chkShowInZone";
            this.chkShowInZone.Size = new System.Drawing.Size(98, 17);
            this.chkShowInZone.TabIndex = 15;
            this.chkShowInZone.Text = "Display in Zone";
            this.chkShowInZone.CheckedChanged += new System.EventHandler(this.chkMacroZone_CheckedChanged);
            //
            // lblMacroName
            //
            this.lblMacroName.AutoSize = true;
            this.lblMacroName.Location = new System.Drawing.Point(13, 11);
            this.lblMacroName.Name = "lblMacroName";
            this.lblMacroName.Size = new System.Drawing.Size(66, 13);
            this.lblMacroName.TabIndex = 14;
            this.lblMacroName.Text = "Macro Name";
            //
            // txtMacroName
            //
            this.txtMacroName.Location = new System.Drawing.Point(13, 30);
            this.txtMacroName.Name = "txtMacroName";
            this.txtMacroName.Size = new System.Drawing.Size(100, 20);
            this.txtMacroName.TabIndex = 13;
            this.txtMacroName.TextChanged += new System.EventHandler(this.txtMacroName_TextChanged);
            //
            // PanelMacro
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cboMacroZone);
            this.Controls.Add(this.chkShowInZone);
            this.Controls.Add(this.lblMacroName);
            this.Controls.Add(this.txtMacroName);
            this.Name = "PanelMacro";
            this.Size = new System.Drawing.Size(200, 260);
            this.Controls.SetChildIndex(this.txtMacroName, 0);
            this.Controls.SetChildIndex(this.lblMacroName, 0);
            this.Controls.SetChildIndex(this.chkShowInZone, 0);
            this.Controls.SetChildIndex(this.cboMacroZone, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

    }
}
