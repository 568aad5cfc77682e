/*
 * Editor for a device action, with drop-down lists for zone, device and command. Their items are
 * supplied from outside, either through SetControlDataSource by name or through the exposed combo
 * properties. The getter of ActionCommandText joins the selected device's Id and the command text
 * with '|'.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using DorsaNia.mControl.Lib;

namespace DorsaNia.mControlEditor
{
    class DeviceActionPanel : ActionTypePanel
    {
        //
        // Components
        //
        Label      lblActionDevZone;
        Label      lblActionDevice;
        Label      lblActionCommand;
        ComboBox   cboActionDevZone;
        ComboBox   cboActionDevice;
        ComboBox   cboActionCommand;
		#region Private Methods

        protected override void CreateControls()
        {
            lblActionDevZone = new Label();
            lblActionDevice  = new Label();
            lblActionCommand = new Label();

            cboActionDevZone = new ComboBox();
            cboActionDevice  = new ComboBox();
            cboActionCommand = new ComboBox();

            lblActionDevZone.Text  = "Zone:";
            lblActionDevice.Text   = "Device:";
            lblActionCommand.Text  = "Command:";
            
            // All three labels share one 40x16 size, and the combos share 120x20.
            lblActionDevZone.Size = lblActionDevice.Size = lblActionCommand.Size = new Size(40, 16);
            
            // DropDownList lets the user pick only from the bound items; no free text can be
            // typed.
            cboActionDevZone.DropDownStyle = cboActionDevice.DropDownStyle 
                = cboActionCommand.DropDownStyle = ComboBoxStyle.DropDownList;

            cboActionDevZone.Size = cboActionDevice.Size = cboActionCommand.Size = new Size(120, 20);
            
            // Add controls
            Controls.Add(lblActionDevZone);
            Controls.Add(cboActionDevZone);
            Controls.Add(lblActionDevice);
            Controls.Add(cboActionDevice);
            Controls.Add(lblActionCommand);
            Controls.Add(cboActionCommand);
            
        }
		#endregion
        #region Public methods
        public override string ActionCommandText
        {
            get
            {
                // The device combo must hold Device objects and have a selection. With nothing
                // selected, SelectedItem is null and reading Id throws. The command part uses the
                // displayed text, which is empty when no command is chosen.
                return string.Format("{0}|{1}",
                    ((Device)cboActionDevice.SelectedItem).Id.ToString(), 
                    cboActionCommand.Text);
            }
            set
            {
                string [] temp = value.Split('|');
            }
        }

        public override void SetControlDataSource(string ctrlName, object source, EventHandler handler)
        {
            ComboBox combo = null;

            // Lower-casing lets "Zone" and "ZONE" match. ctrlName must not be null. An unmatched
            // name shows an error and binds nothing.
            switch(ctrlName.ToLower())
            {
                case "zone"    : combo = cboActionDevZone;
                                 break;      
                case "device"  : combo = cboActionDevice;
                                 break;
                case "command" : combo = cboActionCommand;
                                 break;
                default       : MessageBox.Show("SetControlDataSource has unrecognised option: " + ctrlName, "Error!");
                                return;
            }

            // Binding goes through the base helper, so the handler does not fire while the list is
            // being replaced.
            BindCtlDataSource(combo, source, handler);
        }
        
        public override void ResetControls()
        {
            // Only device and command are cleared; the zone keeps its current selection.
            cboActionDevice.SelectedIndex = cboActionCommand.SelectedIndex = -1;
        }
        #endregion
        #region Properties

        /// <summary>
        /// The combos are exposed so callers can fill or read them directly, apart from
        /// SetControlDataSource.
        /// </summary>
        public ComboBox ActionDevZone
        {
            get { return cboActionDevZone; }
        }

        public ComboBox ActionDevice
        {
            get { return cboActionDevice; }
        }

        public ComboBox ActionCommand
        {
            get { return cboActionCommand; }
        }

        #endregion
    }
}
