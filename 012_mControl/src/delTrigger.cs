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
	/// Summary description for delTrigger.
	/// </summary>
	public class delTrigger : System.Web.UI.Page
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string id = Request.QueryString["trig"].ToString();
				// "mac" is read before the delete, so a missing value leaves the trigger in place.
				string macId = Request.QueryString["mac"].ToString();

				API.Command.deleteTrigger(id);
			
				// Without false, this Redirect ends the response with a ThreadAbortException,
				// which the runtime raises again after the empty catch.
				Response.Redirect("ActionList.aspx?mac=" + macId);
			}
			catch(Exception)
			{
			}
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
