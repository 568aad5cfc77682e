using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl
{
	/// <summary>
	/// Summary description for mControlCondition.
	/// </summary>
	public class delCondition : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// A missing query key throws here. The catch below swallows it, so nothing is
				// deleted and no redirect happens.
				string condID = Request.QueryString["cond"].ToString();
				string trigID= Request.QueryString["trig"].ToString();
				string macID= Request.QueryString["mac"].ToString();
				API.Command.deleteCondition(condID);
				// Redirect ends the response with a ThreadAbortException. The runtime raises it
				// again after the catch block, so the redirect still takes effect.
				Response.Redirect("EditTrigger.aspx?trig=" + trigID+"&mac="+macID);
			}
			catch(Exception)
			{
			}
		}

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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
