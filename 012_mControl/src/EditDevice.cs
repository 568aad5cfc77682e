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
	/// Summary description for EditDevice.
	/// </summary>
	public class EditDevice : System.Web.UI.Page
	{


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
			this.Load += new System.EventHandler(this.EditDevice_Load);
			this.PreRender += new System.EventHandler(this.EditDevice_PreRender);

		}
		#endregion

		private void EditDevice_Load(object sender, System.EventArgs e)
		{
		}
		/// <summary>
		/// Runs at PreRender, after any postback events have been handled, on every request.
		/// </summary>
		private void EditDevice_PreRender(object sender, System.EventArgs e)
		{
			API.Command.craftDataJS();
		}

		public string deleteOp()
		{
			string deviceId = Request.QueryString["dev"].ToString();

			if( (deviceId != "@@ADDDEVICE@@") && API.Command.isDeleteDeviceAllowed(deviceId) )
				return "true";

			return "false";
		}
	}
}
