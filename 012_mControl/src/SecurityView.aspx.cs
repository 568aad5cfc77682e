using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl {
	public class SecurityView : System.Web.UI.Page
	{

		/// <summary>
		/// Runs on PreRender, so craftDataJS is called once per request after the load and postback
		/// events have run.
		/// </summary>
		private void SecView_PreRender(object sender, System.EventArgs e) {
			API.Command.craftDataJS();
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
			this.PreRender += new System.EventHandler(this.SecView_PreRender);

		}
		#endregion

	}
}
