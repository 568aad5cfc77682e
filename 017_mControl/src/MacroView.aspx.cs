namespace mControl
{	
	using System;
	using System.Text;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// Summary description for WebForm1.
	/// </summary>
	public class MacroView : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		// PUBLIC ERROR FLAG
		public int mError;

		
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

		#region public functions

		// For the cursor to show on initial page load
		public string getCheck()
		{
			// Only the first call in a session returns "true"; it stores 0 so every later call
			// returns "false" until the counter is cleared.
			if(Session["counter"] == null)
			{
				Session["counter"] = 0;
				return "true";
			}
			else
			{	
				return "false";
			}
		}

		// For the cursor to show on initial page load
		public string getResponse()
		{
			try
			{
				string fun = Request.QueryString["function"].ToString();
				string dev = Request.QueryString["dev"].ToString();
				string zon = Request.QueryString["zone"].ToString();
				StringBuilder buf = new StringBuilder();
			
				// Example: function "on", dev "12", zone "Den" gives focusStart="on12" and
				// EAHomeCurrentRoom="Den".
				buf.Append("focusStart=\"" + JsEncode(fun+dev) + "\";\nnavCounterSpan.style.filter = \"alpha(opacity=30)\";\nEAHomeCurrentRoom=\"" + JsEncode(zon) + "\";\n");
			
				return buf.ToString();
			}
			catch(Exception e1)
			{
				// A missing function, dev or zone parameter makes ToString throw on null, and the
				// page then gets no script.
				return "";
			}
		}

		// Escapes a value for use inside a JavaScript string literal
		private static string JsEncode(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			foreach(char c in s)
			{
				if(char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.')
					sb.Append(c);
				else
					sb.Append("\\u" + ((int)c).ToString("x4"));
			}
			return sb.ToString();
		}

		public string handleError()
		{
			string msg = "";
			switch(mError)
			{
				// mAdapter is not running
				case 1:
					msg = "X10 Adapter is not ready. Please try again.";
					break;
				//Server is not running
				case 2:
					msg = "mControl Server is not ready. Please try again.";
					break;
					//Sended data is faulty
				case 3:
					msg = "Invalid device address or function. Please try again.";
					break;
					//Unknown mControl error
				case (-1):
					msg = "Unknown mControl error. Please try again.";
					break;
				default:
					msg = "Unknown error. Please try again.";
					break;
			}
			
			// 0 means no error and produces no script; any other value shows a dialog with the
			// matching message.
			if(mError != 0)
			{
				return "window.external.MediaCenter.Dialog(\"" + msg + "\", 1, 2, false);";
			}
			return "";
		}

		#endregion
	}
}
