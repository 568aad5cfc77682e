/*
 * Editor for an email action, with free-text boxes for the mail server, the recipient and a copy
 * recipient. The getter of ActionCommandText joins the three texts in that order with '|'. After
 * ResetControls all boxes are empty, so the result is "||".
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace DorsaNia.mControlEditor
{
    class EmailActionPanel : ActionTypePanel
    {
        //
        // Components
        //
        Label lblActionMailServer;
        Label lblActionMailTo;
        Label lblActionCCTo;

        TextBox txtActionMailServer;
        TextBox txtActionMailTo;
        TextBox txtActionCCTo;
        #region Private Methods
        protected override void CreateControls()
        {
            lblActionMailServer = new Label();
            lblActionMailTo     = new Label();
            lblActionCCTo       = new Label();

            txtActionMailServer = new TextBox();
            txtActionMailTo     = new TextBox();
            txtActionCCTo       = new TextBox();

            // The server label is 72 pixels wide and the other labels are 100. All three text
            // boxes are 143 wide.
            lblActionMailServer.Size = new System.Drawing.Size(72, 16);
            lblActionMailServer.Text = "SMTP Server";

            txtActionMailServer.Size = new System.Drawing.Size(143, 20);

            lblActionMailTo.Size = new System.Drawing.Size(100, 16);
            lblActionMailTo.Text = "Email To";

            txtActionMailTo.Size = new System.Drawing.Size(143, 20);

            lblActionCCTo.Size = new System.Drawing.Size(100, 16);
            lblActionCCTo.Text = "CC To";

            txtActionCCTo.Size = new System.Drawing.Size(143, 20);
            
            Controls.Add(lblActionMailServer);
            Controls.Add(txtActionMailServer);
            Controls.Add(lblActionMailTo);
            Controls.Add(txtActionMailTo);
            Controls.Add(lblActionCCTo);
            Controls.Add(txtActionCCTo);
        }
		#endregion

        #region Public Methods
        public override string ActionCommandText
        {
            get
            {
                // The texts are joined as typed. A '|' inside a box therefore adds an extra field
                // when the result is split.
                return String.Format ("{0}|{1}|{2}", txtActionMailServer.Text, txtActionMailTo.Text, txtActionCCTo.Text);
            }
            set
            {
                string[]temp = value.Split('|');
            }
        }

        public override void ResetControls()
        {
            // Clears all three boxes, including CC, which has no property of its own.
            txtActionMailServer.Text = txtActionMailTo.Text = txtActionCCTo.Text = string.Empty;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Only the server and To boxes are exposed. CC is reached only through ActionCommandText.
        /// </summary>
        public TextBox ActionMailServer
        {
            get { return txtActionMailServer; }            
        }

        /// <summary>
        /// Gives direct access to the recipient box; the server box is exposed the same way just
        /// above.
        /// </summary>
        public TextBox ActionMailTo
        {
            get { return txtActionMailTo;}
        }

        #endregion
    }
}
