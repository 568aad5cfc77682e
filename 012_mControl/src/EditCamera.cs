using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DorsaNia.mHome.Api;

namespace mControl
{
	/// <summary>
	/// Summary description for EditCamera.
	/// </summary>
	public class EditCamera : System.Web.UI.Page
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
			this.PreRender += new System.EventHandler(this.EditDevice_PreRender);

		}
		#endregion



		private void EditDevice_PreRender(object sender, System.EventArgs e)
		{
			API.Command.craftDataJS();
		}
		public string deleteOp()
		{
			string ethAddress = Request.QueryString["cam"].ToString();

			if( (ethAddress != "@@ADDDEVICE@@") && API.Command.isDeleteDeviceAllowed(ethAddress) )
				return "true";

			return "false";
		}
	}
}
