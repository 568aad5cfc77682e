namespace mControl
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// Summary description for EditIRCommand.
	/// </summary>
	public class EditIRCommand : System.Web.UI.Page
	{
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

		}
		#endregion

		/// <summary>
		/// Returns "true" or "false" as text for the page markup, depending on whether the command
		/// in "com" may be deleted.
		/// </summary>
		public string deleteOp()
		{
			string com = Request.QueryString["com"].ToString();
			// "@@ADDCOMMAND@@" marks a command being created, so delete is never offered for it.
			if ( (com != "@@ADDCOMMAND@@") && (API.Command.isDeleteCommandAllowed(com)) )
				return "true";
			else
				return "false";
		}
	}

}
