/*
 * Saves a device's settings from query-string values through API.Command.saveDevice, then
 * redirects. A url of "@@@" sends the browser back to the zone editor. Any other url is followed
 * only if isLocalUrl accepts it. Otherwise, or on any exception including a missing parameter, the
 * browser goes to Error.aspx.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace mControl {
	public class saveDevice : System.Web.UI.Page {

		protected System.Data.OleDb.OleDbCommand oleDbSelectCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbInsertCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbUpdateCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbDeleteCommand1;
		/// <summary>
		/// InitializeComponent links these four commands to the adapter. Page_Load saves through
		/// API.Command, not through them.
		/// </summary>
		protected System.Data.OleDb.OleDbDataAdapter oleDbDataAdapter1;

		private void Page_Load(object sender, System.EventArgs e) {
			try {
				string devid = Request.QueryString["dev"].ToString();
				string devName = Request.QueryString["name"].ToString();
				string devAdd = Request.QueryString["add"].ToString();
				string devMod = Request.QueryString["mod"].ToString();
				string devImg = Request.QueryString["img"].ToString();
				string devZone = Request.QueryString["zone"].ToString();
				string adap = Request.QueryString["adap"].ToString();
				string url = Request.QueryString["url"].ToString();

				string mprot = Request.QueryString["mprotocol"].ToString();
				string aprot = Request.QueryString["aprotocol"].ToString();
				string notif = Request.QueryString["notify"].ToString();
				string dimb = Request.QueryString["dimby"].ToString();
				string ops = Request.QueryString["options"].ToString();

				// The arguments are positional: the adapter value comes before the two protocol
				// strings, notify and options. Reordering them here changes which value lands in
				// which parameter.
				API.Command.saveDevice(devid, devName, devAdd, devMod, devImg, devZone, 
								adap, mprot, aprot, notif, ops);
				
				// For example, zone=4 with url=@@@ redirects to EditZone.aspx?zone=4, with the
				// zone text appended as received.
				if(url == "@@@") {
					Response.Redirect("EditZone.aspx?zone=" + devZone ,false);
				} else if(isLocalUrl(url)) {
					Response.Redirect(url, false);
				} else {
					Response.Redirect("Error.aspx", false);
				}
			} catch {
				Response.Redirect("Error.aspx");
			}
		}

		/// <summary>
		/// A leading "//", "/\" or "\" is refused and any other leading "/" is accepted. Other text
		/// is accepted only if it is not an absolute URI.
		/// </summary>
		private static bool isLocalUrl(string url) {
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
			this.oleDbSelectCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbInsertCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbUpdateCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbDeleteCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbDataAdapter1 = new System.Data.OleDb.OleDbDataAdapter();
			// 
			// oleDbDataAdapter1
			// 
			this.oleDbDataAdapter1.DeleteCommand = this.oleDbDeleteCommand1;
			this.oleDbDataAdapter1.InsertCommand = this.oleDbInsertCommand1;
			this.oleDbDataAdapter1.SelectCommand = this.oleDbSelectCommand1;
			this.oleDbDataAdapter1.UpdateCommand = this.oleDbUpdateCommand1;
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

	}
}
