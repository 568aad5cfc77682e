using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl
{
	/// <summary>
	/// Summary description for ActionList.
	/// </summary>
	public class ActionList : System.Web.UI.Page
	{
		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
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
			this.PreRender += new System.EventHandler(this.ActionList_PreRender);
		}
		#endregion
		/// <summary>
		/// Fetch config data from Server and create a JS array that can be sent to the client
		/// </summary>
		

		private void ActionList_PreRender(object sender, System.EventArgs e)
		{
			// Refreshes viewzones_data_js before rendering, but only when an event or activation
			// flagged it.
			API.Command.craftDataJS();
		}
	}
}
