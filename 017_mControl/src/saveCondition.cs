namespace mControl
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;

	/// <summary>
	/// Summary description for saveCondition.
	/// </summary>
	public class saveCondition : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// All six parameters must be present; a missing one throws before anything is
				// saved.
				string id = Request.QueryString["id"].ToString();
				string trigid = Request.QueryString["trigid"].ToString();
				string type = Request.QueryString["type"].ToString();
				string cond = Request.QueryString["cond"].ToString();
				string url = Request.QueryString["url"].ToString();
				string mac = Request.QueryString["mac"].ToString();

				API.Command.saveCondition(id, trigid, type, cond);
				// Only the exact text "Default.aspx" goes there; any other url returns to the
				// editor for this trigger and macro.
				if(url == "Default.aspx")
				{
					Response.Redirect("Default.aspx", false);
				}
				else
				{
					Response.Redirect("EditTrigger.aspx?trig=" + trigid + "&mac=" + mac, false);
				}
			}
			catch(Exception ex)
			{
				// Both the exception text and the redirect run in the catch, and the redirect
				// throws ThreadAbortException to end the response.
				Response.Write(ex.ToString());
				Response.Redirect("Error.aspx?msg=" + ex.Message);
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
