using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using API;

namespace mControl
{
	/// <summary>
	/// Summary description for delAct.
	/// </summary>
	public class delAct : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string strAction=Request.QueryString["action"].ToString();
				string strMacro=Request.QueryString["mac"].ToString();
				API.Command.deleteAction(strAction);
				// Passing false lets the request finish normally instead of aborting the thread
				// inside this try.
				Response.Redirect("ActionList.aspx?mac=" + strMacro+"&scroller=A", false);
				
			}
			catch (Exception)
			{}
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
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
