using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DorsaNia.mHome.Api;

namespace mControl
{
	/// <summary>
	/// Summary description for EditIRCommand.
	/// </summary>
	public class EditIRCommand : System.Web.UI.Page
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
			this.PreRender += new System.EventHandler(this.EditAction_PreRender);

		}
		#endregion



		private void EditAction_PreRender(object sender, System.EventArgs e)
		{
			API.Command.craftDataJS();
		}
		public string deleteOp()
		{
			string cmd = Request.QueryString["com"].ToString();

			if( (cmd != "@@ADDCOMMAND@@") && API.Command.isDeleteCommandAllowed(cmd) )
				return "true";

			return "false";
		}
	}
}
