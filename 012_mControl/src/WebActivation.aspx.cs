/*
 * Activates the product online or with a key typed into txtCode, and shows the result in lblDesc.
 * Each button calls API.Command and treats a returned 0 as success and any other code as failure.
 * It then sets Session["counter"] to 0 or to null, and success or failure overwrites lblDesc.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl {
	public class WebActivation : System.Web.UI.Page {
		protected System.Web.UI.WebControls.TextBox txtCode;
		protected System.Web.UI.WebControls.Label lblDesc;
		protected System.Web.UI.WebControls.Button manual;
		protected System.Web.UI.WebControls.Button auto;

		/// <summary>
		/// On a postback, Load runs before the button handlers, so this text appears first and is
		/// then replaced. If the call throws, the label keeps whatever text it already had.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e) {
			try {
				lblDesc.Text = API.Command.GetActivationString();
			} catch {
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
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
		private void InitializeComponent() {    
			this.manual.Click += new System.EventHandler(this.manual_Click);
			this.auto.Click += new System.EventHandler(this.auto_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		private void auto_Click(object sender, System.EventArgs e) {
			try {
				// If DoWebActivation throws, failure() is shown but Session["counter"] is left
				// unchanged.
				int x = API.Command.DoWebActivation();
				if(x == 0) {
					success();
					Session["counter"] = 0;
				} else {
					failure();
					Session["counter"] = null;
				}
			} catch {
				failure();
			}
		}

		private void manual_Click(object sender, System.EventArgs e) {
			// There is no try block here, so an exception from SendActivationKey leaves the
			// handler. txtCode is cleared after the call whatever the result.
			int x = API.Command.SendActivationKey(txtCode.Text);

			txtCode.Text = "";
			if(x == 0) {
				success();
				Session["counter"] = 0;
			} else {
				failure();
				Session["counter"] = null;
			}
		}

		public void success() {
			lblDesc.BorderColor = Color.LimeGreen;
			lblDesc.Text = "<BR>Success, activation key has been verified.<BR><BR>"
					+ "Automation functionality has been restored.";
		}
		public void failure() {
			lblDesc.BorderColor = Color.Red;
			lblDesc.Text = "Failed, please re-check your activation key and try again." 
					+ "<BR><BR>For further assistance please contact support@"
					+ " DorsaNia.com";
		}
	}
}
