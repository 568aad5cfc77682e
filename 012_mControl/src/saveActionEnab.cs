/*
 * Stores the order and enabled state of an action and of a trigger of one macro in a single
 * request, then returns to the given url, or to Error.aspx when that url is not local. Each part
 * is applied only when its order parameter is not the text null, so one request may update the
 * action, the trigger, both or neither.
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
	/// Summary description for saveActionEnab.
	/// </summary>
	public class saveActionEnab : System.Web.UI.Page
	{

		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// All ten keys must be present, nActions and nTrigger included, or ToString on a
				// null value throws and the request ends at Error.aspx before anything is saved.
				string	aOrder = Request.QueryString["actionOrder"].ToString();
				string	aID = Request.QueryString["actionID"].ToString();
				string	aEnab = Request.QueryString["enabled"].ToString();
				string	aN = Request.QueryString["nActions"].ToString();
				string	aMac = Request.QueryString["macro"].ToString();
				string	tOrder = Request.QueryString["trigOrder"].ToString();
				string	tID = Request.QueryString["trigID"].ToString();
				string	tEnab = Request.QueryString["trigEnb"].ToString();
				string	tN = Request.QueryString["nTrigger"].ToString();
				string	returnURL = Request.QueryString["url"].ToString();
				
				if (aOrder != "null")
				{
					// The action is saved first; if the trigger save then throws, the action
					// change stays and the browser still goes to Error.aspx.
					API.Command.saveActionOrder(aID, aEnab, aOrder, aMac);
				}

				if (tOrder != "null")
				{
					// The trigger is saved against the macro from the macro parameter, the same
					// one used for the action.
					API.Command.saveTriggerOrder(tID, tEnab, tOrder, aMac);
				}

				Response.Redirect(IsLocalUrl(returnURL) ? returnURL : "Error.aspx", false);
			}
			catch(Exception)
			{
				Response.Redirect("Error.aspx");
			}
		}

		/// <summary>
		/// Any character at or below the space, such as a tab or newline, rejects the url; e.g.
		/// ActionList.aspx?mac=1 passes while //host/x fails.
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

	}
}
