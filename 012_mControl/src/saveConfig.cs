/*
 * Writes the latitude, longitude and UI stylesheet settings taken from the query string through
 * API.Command.SetConfigItemValue, then redirects. The browser goes back to url when it is a local
 * relative URL other than the marker @@@, and to Settings.aspx otherwise. A missing parameter or a
 * failing write leads to Error.aspx.
 */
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
	/// Summary description for saveConfig.
	/// </summary>
	public class saveConfig : System.Web.UI.Page
	{
		/// <summary>
		/// InitializeComponent builds these and attaches the four commands to the adapter.
		/// </summary>
		protected System.Data.OleDb.OleDbCommand oleDbSelectCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbInsertCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbUpdateCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbDeleteCommand1;
		protected System.Data.OleDb.OleDbDataAdapter oleDbDataAdapter1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// Values are passed on as received text; this page does no numeric check on lat or
				// long.
				string	reqLat = Request.QueryString["lat"].ToString();
				string	reqLong = Request.QueryString["long"].ToString();
				string	reqTheme = Request.QueryString["theme"].ToString();
				string	returnURL = Request.QueryString["url"].ToString();
			
				// Three separate writes in this order; if a later one throws, the earlier values
				// stay stored while the browser is sent to Error.aspx.
				API.Command.SetConfigItemValue("5", "LATITUDE", reqLat);
				API.Command.SetConfigItemValue("5", "LONGITUDE", reqLong);
				API.Command.SetConfigItemValue("4", "UI_STYLESHEET", reqTheme);

				if (returnURL == "@@@" || !IsLocalUrl(returnURL))
					Response.Redirect("Settings.aspx", false);
				else
					Response.Redirect(returnURL, false);
			}
			catch(Exception)
			{
				Response.Redirect("Error.aspx");
			}
		}

		/// <summary>
		/// Rejects empty input, whitespace or control characters, a leading double slash or
		/// backslash, and anything Uri cannot parse as relative.
		/// </summary>
		private static bool IsLocalUrl(string url)
		{
			if (url == null || url.Length == 0)
				return false;
			foreach (char c in url)
				if (c <= ' ')
					return false;
			if (url.Length > 1 && (url[0] == '/' || url[0] == '\\') && (url[1] == '/' || url[1] == '\\'))
				return false;
			Uri uri;
			return Uri.TryCreate(url, UriKind.Relative, out uri);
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
