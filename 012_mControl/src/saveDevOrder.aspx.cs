/*
 * Saves a zone's device order and, when asked, the zone's name, then redirects to a return url
 * taken from the query string. A missing parameter throws on ToString. Any failure or rejected url
 * ends at Error.aspx.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl
{
	public class saveDevOrder : System.Web.UI.Page
	{

		private void Page_Load(object sender, System.EventArgs e)
		{
			try {
					string devOrder = Request.QueryString["s"].ToString();
					string zoneid = Request.QueryString["zone"].ToString();
					string zname = Request.QueryString["zname"].ToString();
					string url = Request.QueryString["url"].ToString();
					string nchange = Request.QueryString["nchange"].ToString();
				bool x = false;
					// The last step that runs sets x. If neither step runs, x stays false and the
					// request goes to Error.aspx.
					if(devOrder != "") {
						x = API.Command.saveDeviceOrder(devOrder, zoneid);
					}
					if(nchange == "true") {
						x = (API.Command.saveZone(zoneid, zname) >= 0);
					}
				if(x && isLocalUrl(url)) {
						Response.Redirect(url, false);
				} else {
					Response.Redirect("Error.aspx");
				}
			} catch(Exception) {
				Response.Redirect("Error.aspx");
			}
		}

		private static bool isLocalUrl(string url)
		{
			string u = url.Trim();
			if(u.StartsWith("//") || u.StartsWith("/\\") || u.StartsWith("\\")) {
				return false;
			}
			if(u.StartsWith("/")) {
				return true;
			}
			Uri parsed;
			return !Uri.TryCreate(u, UriKind.Absolute, out parsed);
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
