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
	/// Summary description for WebForm1.
	/// </summary>
	public class MediaList : System.Web.UI.Page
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
		/// Returns script that declares getCamFolder and getList, followed by diagnostic lines
		/// written as JavaScript comments. When there is no usable list, both variables are empty
		/// and the diagnostics are wrapped in a block comment.
		/// </summary>
		public string getList(HttpRequest request)
		{
			string strB;
			string debugMsg = "";
			try
			{
				// get the File list relative web path starting at web root.
				string[] fileList = API.Command.GetCamFilesList("IPCAMDRV", 0, "ALL");
				// [0] = Base directory
				// [1..n] = file/ea.File
				string request_mcontrolpath = request.PhysicalPath.Substring(0, request.PhysicalPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar)).ToLower();
				
				debugMsg = "//FILES & PATH " + fileList[0]+"\n//FILES & PATH "+request_mcontrolpath + "\n";

				// The list needs a base entry plus at least one more, and the base directory must
				// lie under this page's physical folder. Both sides are compared in lowercase.
				if((fileList!=null) && (fileList.Length > 1) && (fileList[0].ToLower().StartsWith(request_mcontrolpath)) )
				{
					// remove web root from camBaseDir
					string webBasePath = fileList[0].ToLower().Replace(request_mcontrolpath, "");
					debugMsg += "//(extPath) " + webBasePath + " \n";
					

					// Apostrophes are escaped so the URL cannot end the single-quoted literal
					// below.
					string webpath = request.Url.GetLeftPart(UriPartial.Path).Replace("'", "%27");
					debugMsg += "//(webpath) " + webpath + " \n";
					string rootPath = request.ApplicationPath;
					debugMsg += "//(temp) " + rootPath + " \n";

					// snag administrative/virtual directory
					if(rootPath == "/")
					{
						// At the site root only the trailing page name is dropped, and rootPath is
						// emptied so it is not appended twice.
						int lastSlashIndex = webpath.LastIndexOf("/");
						webpath = webpath.Substring(0, lastSlashIndex);
						rootPath = "";
					}
					else
					{
						webpath = webpath.Substring(0, webpath.IndexOf(rootPath));
					}

					debugMsg += "//(webpath) " + webpath + " \n";

					// normalize
					webBasePath = webBasePath.Replace("\\", "/");
					debugMsg += "//(extPath) " + webBasePath + " \n";

					// Example: a site prefix, then rootPath "/mc", then base path "\cams"
					// normalized to "/cams", joined into one folder URL.
					strB = "var getCamFolder = '" + webpath + rootPath + webBasePath + "';\n";
					
					strB += "var getList = '" + fileList[1] + "';\n";
				}
				else
				{
					strB = "var getCamFolder = '';\nvar getList = '';\n /*";
					debugMsg += "\n*/";
				}
			}
			catch(Exception ex)
			{
				// Any failure gives the same empty variables, with the diagnostics gathered so far
				// wrapped in a block comment.
				strB = "var getCamFolder = '';\nvar getList = '';\n \n /* ** EXCEPTION ** \n";
				debugMsg += "\n*/";
			}
			return strB  + debugMsg;
		}
	}
}
