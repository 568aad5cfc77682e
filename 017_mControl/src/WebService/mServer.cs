namespace mControl.WebService
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Text;
	using System.Web;
	using System.Web.Services;
	using System.Xml;

	/// <summary>
	///		A Service builder for the mControl .NET Server.
	///		Session is disabled and the namespace is changed to be unique.
	/// </summary>
	[WebService(Namespace = "http://vendor.example/webservices/mControl")]
	public class mServer : System.Web.Services.WebService
	{
		// Designer generated, constructor.
		public mServer()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code
		
		//Required by the Web Services Designer 
		private IContainer components = null;

		// globals
		private XmlDocument _xmlDoc = new XmlDocument();
			
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer container is disposed here; _xmlDoc holds no unmanaged resources.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		#endregion
		
		#region Web Method definitions
		
		/// <summary>
		/// tell the mServer we are still alive ;)
		/// </summary>
		/// <returns>success</returns>
		[WebMethod(EnableSession=false, Description="Retrieve the XML database from mServer.")]
		public bool Ping()
		{
			// Returns the server's own answer.
			return API.Command.Ping();
		}

		/// <summary>
		/// Retrieve the queued mServer events as an XML fragment.
		/// </summary>
		/// <returns>Queued events</returns>
		[WebMethod(EnableSession=false, Description="Retrieve the XML database from mServer.")]
		public string GetQueuedEvents()
		{
			//use the API call to get the queued events
			ArrayList events = API.Command.getQueuedEvents();

			// build the XML document
			StringBuilder buf = new StringBuilder(512);

			// Each event becomes one tab-indented child element, so an empty queue yields only the
			// opening and closing tags.
			buf.Append("<QueuedEvents>\n"); // +1"

			// iterate through list
			foreach(DorsaNia.mHome.Api.AuServerEventMsg msg in events)
			{
                // Get the message content
				try
				{
                    // parse XML data
					string content = String.Empty;
					string type = String.Empty;
					// The same document instance is reloaded for every message, so nothing from a
					// previous event remains.
					_xmlDoc.LoadXml(msg.Message);

					// Reasons not listed here leave type empty and add no element.
					switch(msg.Reason)
					{
						// automation state change  (device_id #id#  status #state#)
						case DorsaNia.mHome.Api.AuServerEventReason.DEVICE_CHANGE_STATUS:
							type = "event-change";
							// Example: id 12 and status 100 give the content "12#100".
							content = string.Format("{0}#{1}",
								_xmlDoc.GetElementsByTagName("id").Item(0).InnerText,
								_xmlDoc.GetElementsByTagName("status").Item(0).InnerText);
							break;

						// IR command received  (adapter #data#)
						case DorsaNia.mHome.Api.AuServerEventReason.MESSAGE_IR:
							type = "event-ir";
							// Joined as adapter#data, with the same '#' separator as state
							// changes.
							content = string.Format("{0}#{1}",
								_xmlDoc.GetElementsByTagName("adapter").Item(0).InnerText,
								_xmlDoc.GetElementsByTagName("data").Item(0).InnerText);
							break;

						// device enrollment  (enroll or unenroll #adapter_event#)
						case DorsaNia.mHome.Api.AuServerEventReason.MESSAGE_ENROLL:
						case DorsaNia.mHome.Api.AuServerEventReason.MESSAGE_UNENROLL:
							// Enroll and unenroll share one element name; the adapter-msg text is
							// passed through as-is.
							type = "enrolled-list";
							// Not XML data
							content = _xmlDoc.GetElementsByTagName("adapter-msg").Item(0).InnerText;
							break;
					}

					if(type.Length > 0)
						buf.Append(string.Format("\t<{0}>{1}</{0}>\n", type, content)); 
				}
				catch(Exception ex)
				{
					// Malformed XML or a missing element, where Item(0) is null, is traced and
					// drops only that event; the loop continues with the rest.
					Trace.WriteLine(ex.ToString());
				}
			}

			// The closing tag is always written, so the result stays a single well-formed root
			// even when every event was skipped.
			buf.Append("</QueuedEvents>"); 

			return buf.ToString();
		}
				
		/// <summary>
		/// Retrieves current running version of mServer
		/// </summary>
		/// <returns>version number string</returns>
		[WebMethod(EnableSession=false, Description="Retrieves current running version of mServer.")]
		public string GetVersion()
		{
			return API.Command.getVersion();
		}

		
		/// <summary>
		/// Retrieves current version of mServer on the web.
		/// </summary>
		/// <returns>version number string</returns>
		[WebMethod(EnableSession=false, Description="Retrieves current version of mServer on the web.")]
		public string GetWebVersion()
		{
			return API.Command.getWebVersion();
		}

		
		/// <summary>
		/// Retrieves flag if newer version of mServer is available on the web.
		/// </summary>
		/// <returns>update available flag</returns>
		[WebMethod(EnableSession=false, Description="Retrieves flag if newer version of mServer is available on the web.")]
		public bool IsNewUpdateAvail()
		{
			return API.Command.IsNewUpdateAvail();
		}

		
		/// <summary>
		/// Retrieves current reigistered user for this version of mServer.
		/// </summary>
		/// <returns>registered user string</returns>
		[WebMethod(EnableSession=false, Description="Retrieves current reigistered user for this version of mServer.")]
		public string GetRegisteredUser()
		{
			return API.Command.GetRegisteredUser();
		}
		
		/// <summary>
		/// This and the methods below pass their arguments unchanged to API.Command and do no
		/// checks of their own. An exception from the call reaches the SOAP client as a fault.
		/// </summary>
		[WebMethod(EnableSession=false, Description="Send an automation request to mServer.")]
		public void AutomationCommand(int deviceId, string command)
		{
			API.Command.sendCommand(deviceId, command);
		}

		[WebMethod(EnableSession=false, Description="Send a macro run request to mServer")]
		public void RunMacro(string macroId)
		{
			API.Command.loadMacro(macroId);
		}

		
		[WebMethod(EnableSession=false, Description="Send a macro pause request to mServer")]
		public void PauseMacro(string macroId)
		{
			API.Command.pauseMacro(macroId);
		}

		
		[WebMethod(EnableSession=false, Description="Send a macro stop request to mServer")]
		public void StopMacro(string macroId)
		{
			API.Command.stopMacro(macroId);
		}

		[WebMethod(EnableSession=false, Description="Send start IR learning to mServer for a specific adapter driver.")]
		public void IrStartLearning(string deviceId)
		{
			API.Command.StartIrLearning(deviceId);
		}


		[WebMethod(EnableSession=false, Description="Send stop IR learning to mServer for a specific adapter driver.")]
		public void IrStopLearning(string deviceId)
		{
			API.Command.StopIrLearning(deviceId);
		}


		[WebMethod(EnableSession=false, Description="Send IR CCF code to a specific IR adapter driver through mServer.")]
		public void IrTestCCFCode(string deviceId, string ccfCode)
		{
			API.Command.TestIrCode(deviceId, ccfCode);
		}


		[WebMethod(EnableSession=false, Description="Send start device enrollment to mServer for a specific adapter driver.")]
		public void BeginEnrollment(string driverName)
		{
			API.Command.BeginDeviceEnrollment(driverName);
		}


		[WebMethod(EnableSession=false, Description="Send abort device enrollment to mServer for a specific adapter driver.")]
		public void AbortEnrollment(string driverName)
		{
			API.Command.AbortDeviceEnrollment(driverName);
		}


		[WebMethod(EnableSession=false, Description="Send start device unenrollment to mServer for a specific adapter driver.")]
		public void BeginUnenrollment(string driverName)
		{
			API.Command.BeginDeviceUnenrollment(driverName);
		}


		[WebMethod(EnableSession=false, Description="Send abort device unenrollment to mServer for a specific adapter driver.")]
		public void AbortUnenrollment(string driverName)
		{
			API.Command.AbortDeviceUnenrollment(driverName);
		}
		
		#endregion
	}
}
