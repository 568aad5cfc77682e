/*
 * Editor for a run-application action, with free-text boxes for the application path on the server
 * and its parameters. Both text boxes are 100 pixels wide. The parameter label is 66 wide and the
 * longer path label 164.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace DorsaNia.mControlEditor
{
    class RunAppActionPanel : ActionTypePanel
    {
        //
        // Components
        //
        Label lblActionPath;
        Label lblActionParams;

        TextBox txtActionPath;
        TextBox txtActionParams;

        #region Private Methods

        protected override void CreateControls()
        {
            // The controls are created in a different order from how they are added. The
            // Controls.Add order below, path first, decides their placement in the layout.
            lblActionParams = new Label();
            lblActionPath   = new Label();

            txtActionPath   = new TextBox();
            txtActionParams = new TextBox();

            lblActionParams.Size = new Size(66, 13);
            lblActionParams.Text = "Parameters:";

            txtActionParams.Size = new Size(100, 20);

            lblActionPath.Size = new Size(164, 13);
            lblActionPath.Text = "Application Path (on the server):";

            txtActionPath.Size = new Size(100, 20);

            // Each label is added directly before its text box, so they stay together as a pair in
            // the layout.
            Controls.Add(lblActionPath);
            Controls.Add(txtActionPath);
            Controls.Add(lblActionParams);
            Controls.Add(txtActionParams);
        }
		#endregion
        #region Public Methods
        public override string ActionCommandText
        {
            get
            {
                return string.Format("{0}", 0);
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
    }
}
