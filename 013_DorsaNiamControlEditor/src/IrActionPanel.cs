/*
 * Editor for an IR action, with drop-down lists for the IR device and the IR command, plus a
 * repeat count from 1 to 5. The device and command lists are filled by the caller through the
 * exposed combo properties, since SetControlDataSource is not overridden and the base version does
 * nothing. The getter of ActionCommandText joins the device Id, command ID and repeat count with
 * '|'.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using DorsaNia.mControl.Lib;

namespace DorsaNia.mControlEditor
{
    class IrActionPanel : ActionTypePanel
    {        
        //
        // Components
        //
        private Label lblActionIRCommand;
        private Label lblActionIRDevice;
        private Label lblActionRepeat;

        private ComboBox cboActionIRCommand;
        private ComboBox cboActionIRDevice;
        private ComboBox cboActionRepeat;
        #region Private Methods
        protected override void CreateControls()
        {
            lblActionIRCommand = new Label();
            lblActionIRDevice  = new Label();
            lblActionRepeat    = new Label();

            cboActionIRCommand = new ComboBox();
            cboActionIRDevice  = new ComboBox();
            cboActionRepeat    = new ComboBox();

            // The device label is 88 pixels wide and the command label 72. All three combos are
            // 121x21.
            lblActionIRDevice.Size = new System.Drawing.Size(88, 16);
            lblActionIRDevice.Text = "IR Device:";

            lblActionIRCommand.Size = new System.Drawing.Size(72, 16);
            lblActionIRCommand.Text = "IR Command:";

            cboActionIRDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboActionIRDevice.Size = new System.Drawing.Size(121, 21);

            cboActionIRCommand.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboActionIRCommand.Size = new System.Drawing.Size(121, 21);

            lblActionRepeat.Size = new System.Drawing.Size(100, 16);
            lblActionRepeat.Text = "Repeat times:";
            
            cboActionRepeat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // The repeat counts are strings, and the getter writes the selected one as-is.
            cboActionRepeat.Items.AddRange(new object [] 
            {"1", "2", "3", "4", "5" });
            cboActionRepeat.Size = new System.Drawing.Size(121, 21);

            Controls.Add(lblActionIRCommand);
            // The command pair is added before the device pair, so it is placed ahead of it in the
            // layout.
            Controls.Add(cboActionIRCommand);
            Controls.Add(lblActionIRDevice);
            Controls.Add(cboActionIRDevice);
            Controls.Add(lblActionRepeat);
            Controls.Add(cboActionRepeat);

        }
		#endregion
        #region Public Methods
        public override string ActionCommandText
        {
            get
            {
                
                // The device combo must hold a selected Device and the command combo a selected
                // IRCommand. If either selection is null, reading its id throws. If no repeat
                // count is chosen, the last field is empty.
                return string.Format("{0}|{1}|{2}",
                    ((Device)cboActionIRDevice.SelectedItem).Id.ToString(), 
                    ((IRCommand)cboActionIRCommand.SelectedItem).ID,
                    cboActionRepeat.SelectedItem);                    
            }
            set
            {
                string[] temp = value.Split('|');
            }
        }
         
        public override void ResetControls()
        {
            // The chained assignment clears all three selections.
            cboActionIRCommand.SelectedIndex = cboActionIRDevice.SelectedIndex = cboActionRepeat.SelectedIndex = -1;
        }

        #endregion
        #region Properties

        /// <summary>
        /// These combos are exposed so the caller can fill the device and command lists.
        /// </summary>
        public ComboBox ActionIRCommand
        {
            get { return cboActionIRCommand;  }
        }

        public ComboBox ActionIRDevice
        {
            get { return cboActionIRDevice; }
        }

        public ComboBox ActionRepeat
        {
            get { return cboActionRepeat; }
        }

        #endregion

    }
}
