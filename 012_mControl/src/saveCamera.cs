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
	/// Summary description for saveCamera.
	/// </summary>
	public class saveCamera : System.Web.UI.Page
	{

		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string  dev = Request.Form["dev"].ToString();
				string	mydev = Request.Form["name"].ToString();
				string	add1 = Request.Form["add"].ToString();
				string	mod1 = Request.Form["mod"].ToString();
				string	icon = "Camera.gif";
				string	zone = Request.Form["zone"].ToString();
				string	returnURL = Request.Form["url"].ToString();
				string	port = Request.Form["port"].ToString();
				string	uname = Request.Form["uname"].ToString();
				string	pwd = Request.Form["pwd"].ToString();
				string	jpg = Request.Form["jpg"].ToString();
				// the options are joined with '|', so no field may hold one
				if( (port + uname + pwd + jpg).IndexOf('|') >= 0 )
					throw new ArgumentException("A camera option holds '|'.");

				// FORCE THE CAMERAS to A PROTOCOL=IPCAMDRV, TYPE=IPCAM for SERVER SUPPORT
				API.Command.saveDevice(dev, mydev, add1, mod1, icon, zone, "IPCAMDRV", "", "IPCAM", "32767",
									port + "|" + uname + "|" + pwd + "|false|" + jpg);

				if( returnURL == "@@@" || !IsLocalUrl(returnURL) )
					Response.Redirect("CameraList.aspx", false);
				else
					Response.Redirect( returnURL + "?zone=" + zone, false );
			}
			catch
			{
				Response.Redirect("Error.aspx");
			}
		}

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
