/*
 * Saves an action from query-string values through API.Command.saveAction, then redirects the
 * browser. The caller's url is used only when IsLocalUrl accepts it; when it is rejected, or is
 * the literal text "null", the browser goes to the macro's ActionList page. Any missing parameter
 * or failing call ends at Error.aspx.
 */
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
	/// Summary description for saveAction.
	/// </summary>
	public class saveAction : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			// A missing query key yields null, so its ToString throws and control lands in the
			// catch below.
			try
			{
				string act = Request.QueryString["act"].ToString();
				string type = Request.QueryString["type"].ToString();
				string mac = Request.QueryString["macro"].ToString();
				string cond = Request.QueryString["cond"].ToString();
				string url = Request.QueryString["url"].ToString();

				API.Command.saveAction(act, type, mac, cond);
				if(url == "null" || !IsLocalUrl(url))
				{
					Response.Redirect("ActionList.aspx?mac=" + mac + "&scroller=A", false);
				}
				else
				{
					Response.Redirect(url, false);
				}
			}
			catch(Exception ex)
			{
				Response.Redirect("Error.aspx");
			}
		}

		private bool IsLocalUrl(string url)
		{
			// Any space or control character rejects the url outright.
			foreach(char c in url)
				if(c <= ' ')
					return false;
			// Leading "//", "/\" or "\" could name another host, so these are refused before
			// parsing.
			if(url.StartsWith("//") || url.StartsWith("/\\") || url.StartsWith("\\"))
				return false;
			Uri target;
			if(!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out target))
				return false;
			// Relative paths such as "EditMacro.aspx?mac=3" stay on this site; absolute ones pass
			// only as http or https with the request's own host, compared case-insensitively.
			if(!target.IsAbsoluteUri)
				return true;
			return (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
				&& string.Compare(target.Host, Request.Url.Host, true) == 0;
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
			this.oleDbSelectCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbInsertCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbUpdateCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbDeleteCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbDataAdapter1 = new System.Data.OleDb.OleDbDataAdapter();
			this.oleDbDataAdapter1.DeleteCommand = this.oleDbDeleteCommand1;
			this.oleDbDataAdapter1.InsertCommand = this.oleDbInsertCommand1;
			this.oleDbDataAdapter1.SelectCommand = this.oleDbSelectCommand1;
			this.oleDbDataAdapter1.UpdateCommand = this.oleDbUpdateCommand1;
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
		protected System.Data.OleDb.OleDbCommand oleDbSelectCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbInsertCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbUpdateCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbDeleteCommand1;
		protected System.Data.OleDb.OleDbDataAdapter oleDbDataAdapter1;
	}
}
