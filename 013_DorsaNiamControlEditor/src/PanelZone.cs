#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    /// <summary>
    /// Zone editor panel: the zone name only. Editing it runs EnableButtons through the base
    /// class.
    /// </summary>
    public class PanelZone : PanelAddSvDelButtons
    {

        #region Private Controls

        private System.Windows.Forms.Label lblZoneName;
        private System.Windows.Forms.TextBox txtZoneName;

        #endregion Private Controls

        #region Public Construction & Destruction

        public PanelZone()
        {
            InitializeComponent();
        }

        public override void ResetControls()
        {
            // Base reset first; clearing the text then raises TextChanged if it held text, so
            // EnableButtons runs again with an empty name.
            base.ResetControls();

            txtZoneName.Text = String.Empty;
        }

        #endregion Public Construction & Destruction

        #region Private Events

        private void txtZoneName_TextChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }

        #endregion Private Events

        #region Public Properties

        public TextBox ZoneName
        {
            // The control itself, so callers read and set Text directly.
            get { return txtZoneName; }
        }

        #endregion Public Properties

        /// <summary>
        /// SetChildIndex puts both new controls at the top of the z-order, ahead of the base
        /// class's buttons.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblZoneName = new System.Windows.Forms.Label();
            this.txtZoneName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            //
            // lblZoneName
            //
            this.lblZoneName.AutoSize = true;
            this.lblZoneName.Location = new System.Drawing.Point(13, 11);
            this.lblZoneName.Name = "lblZoneName";
            this.lblZoneName.Size = new System.Drawing.Size(63, 13);
            this.lblZoneName.TabIndex = 0;
            this.lblZoneName.Text = "Zone Name";
            //
            // txtZoneName
            //
            this.txtZoneName.Location = new System.Drawing.Point(13, 30);
            this.txtZoneName.Name = "txtZoneName";
            this.txtZoneName.Size = new System.Drawing.Size(120, 20);
            this.txtZoneName.TabIndex = 1;
            this.txtZoneName.TextChanged += new System.EventHandler(this.txtZoneName_TextChanged);
            //
            // PanelZone
            //
            this.Controls.Add(this.lblZoneName);
            this.Controls.Add(this.txtZoneName);
            this.Name = "PanelZone";
            this.Controls.SetChildIndex(this.txtZoneName, 0);
            this.Controls.SetChildIndex(this.lblZoneName, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
