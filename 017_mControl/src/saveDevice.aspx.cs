/*
 * Handles a GET that saves one device's name, address, model, image, zone, adapter, protocol,
 * notify flags and options in a single API.Command.saveDevice call, then redirects. All eleven
 * query values are required: a missing one throws on ToString(), and the catch redirects to
 * Error.aspx.
 */
namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	using System.Xml.XPath;

	public class saveDevice : System.Web.UI.Page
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
				string strDeviceId= Request.QueryString["dev"].ToString();
				string strName= Request.QueryString["name"].ToString();
				string strAddress = Request.QueryString["add"].ToString();
				string strModelId = Request.QueryString["mod"].ToString();
				string strImg = Request.QueryString["img"].ToString();
				string strZone = Request.QueryString["zone"].ToString();
				string strAdapter = Request.QueryString["adap"].ToString();
				string strUrl = Request.QueryString["url"].ToString();
				string strProtocol = Request.QueryString["mprotocol"].ToString();
				string strNotify = Request.QueryString["notify"].ToString();
				string strOptions = Request.QueryString["options"].ToString();

				// Each value goes to the API as received text, in the order read minus url.
				// Nothing here validates them.
				API.Command.saveDevice(strDeviceId, strName, strAddress, strModelId, strImg, strZone, strAdapter,
					strProtocol, strNotify, strOptions);
				
				if (strUrl == "@@@" || !IsLocalUrl(strUrl))
				{
					// When there is no usable return url, the browser goes back to the zone's edit
					// page. For example, zone=3 gives "EditZone.aspx?zone=3". The zone text is
					// appended without encoding.
					Response.Redirect("EditZone.aspx?zone="+strZone, false);
				}
				else
				{
					Response.Redirect(strUrl, false);
				}
			}
			catch
			{
				// The default endResponse is used here, so the redirect ends the request
				// immediately.
				Response.Redirect("Error.aspx");
			}
		}
		/// <summary>
		/// Accepts only relative targets. "EditZone.aspx?zone=3" passes because it has no colon.
		/// "a\b" fails on its backslash. "https:x" fails because its colon comes before any '/',
		/// '?' or '#'.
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
