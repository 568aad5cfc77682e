namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	using System.Xml.XPath;

	public class saveDevOrder : System.Web.UI.Page
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				string dbsOrder= Request.QueryString["s"].ToString();
				string zone= Request.QueryString["zone"].ToString();
				string newZone= Request.QueryString["zname"].ToString();
				string url= Request.QueryString["url"].ToString();
				string nchange = Request.QueryString["nchange"].ToString();
				// This stays false unless a save below runs. An empty s with nchange other than
				// "true" therefore ends at Error.aspx.
				bool messageRouteSuccess=false;
				
				if(dbsOrder!=""){  
					//UI is passing the device IDs for the devices in the given zone
					messageRouteSuccess=API.Command.saveDeviceOrder(dbsOrder, zone);
				}
				// When both saves run, only the rename result decides the redirect. The order
				// result is overwritten.
				if(nchange== "true")
				{
					//UI is sending a new zone name
					messageRouteSuccess = API.Command.saveZone(zone, newZone) >= 0;
				}

				// A negative return from saveZone counts as failure here.
				if(messageRouteSuccess && IsLocalUrl(url))
				{
					Response.Redirect(url, false);//if the message goes through    
				}
				else
				{
					Response.Redirect("Error.aspx");
				}
                						         
			}
			catch(Exception ex)
			{
				Response.Redirect("Error.aspx");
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
