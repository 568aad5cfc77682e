/*
 * Saves an IR command for an action through API.Command.saveActionCommand, passing the fixed
 * arguments 'A' and "IR". It then redirects to the caller's url if IsLocalUrl accepts it, and to
 * Error.aspx otherwise. A missing query key makes ToString throw, which also ends at Error.aspx.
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
	/// Summary description for saveActionCmd.
	/// </summary>
	public class saveActionCmd : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string act = Request.QueryString["act"].ToString();
				string name = Request.QueryString["name"].ToString();
				string command = Request.QueryString["command"].ToString();
				string url = Request.QueryString["url"].ToString();

				API.Command.saveActionCommand(act, name, 'A', "IR", command);
				if (IsLocalUrl(url))
					Response.Redirect(url, false);
				else
					Response.Redirect("Error.aspx", false);
			}
			catch
			{
				Response.Redirect("Error.aspx");
			}
		}

		/// <summary>
		/// Accepts only site-relative targets. Null or empty input, any character at or below
		/// space, and any string that parses as an absolute URI are all refused.
		/// </summary>
		private static bool IsLocalUrl(string url)
		{
			if (url == null || url.Length == 0)
				return false;
			foreach (char c in url)
				if (c <= ' ')
					return false;
			// A single "/" passes, but a second "/" or a "\" after it would point at another host.
			if (url[0] == '/')
				return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
			// App-relative forms pass only as "~" alone or "~/...".
			if (url[0] == '~')
				return url.Length == 1 || url[1] == '/';
			if (url[0] == '\\' || Char.IsWhiteSpace(url[0]) || Char.IsControl(url[0]))
				return false;
			Uri absolute;
			return !Uri.TryCreate(url, UriKind.Absolute, out absolute);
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
