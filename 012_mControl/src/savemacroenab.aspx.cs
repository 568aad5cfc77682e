/*
 * Saves a macro's enabled state and order from the query string. It redirects to the return url
 * when isLocalUrl accepts it, and to Error.aspx otherwise.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl {
	public class saveMacroEnab : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Button Button1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			try {
				string macid = Request.QueryString["macid"].ToString();
				string enabled = Request.QueryString["enabled"].ToString();
				string order = Request.QueryString["order"].ToString();
				string url = Request.QueryString["url"].ToString();
				
				// The values are read as macid, enabled, order but passed with enabled first.
				API.Command.saveMacroEnab(enabled,macid,order);
				if(isLocalUrl(url))
					Response.Redirect(url,false);
				else
					Response.Redirect("Error.aspx",false);
			} catch(Exception ex) {
				// Unlike the other save pages, an exception here does not redirect. The stack
				// trace is written into the response instead.
				Response.Write(ex.StackTrace.ToString());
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
		override protected void OnInit(EventArgs e) {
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
		private void InitializeComponent() {    
			this.Button1.Click += new System.EventHandler(this.Button1_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		private void Button1_Click(object sender, System.EventArgs e)
		{
		
		}
	}
}
