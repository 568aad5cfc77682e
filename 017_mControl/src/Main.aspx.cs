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
	public class Default : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		// PUBLIC ERROR FLAG
		public int mError;

		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// With no query string the page is only being viewed and nothing is sent.
				if(Request.QueryString.Count > 0)
				{
					// Each of address, function, level, dev and adap must be present and
					// non-empty; an empty value sets error 3 and stops before any command is sent.
					// A missing key throws and ends up on the error page with id -1.
					if(Request.QueryString["address"].Length > 0)
					{
						string request_address = Request.QueryString["address"].ToString();
					}
					else
					{
						mError = 3;
						return;
					}
					string request_function;
					if(Request.QueryString["function"].Length > 0)
					{
						request_function = Request.QueryString["function"].ToString();
					}
					else
					{
						mError = 3;
						return;
					}
					if(Request.QueryString["level"].Length > 0)
					{
						string request_level = Request.QueryString["level"].ToString();
					}
					else
					{
						mError = 3;
						return;
					}
					string request_deviceid;
					if(Request.QueryString["dev"].Length > 0)
					{
						// dev must parse as an integer when the command is sent; a non-numeric
						// value throws FormatException and goes to the generic error redirect.
						request_deviceid = Request.QueryString["dev"].ToString();
					}
					else
					{
						mError = 3;
						return;
					}
					if(Request.QueryString["adap"].Length > 0)
					{
						string request_adapter = Request.QueryString["adap"].ToString();
					}
					else
					{
						mError = 3;
						return;
					}

					// macro view state should map straight here.
					if( request_function != "mac" )
					{
						
						// Send command to mServer
						API.Command.sendCommand(System.Convert.ToInt32(request_deviceid), request_function);
					}
					
				}
			}
			catch(DorsaNia.mHome.Api.AuServerException axe)
			{
				// Server errors carry their own code, extra code and message to the error page;
				// the message is URL-encoded so it survives as one query value.
				Response.Redirect("Error.aspx?id="+ (int)axe.ErrorCode + "&exid="+axe.ExtraErrorCode + "&msg=" + System.Web.HttpUtility.UrlEncode(axe.Message));
			}
			catch(Exception ex)
			{
				// attempt to redirect to error page.
				Response.Redirect("Error.aspx?id=-1&msg=" + System.Web.HttpUtility.UrlEncode(ex.Message));
			}
		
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
				// EAHomeCurrentRoom="Den". A missing parameter throws and yields an empty script.
				buf.Append("focusStart=\"" + JsEncode(fun+dev) + "\";\nnavCounterSpan.style.filter = \"alpha(opacity=30)\";\nEAHomeCurrentRoom=\"" + JsEncode(zon) + "\";\n");
			
				return buf.ToString();
			}
			catch(Exception e1)
			{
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
			
			// 0 means no error and produces no script. The messages contain no quotes, so they go
			// into the literal unescaped.
			if(mError != 0)
			{
				return "window.external.MediaCenter.Dialog(\"" + msg + "\", 1, 2, false);";
			}
			return "";
		}

		#endregion
	}
}
