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
	/// Summary description for delZone.
	/// </summary>
	public class delZone : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string zone = Request.QueryString["zone"].ToString();
				// order and nZones are parsed before the delete, so non-numeric values stop the
				// request before anything is removed.
				int order = Int32.Parse(Request.QueryString["order"].ToString());
				int nZones = Int32.Parse(Request.QueryString["nZones"].ToString());

				API.Command.deleteZone(zone);
				// Redirect without false throws ThreadAbortException; the runtime rethrows it
				// after the empty catch, so the redirect still happens.
				Response.Redirect("ManageZones.aspx");
			}
			catch(Exception ex)
			{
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
