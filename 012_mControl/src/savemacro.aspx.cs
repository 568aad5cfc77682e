/*
 * Saves a macro's name, image, zone and trigger flag through API.Command.saveMacro. It then
 * redirects either to the action list for the saved macro or to a checked return url. Any
 * exception is written to the console and sends the browser to Error.aspx.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl {
	public class saveMacro : System.Web.UI.Page
	{

		private void Page_Load(object sender, System.EventArgs e)
		{
			try {
				string macid = Request.QueryString["mac"].ToString();
				string macName = Request.QueryString["mname"].ToString();
				string macImg = Request.QueryString["img"].ToString();
				string macZone = Request.QueryString["zone"].ToString();
				string trigger = Request.QueryString["triggers"].ToString();
				string url = Request.QueryString["url"].ToString();
				bool triggersEnabled = true;
				
				// Only the exact text "false" disables triggers. "False", "0" or an empty value
				// leaves them enabled.
				if(trigger == "false"){
					triggersEnabled = false;
				}
				
				int mac;
				
				mac = API.Command.saveMacro(macid, macZone, macName, macImg, triggersEnabled);
				
				// The literal url "null" selects the action list: if saveMacro returns 12, the
				// browser goes to ActionList.aspx?mac=12.
				if(url == "null")
					Response.Redirect("ActionList.aspx?mac=" + mac,false);
				else if(isLocalUrl(url))
					Response.Redirect(url,false);
				else
					Response.Redirect("Error.aspx",false);
			} catch(Exception ex) {
				System.Console.Write(ex.StackTrace.ToString());
				Response.Redirect("Error.aspx?");
			}
		}

		/// <summary>
		/// A leading "//", "/\" or "\" is refused and any other leading "/" is accepted. Other text
		/// is accepted only if it does not parse as an absolute URI.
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
