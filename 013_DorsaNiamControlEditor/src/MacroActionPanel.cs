/*
 * Editor for a macro action, with a single drop-down of macros. The list is filled by the caller
 * through the ActionMacro property. The getter of ActionCommandText returns the selected Macro's
 * Id as text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using DorsaNia.mControl.Lib;

namespace DorsaNia.mControlEditor
{
    class MacroActionPanel : ActionTypePanel
    {
        //
        // Components
        //

        Label lblActionMacro;

        ComboBox cboActionMacro;

		#region Private Methods


        protected override void CreateControls()
        {
            lblActionMacro = new Label();
            cboActionMacro = new ComboBox();

            lblActionMacro.Size = new System.Drawing.Size(72, 16);
            lblActionMacro.Text = "Macro";

            // DropDownList limits the choice to the macros bound by the caller.
            cboActionMacro.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboActionMacro.Size = new System.Drawing.Size(121, 21);

            Controls.Add(lblActionMacro);
            Controls.Add(cboActionMacro);
        }
		#endregion
        #region Public Methods
        public override string ActionCommandText
        {
            get
            {
                // The combo must hold Macro objects and have a selection. With nothing selected,
                // SelectedItem is null and reading Id throws.
                return string.Format("{0}",
                    ((Macro)cboActionMacro.SelectedItem).Id);
            }
            set
            {
                string[] temp = value.Split('|');
            }
        }

        public override void ResetControls()
        {
        }
        #endregion
        #region Properties

        /// <summary>
        /// Callers fill the macro list through this combo.
        /// </summary>
        public ComboBox ActionMacro
        {
            get { return cboActionMacro;  }
        }
        #endregion
    }
}
