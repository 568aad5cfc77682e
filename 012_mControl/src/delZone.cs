using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DorsaNia.mHome.Api;

namespace mControl
{
	/// <summary>
	/// Summary description for delZone.
	/// </summary>
	public class delZone : System.Web.UI.Page
	{
     
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string	name = Request.QueryString["zone"].ToString();
				// Both numbers must be present and parse as Int32. Otherwise the exception comes
				// before deleteZone and the zone stays. Any failure is swallowed with no redirect.
				int		order = Convert.ToInt32(Request.QueryString["order"].ToString());
				int		nZones = Convert.ToInt32(Request.QueryString["nZones"].ToString());

				API.Command.deleteZone(name);

				Response.Redirect("ManageZones.aspx");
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
