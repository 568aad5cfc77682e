/*
 * Handles a GET that saves the order or enabled state of a macro's actions and triggers, then
 * redirects. All ten query values must be present: a missing one makes ToString() throw, and the
 * catch sends the browser to Error.aspx. The literal "null" in actionOrder or trigOrder skips that
 * save.
 */
namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	using System.Xml.XPath;

	public class saveActionEnab : System.Web.UI.Page
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				string str_actionOrder= Request.QueryString["actionOrder"].ToString();
				string str_actionID = Request.QueryString["actionID"].ToString();
				string str_order = Request.QueryString["enabled"].ToString();
				string str_numberOfActions = Request.QueryString["nActions"].ToString();
				string str_macroID = Request.QueryString["macro"].ToString();
				string str_triggerOrder = Request.QueryString["trigOrder"].ToString();
				string str_triggerID = Request.QueryString["trigID"].ToString();
                string str_triggerEnabled = Request.QueryString["trigEnb"].ToString();
				string str_numberOfTriggers = Request.QueryString["nTrigger"].ToString();
				string str_url = Request.QueryString["url"].ToString();
               
				if (str_actionOrder != "null")
				{
					API.Command.saveActionOrder(str_actionID, str_order, str_actionOrder, str_macroID);
				}
				if (str_triggerOrder != "null")
				{				
					// The macro value must parse as an Int32 here. For example, "12" gives 12,
					// while "abc" throws FormatException and ends at Error.aspx.
					API.Command.saveTriggerOrder(Convert.ToInt32(str_macroID), str_triggerID, str_triggerEnabled, str_triggerOrder);
				}

				
				if (IsLocalUrl(str_url))
				{
					// Passing false keeps the request running instead of aborting the thread.
					// Nothing follows in the try block.
					Response.Redirect(str_url, false);
				}
				else
				{
					Response.Redirect("Error.aspx", false);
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
