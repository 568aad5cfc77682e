namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	using System.Xml.XPath;

	public class saveTrigger : System.Web.UI.Page
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				string id= Request.QueryString["id"].ToString();
				string name= Request.QueryString["name"].ToString();
				string macid= Request.QueryString["mac"].ToString();		
				// url is only compared below, never used as a redirect target.
				string url= Request.QueryString["url"].ToString();  //url to redirect to after save 
               
				API.Command.saveTrigger(id,name,macid);
               
				// Only the exact text "Default.aspx" returns there. Any other value opens the
				// macro's action list with scroller=T.
				if(url=="Default.aspx")
				{
					Response.Redirect("Default.aspx", false);
				}
				else
				{
					Response.Redirect("ActionList.aspx?mac=" + macid + "&scroller=T", false);
				}
			}
			catch(Exception ex)
			{ 
				Response.Write(ex.ToString());
				Response.Redirect("Error.aspx?msg="+ex.Message);
			}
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
