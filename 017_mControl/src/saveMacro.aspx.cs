namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	using System.Xml.XPath;

	public class saveMacro : System.Web.UI.Page
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				string mac= Request.QueryString["mac"].ToString();
				string name= Request.QueryString["mname"].ToString();
				string img= Request.QueryString["img"].ToString();
				string zone= Request.QueryString["zone"].ToString();
				string triggers=Request.QueryString["triggers"].ToString();
				string url= Request.QueryString["url"].ToString();  //url to redirect to after save 
				// Autorun is turned off only by the exact text "false". Any other value, including
				// empty, leaves it on.
				bool autorun = true;
				if(triggers== "false")
				{
					autorun = false;
				}
				
				int ret = API.Command.saveMacro(mac, zone, name, img, autorun);
				// A non-local URL becomes the "null" sentinel, so both lead to the macro's action
				// list.
				if (!IsLocalUrl(url))
				{
					url = "null";
				}

               	if (url=="null")
				{
					// The id returned by saveMacro goes into the link. A return of 12 gives
					// ActionList.aspx?mac=12.
					Response.Redirect("ActionList.aspx?mac="+ret, false);
				}
				else
				{
					Response.Redirect(url, false);  
				}
			}
			catch(Exception exc)
			{
				System.Console.Write(exc.StackTrace.ToString());
				Response.Redirect("Error.aspx?");
			}
		}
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
