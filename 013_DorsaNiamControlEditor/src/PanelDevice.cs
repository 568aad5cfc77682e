/*
 * Lets the user pick an adapter and a device module and type a device name and address, on top of
 * the add/save/delete behaviour inherited from PanelAddSvDelButtons. Each change to one of those
 * four inputs calls the inherited EnableButtons, so the base class re-checks its buttons on every
 * edit. Read-only properties hand out the controls themselves, so callers fill the combo lists and
 * read values straight from them. Protocol and zone ID fields exist but start hidden.
 */
#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    public class PanelDevice : PanelAddSvDelButtons
    {

        #region Private Controls

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox cboAdapter;
        private System.Windows.Forms.ComboBox cboDeviceModule;
        private System.Windows.Forms.Label lblAdaptProt;
        private System.Windows.Forms.Label lblAdapter;
        private System.Windows.Forms.Label lblAddress;
        private System.Windows.Forms.Label lblDevModule;
        private System.Windows.Forms.Label lblDevName;
        private System.Windows.Forms.Label lblDevProt;
        private System.Windows.Forms.Label lblZoneID;
        private System.Windows.Forms.TextBox txtAdapterProtocol;
        private System.Windows.Forms.TextBox txtAddress;
        private System.Windows.Forms.TextBox txtDevName;
        private System.Windows.Forms.TextBox txtDeviceProtocol;
        private System.Windows.Forms.TextBox txtZoneID;

        #endregion Private Controls

        #region Public Construction & Destruction

        public PanelDevice()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The base reset runs first, then the two text boxes are blanked. Each blanking that
        /// changes the text raises TextChanged and so makes another EnableButtons call. The combo
        /// boxes and the hidden protocol and zone ID boxes keep their values.
        /// </summary>
        public override void ResetControls()
        {
            base.ResetControls();

            txtDevName.Text = 
                txtAddress.Text = String.Empty;
        }

        #endregion Public Construction & Destruction

        #region Private Events

        private void cbAdapter_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }
        private void cbDeviceModule_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }
        private void tbDevName_TextChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }
        private void tbAddress_TextChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }

        #endregion Private Events

        #region Public Properties

        public ComboBox Adapter
        {
            get { return cboAdapter; }
        }
        public ComboBox DeviceModule
        {
            get { return cboDeviceModule; }
        }
        public TextBox AdapterProtocol
        {
            get { return txtAdapterProtocol; }
        }
        public TextBox Address
        {
            get { return txtAddress; }
        }
        public TextBox DevName
        {
            get { return txtDevName; }
        }
        public TextBox DeviceProtocol
        {
            get { return txtDeviceProtocol; }
        }
        public TextBox ZoneID
        {
            get { return txtZoneID; }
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
        /// The protocol and zone ID boxes and their labels start with Visible = false, and Tab also
        /// skips txtZoneID. The SetChildIndex(…, 0) calls run in order, so the last one,
        /// txtDeviceProtocol, ends at the front of the z-order.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtDevName = new System.Windows.Forms.TextBox();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.cboDeviceModule = new System.Windows.Forms.ComboBox();
            this.cboAdapter = new System.Windows.Forms.ComboBox();
            this.lblDevModule = new System.Windows.Forms.Label();
            this.lblDevName = new System.Windows.Forms.Label();
            this.lblAdapter = new System.Windows.Forms.Label();
            this.lblAddress = new System.Windows.Forms.Label();
            this.txtDeviceProtocol = new System.Windows.Forms.TextBox();
            this.txtAdapterProtocol = new System.Windows.Forms.TextBox();
            this.lblAdaptProt = new System.Windows.Forms.Label();
            this.lblZoneID = new System.Windows.Forms.Label();
            this.txtZoneID = new System.Windows.Forms.TextBox();
            this.lblDevProt = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // txtDevName
            //
            this.txtDevName.Location = new System.Drawing.Point(13, 84);
            this.txtDevName.Name = "txtDevName";
            this.txtDevName.Size = new System.Drawing.Size(120, 20);
            this.txtDevName.TabIndex = 32;
            this.txtDevName.TextChanged += new System.EventHandler(this.tbDevName_TextChanged);
            //
            // txtAddress
            //
            this.txtAddress.Location = new System.Drawing.Point(156, 84);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(120, 20);
            this.txtAddress.TabIndex = 34;
            this.txtAddress.TextChanged += new System.EventHandler(this.tbAddress_TextChanged);
            //
            // cboDeviceModule
            //
            this.cboDeviceModule.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDeviceModule.ItemHeight = 13;
            this.cboDeviceModule.Location = new System.Drawing.Point(156, 28);
            this.cboDeviceModule.Name = "cboDeviceModule";
            this.cboDeviceModule.Size = new System.Drawing.Size(121, 21);
            this.cboDeviceModule.TabIndex = 31;
            this.cboDeviceModule.SelectedIndexChanged += new System.EventHandler(this.cbDeviceModule_SelectedIndexChanged);
            //
            // cboAdapter
            //
            this.cboAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboAdapter.IntegralHeight = false;
            this.cboAdapter.ItemHeight = 13;
            this.cboAdapter.Location = new System.Drawing.Point(13, 28);
            this.cboAdapter.Name = "cboAdapter";
            this.cboAdapter.Size = new System.Drawing.Size(120, 21);
            this.cboAdapter.TabIndex = 30;
            this.cboAdapter.SelectedIndexChanged += new System.EventHandler(this.cbAdapter_SelectedIndexChanged);
            //
            // lblDevModule
            //
            this.lblDevModule.AutoSize = true;
            this.lblDevModule.Location = new System.Drawing.Point(156, 11);
            this.lblDevModule.Name = "lblDevModule";
            this.lblDevModule.Size = new System.Drawing.Size(76, 13);
            this.lblDevModule.TabIndex = 28;
            this.lblDevModule.Text = "Device Module";
            //
            // lblDevName
            //
            this.lblDevName.AutoSize = true;
            this.lblDevName.Location = new System.Drawing.Point(13, 67);
            this.lblDevName.Name = "lblDevName";
            this.lblDevName.Size = new System.Drawing.Size(69, 13);
            this.lblDevName.TabIndex = 27;
            this.lblDevName.Text = "Device Name";
            //
            // lblAdapter
            //
            this.lblAdapter.AutoSize = true;
            this.lblAdapter.Location = new System.Drawing.Point(13, 11);
            this.lblAdapter.Name = "lblAdapter";
            this.lblAdapter.Size = new System.Drawing.Size(46, 13);
            this.lblAdapter.TabIndex = 33;
            this.lblAdapter.Text = "Adapter";
            //
            // lblAddress
            //
            this.lblAddress.AutoSize = true;
            this.lblAddress.Location = new System.Drawing.Point(156, 67);
            this.lblAddress.Name = "lblAddress";
            this.lblAddress.Size = new System.Drawing.Size(46, 13);
            this.lblAddress.TabIndex = 29;
            this.lblAddress.Text = "Address";
            //
            // txtDeviceProtocol
            //
            this.txtDeviceProtocol.Location = new System.Drawing.Point(151, 190);
            this.txtDeviceProtocol.Name = "txtDeviceProtocol";
            this.txtDeviceProtocol.Size = new System.Drawing.Size(120, 20);
            this.txtDeviceProtocol.TabIndex = 43;
            this.txtDeviceProtocol.Visible = false;
            //
            // txtAdapterProtocol
            //
            this.txtAdapterProtocol.Location = new System.Drawing.Point(13, 190);
            this.txtAdapterProtocol.Name = "txtAdapterProtocol";
            this.txtAdapterProtocol.Size = new System.Drawing.Size(120, 20);
            this.txtAdapterProtocol.TabIndex = 42;
            this.txtAdapterProtocol.Visible = false;
            //
            // lblAdaptProt
            //
            this.lblAdaptProt.AutoSize = true;
            this.lblAdaptProt.Location = new System.Drawing.Point(13, 174);
            this.lblAdaptProt.Name = "lblAdaptProt";
            this.lblAdaptProt.Size = new System.Drawing.Size(88, 13);
            this.lblAdaptProt.TabIndex = 41;
            this.lblAdaptProt.Text = "Adapter Protocol";
            this.lblAdaptProt.Visible = false;
            //
            // lblZoneID
            //
            this.lblZoneID.AutoSize = true;
            this.lblZoneID.Location = new System.Drawing.Point(14, 127);
            this.lblZoneID.Name = "lblZoneID";
            this.lblZoneID.Size = new System.Drawing.Size(45, 13);
            this.lblZoneID.TabIndex = 40;
            this.lblZoneID.Text = "Zone ID";
            this.lblZoneID.Visible = false;
            //
            // txtZoneID
            //
            this.txtZoneID.Location = new System.Drawing.Point(14, 143);
            this.txtZoneID.Name = "txtZoneID";
            this.txtZoneID.Size = new System.Drawing.Size(120, 20);
            this.txtZoneID.TabIndex = 38;
            this.txtZoneID.TabStop = false;
            this.txtZoneID.Visible = false;
            //
            // lblDevProt
            //
            this.lblDevProt.AutoSize = true;
            this.lblDevProt.Location = new System.Drawing.Point(151, 174);
            this.lblDevProt.Name = "lblDevProt";
            this.lblDevProt.Size = new System.Drawing.Size(81, 13);
            this.lblDevProt.TabIndex = 39;
            this.lblDevProt.Text = "Device Protocol";
            this.lblDevProt.Visible = false;
            //
            // PanelDevice
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtDeviceProtocol);
            this.Controls.Add(this.txtAdapterProtocol);
            this.Controls.Add(this.lblAdaptProt);
            this.Controls.Add(this.lblZoneID);
            this.Controls.Add(this.txtZoneID);
            this.Controls.Add(this.lblDevProt);
            this.Controls.Add(this.txtDevName);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.cboDeviceModule);
            this.Controls.Add(this.cboAdapter);
            this.Controls.Add(this.lblDevModule);
            this.Controls.Add(this.lblDevName);
            this.Controls.Add(this.lblAdapter);
            this.Controls.Add(this.lblAddress);
            this.Name = "PanelDevice";
            this.Size = new System.Drawing.Size(292, 260);
            this.Controls.SetChildIndex(this.lblAddress, 0);
            this.Controls.SetChildIndex(this.lblAdapter, 0);
            this.Controls.SetChildIndex(this.lblDevName, 0);
            this.Controls.SetChildIndex(this.lblDevModule, 0);
            this.Controls.SetChildIndex(this.cboAdapter, 0);
            this.Controls.SetChildIndex(this.cboDeviceModule, 0);
            this.Controls.SetChildIndex(this.txtAddress, 0);
            this.Controls.SetChildIndex(this.txtDevName, 0);
            this.Controls.SetChildIndex(this.lblDevProt, 0);
            this.Controls.SetChildIndex(this.txtZoneID, 0);
            this.Controls.SetChildIndex(this.lblZoneID, 0);
            this.Controls.SetChildIndex(this.lblAdaptProt, 0);
            this.Controls.SetChildIndex(this.txtAdapterProtocol, 0);
            this.Controls.SetChildIndex(this.txtDeviceProtocol, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
