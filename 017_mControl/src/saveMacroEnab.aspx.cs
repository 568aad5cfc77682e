namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Xml.XPath;

	public class saveMacroEnab : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Button Button1;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				// All four parameters are required. A missing one throws before saveMacroEnab
				// runs.
				string macid= Request.QueryString["macid"].ToString();
				string enabled= Request.QueryString["enabled"].ToString();
				string order= Request.QueryString["order"].ToString();
				string url= Request.QueryString["url"].ToString(); //url to redirect to after save 
       
				API.Command.saveMacroEnab(macid, enabled, order);

				// The save has already happened, so a rejected URL still keeps the new enabled
				// state and order.
				if (IsLocalUrl(url))
				{
					Response.Redirect(url, false);
				}
				else
				{
					Response.Redirect("Error.aspx", false);
				}
			}
			catch(Exception ex)
			{ 
				Response.Write(ex.StackTrace.ToString());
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
			this.Button1.Click += new System.EventHandler(this.Button1_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
		private void Button1_Click(object sender, System.EventArgs e)
		{
		 
		}
	}
}
