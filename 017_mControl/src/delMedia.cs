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
	/// Summary description for delMedia.
	/// </summary>
	public class delMedia : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// '|' separated list of filenames to delete
				string media = Request.QueryString["media"].ToString();
				// Split keeps empty entries, so "a.jpg||b.jpg" gives three names, one of them
				// empty.
				string[] files = media.Split('|');
				
				// we don't need the directory
				API.Command.DeleteCamFiles("IPCAMDRV", files);
				// Passing false keeps the redirect from throwing ThreadAbortException into the
				// empty catch.
				Response.Redirect("MediaList.aspx", false);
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
