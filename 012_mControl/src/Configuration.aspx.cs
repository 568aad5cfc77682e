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
	/// Summary description for Configuration.
	/// </summary>
	public class Configuration : System.Web.UI.Page
	{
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
			this.PreRender += new System.EventHandler(this.Configuration_PreRender);
		}
		#endregion
		private void Configuration_PreRender(object sender, System.EventArgs e)
		{
			// The data set is refetched only when flagged. The configuration set is fetched from
			// the server on every render.
			API.Command.craftDataJS();
			API.Command.craftConfigJS();
		}

	}
}
