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
	/// Summary description for delDev.
	/// </summary>
	public class delDev : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string dev = Request.QueryString["device"].ToString();
				string zone = Request.QueryString["zone"].ToString();
                string url = Request.QueryString["url"].ToString();
				// order and maxDev are parsed before the delete, so a non-numeric value stops the
				// request with nothing deleted.
				int order = Int32.Parse(Request.QueryString["order"].ToString());
				int maxDev = Int32.Parse(Request.QueryString["maxDev"].ToString());

				API.Command.deleteDevice(dev);

				// Only the exact value "CameraList.aspx" returns to the camera list; any other url
				// goes back to the zone editor.
				if (url == "CameraList.aspx")
					Response.Redirect("CameraList.aspx", false);
				else
					Response.Redirect("EditZone.aspx?zone=" + zone, false);
			}
			catch(Exception ex)
			{
				ex.StackTrace.ToString();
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
