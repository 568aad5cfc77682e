using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DorsaNia.mHome.Api;

namespace mControl
{
	/// <summary>
	/// delMedia.
	/// </summary>
	public class delMedia : System.Web.UI.Page
	{

		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string mediaFile = Request.QueryString["media"].ToString();
				// "media" holds file names joined by '|'. For example, "a.jpg|b.jpg" gives two
				// names, both deleted in one call. Failures are swallowed and no redirect is sent.
				string[] list = mediaFile.Split('|');

				API.Command.DeleteCamFiles("IPCAMDRV", list);
			
				Response.Redirect("MediaList.aspx", false);
			}
			catch(Exception)
			{
			}
		}

		#region Web Form code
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
