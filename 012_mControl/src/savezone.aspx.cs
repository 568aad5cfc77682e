using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl {
	public class saveZone : System.Web.UI.Page
	{

		private void Page_Load(object sender, System.EventArgs e)
		{
			try {
				string zname = Request.QueryString["zname"].ToString();
				string zoneid = Request.QueryString["zone"].ToString();
				string url = Request.QueryString["url"].ToString();
				// The EditZone link uses the int returned by saveZone, not the incoming zone
				// value; for example, 5 gives "EditZone.aspx?zone=5".
				int x = API.Command.saveZone(zoneid, zname);
				if(url == "@@@") {
					Response.Redirect("EditZone.aspx?zone=" + x ,false);
				} else if(isLocalUrl(url)) {
					Response.Redirect(url, false);
				} else {
					Response.Redirect("Error.aspx", false);
				}
			} catch {
				// Missing parameters and saveZone failures are both caught here.
				Response.Redirect("Error.aspx");
			}
		}

		/// <summary>
		/// Same rule as the other save pages; for example, " //host" fails once trimmed.
		/// </summary>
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
