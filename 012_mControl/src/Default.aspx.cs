/*
 * Handles the main page. When the query string has parameters, Page_Load requires non-empty
 * address, function, level, dev and adap, and sets mError to 3 on the first empty one. Otherwise
 * it forwards function and dev to the server unless function is "mac". Server errors redirect to
 * Error.aspx with their codes, the remaining public methods return JavaScript fragments for the
 * page, and PreRender refreshes the cached data script.
 */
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
	/// Summary description for Default.
	/// </summary>
	public class Default : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		
	

		/// <summary>
		/// 0 means no error; handleError turns any other value into a dialog script.
		/// </summary>
		public int mError=0;
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
					if(Request.QueryString.Count>0)
					{
					String zone,dev,adap,level,address;
					// A parameter absent from the query string gives null, so Length throws and
					// the generic catch redirects with id=-1; only a present but empty value sets
					// mError.
					if (Request.QueryString["address"].Length>0)
					{
						address=Request.QueryString["address"].ToString();
					}
					else
					{
						mError=3;
						return;
					}
					String function;
					if (Request.QueryString["function"].Length>0)
					{
						function=Request.QueryString["function"].ToString();
					}
					else
					{
						mError=3;
						return;
					}
					
					if (Request.QueryString["level"].Length>0)
					{
						level=Request.QueryString["level"].ToString();
					}
					else
					{
						mError=3;
						return;
					}
					
					if (Request.QueryString["dev"].Length>0)
					{
						dev=Request.QueryString["dev"].ToString();
					}
					else
					{
						mError=3;
						return;
					}
					
					if (Request.QueryString["adap"].Length>0)
					{
						adap=Request.QueryString["adap"].ToString();
					}
					else
					{
						mError=3;
						return;
					}

					// level, adap and address are validated, but only function and dev reach
					// sendCommand.
					if(function!="mac")
					{
						API.Command.sendCommand(function,dev);
					}
				}// end if querystring>0				
			}
			catch (AuServerException exc)
			{
				// Carries the server's error code, extra code and URL-encoded message to
				// Error.aspx.
				Response.Redirect
					(	"Error.aspx?id=" + (int)exc.ErrorCode + "&exid=" + exc.ExtraErrorCode + 
						"&msg=" + HttpUtility.UrlEncode(exc.Message)
					);
			}
			catch (Exception exc)
			{
				Response.Redirect("Error.aspx?id=-1&msg=" + HttpUtility.UrlEncode(exc.Message) );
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
			this.PreRender += new System.EventHandler(this.Default_PreRender);
		}
		#endregion

		#region Page Methods Signatures for AJAX

		/// <summary>
		/// Returns "true" only on the first call in a session, when it creates the counter entry;
		/// every later call in that session returns "false".
		/// </summary>
		public string getCheck()
		{
			if (Session["counter"]==null)
			{
				Session["counter"]=0;
				return "true";
			}
			else
			{
				return "false";
			}
		}

		/// <summary>
		/// Any missing parameter throws and yields an empty script.
		/// </summary>
		public string getResponse()
		{
			try
			{
				String fn=Request.QueryString["function"].ToString();
				String dev=Request.QueryString["dev"].ToString();
				String zone=Request.QueryString["zone"].ToString();
				
				System.Text.StringBuilder js=new System.Text.StringBuilder();
				js.Append("focusStart=\""+EncodeJsString(fn+dev)+"\";\n"+
					"navCounterSpan.style.filter = \"alpha(opacity=30)\";\n");
				js.Append("EAHomeCurrentRoom=\""+EncodeJsString(zone)+"\";\n");
				return js.ToString();
				
			}
			catch
			{
				return "";
			}
		}

		private static string EncodeJsString(string value)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
			foreach (char c in value)
			{
				if (c < 0x20 || c == '"' || c == '\'' || c == '\\' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
				{
					sb.AppendFormat("\\u{0:x4}", (int)c);
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
		

		public string handleError()
		{
			string msg = "";
			switch(mError)
			{
				case(1):
					msg = "X10 Adapter is not ready. Please try again.";
					break;
				case(2):
					msg = "mControl Server is not ready. Please try again.";
					break;
				case(3):
					msg = "Invalid device address or function. Please try again.";
					break;
				case(-1):
					msg = "Unknown mControl error. Please try again.";
					break;
				default:
					msg = "Unknown error. Please try again.";
					break;
			}
			// The messages contain no double quotes, so they are embedded as they are.
			return (mError != 0)?("window.external.MediaCenter.Dialog(\"" + msg + "\", 1, 2, false);" ):"";
		}
		#endregion
		private void Default_PreRender(object sender, System.EventArgs e)
		{
			API.Command.craftDataJS();
		}
}
}
