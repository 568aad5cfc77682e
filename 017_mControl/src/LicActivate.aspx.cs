namespace mControl
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// Summary description for LicActivate.
	/// </summary>
	public class LicActivate : System.Web.UI.Page
	{
		// sends the entered activation key to mServer
		private void btnActivate_Click(object sender, System.EventArgs eventArgs)
		{
			// Only a result of 0 counts as success; every other value is shown as a failure.
			int result = API.Command.SendActivationKey(txtCode.Text);

			// reset the textbox contents
			txtCode.Text = "";

			// interpret results
			if(result == 0)
			{
				lblDesc.Text = "<BR>Success, activation key has been verified.<BR><BR>Automation functionality has been restored."; 
				// A non-null counter makes the next getCheck on the other pages return "false".
				Session["counter"] = 0;
			}
			else
			{
				lblDesc.Text = "<BR>Failed, please re-check your activation key and try again.<BR><BR>For further assistance please contact support@vendor.example";
				// Clearing the counter makes the next getCheck return "true" once and set the
				// counter again.
				Session["counter"] = null;
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.autoBtn.Click += new System.EventHandler(this.btnActivate_Click);
		}
		#endregion

		protected System.Web.UI.WebControls.TextBox txtCode;
		protected System.Web.UI.WebControls.Label lblDesc;
		protected System.Web.UI.WebControls.Button autoBtn;
	}
}
