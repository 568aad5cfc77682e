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
	/// Summary description for MediaList.
	/// </summary>
	public class MediaList : System.Web.UI.Page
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

		}
		#endregion

		public	string	getList(System.Web.HttpRequest request)
		{
			string	jsList;
			string  debugList = "";

			try
			{
				string[]  list = API.Command.GetCamFilesList("IPCAMDRV", 0, "ALL");
				// The page's own folder, lower-cased, e.g. c:\web\mc\list.aspx gives c:\web\mc.
				string    physPath = request.PhysicalPath.Substring(0, request.PhysicalPath.LastIndexOf('\\')).ToLower();
			
				debugList = "//FILES & PATH " + list[0].ToString() + "\n//FILES & PATH " + physPath + "\n";

				if( (list != null) && (list.Length > 1) && list[0].ToLower().StartsWith(physPath) )
				{
					// Removing the page folder leaves the media subpath, e.g. c:\web\mc\media
					// gives \media, turned into /media below.
					string	extPath = list[0].ToLower().Replace(physPath, "");

					debugList += "//(extPath) " + extPath + " \n";

					string	webPath = request.Url.GetLeftPart(UriPartial.Path).Replace("'", "%27");

					debugList += "//(webpath) " + webPath + " \n";

					string	appPath = request.ApplicationPath;

					debugList += "//(temp) " + appPath + " \n";

					
					// At the site root the URL is cut at its last slash and appPath emptied, so
					// the pieces do not join with a doubled slash; otherwise the URL is cut where
					// the application path begins.
					if (appPath == "/")
					{
						int i = webPath.LastIndexOf("/");
						webPath = webPath.Substring(0, i);

						appPath = "";
					}
					else
						webPath = webPath.Substring(0, webPath.IndexOf(appPath));

					debugList += "//(webpath) " + webPath + " \n";
					
					extPath = extPath.Replace("\\", "/");

					debugList += "//(extPath) " + extPath + " \n";


					jsList =	"var getCamFolder = \'" +
								webPath +
								appPath +
								extPath +
								"\';\nvar getList = \'" +
								list[1] +
								"\';\n";
				}
				else
				{
					jsList = "var getCamFolder = \'\';\nvar getList = \'\';\n /*";
					debugList += "\n*/";
				}
			}
			catch(Exception)
			{
				jsList = "var getCamFolder = \'\';\nvar getList = \'\';\n \n /* ** EXCEPTION ** \n";
				debugList += "\n*/";
			}

			return jsList + debugList;
		}
	}
}
