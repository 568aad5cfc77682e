/*
 * Handles a GET carrying latitude, longitude and theme, and stores each value with
 * API.Command.SetConfigItemValue. It then redirects to a local url or to Settings.aspx. A missing
 * parameter or a throwing call ends at Error.aspx.
 */
namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	using System.Xml.XPath;

	public class saveConfig : System.Web.UI.Page
	{
		protected System.Data.OleDb.OleDbCommand oleDbSelectCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbInsertCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbUpdateCommand1;
		protected System.Data.OleDb.OleDbCommand oleDbDeleteCommand1;
		protected System.Data.OleDb.OleDbDataAdapter oleDbDataAdapter1;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				string strLatitude= Request.QueryString["lat"].ToString();
				string strLongitude= Request.QueryString["long"].ToString();
				string strTheme = Request.QueryString["theme"].ToString();
				string strUrl = Request.QueryString["url"].ToString();
                
				int latitude = 5;
				// The values are stored as received. Nothing here checks that they are numbers.
				API.Command.SetConfigItemValue(latitude.ToString(), "LATITUDE", strLatitude);
				int longitude = 5;
				API.Command.SetConfigItemValue(longitude.ToString(), "LONGITUDE", strLongitude);
				
				//set the theme 
				int theme = 4;
				// The three writes run in order and none is undone if a later one throws. Earlier
				// settings therefore stay saved even when the request lands on Error.aspx.
				API.Command.SetConfigItemValue(theme.ToString(), "UI_STYLESHEET", strTheme);

				// "@@@" and any url that IsLocalUrl rejects both go to Settings.aspx rather than
				// Error.aspx.
				if (strUrl == "@@@" || !IsLocalUrl(strUrl))
				{
					Response.Redirect("Settings.aspx", false);
				}
				else
				{
					Response.Redirect(strUrl, false);
				}
			}
			catch(Exception ex)
			{
				Response.Redirect("Error.aspx");
			}
		}
		/// <summary>
		/// Returns true only for relative targets. "Settings.aspx" has no colon and passes.
		/// "//host/x" fails on its prefix. "ftp:x" fails because no '/', '?' or '#' precedes its
		/// colon (delim is -1).
		/// </summary>
		private static bool IsLocalUrl(string url)
		{
			foreach (char c in url)
			{
				if (char.IsControl(c) || c == '\\')
				{
					return false;
				}
			}
			if (url.StartsWith("//"))
			{
				return false;
			}
			int colon = url.IndexOf(':');
			int delim = url.IndexOfAny(new char[] { '/', '?', '#' });
			return colon < 0 || (delim >= 0 && delim < colon);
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
	}
}
