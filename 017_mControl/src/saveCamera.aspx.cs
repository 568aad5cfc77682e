namespace mControl
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	using System.Xml.XPath;

	public class saveCamera : System.Web.UI.Page
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				string dev = Request.Form["dev"].ToString();
				string name = Request.Form["name"].ToString();
				string add = Request.Form["add"].ToString();
				string mod = Request.Form["mod"].ToString();
				string img = "Camera.gif";
				string zone = Request.Form["zone"].ToString();
				string url = Request.Form["url"].ToString(); //url to redirect to after save 
				
				string port = Request.Form["port"].ToString();
				string uName = Request.Form["uname"].ToString();
				string pwd = Request.Form["pwd"].ToString();
				string jpg = Request.Form["jpg"].ToString();
				//store values; the options are joined with '|', so no field may hold one
				if ((port + uName + pwd + jpg).IndexOf('|') >= 0)
					throw new ArgumentException("A camera option holds '|'.");
				
				//variables for saveDevice
				string devId = dev;
				string devName = name;
				string devAdd = add;
				string devMod = mod;       
				string devImg= img;
				string zGroup = zone;
				string adapter = "IPCAMDRV";
				string mProtocol = "";
				string notify = "32767";
				string options = port + "|" + uName + "|" + pwd + "|false|" + jpg;
				API.Command.saveDevice(devId, devName, devAdd, devMod, devImg, zGroup, adapter, mProtocol, notify, options);				
				
				if (url == "@@@" || !IsLocalUrl(url))
				{
					//if the url is @@@ then redirect back to the camera list
					Response.Redirect("CameraList.aspx", false);
				}
				else
				{
					//otherwise redirect to this url, with the right zone parameter
					Response.Redirect(url+"?zone="+zone, false);
				}
			}
			catch
			{
				Response.Redirect("Error.aspx");
			}
		}
		private static bool IsLocalUrl(string url)
		{
			foreach (char c in url)
			{
				if (char.IsControl(c) || c == '\\')
				{
					return false;
				}
			}
			if (url.StartsWith("//"))
			{
				return false;
			}
			int colon = url.IndexOf(':');
			int delim = url.IndexOfAny(new char[] { '/', '?', '#' });
			return colon < 0 || (delim >= 0 && delim < colon);
		}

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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
