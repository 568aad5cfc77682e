/*
 * Exposes the automation server's API.Command calls as ASMX web methods, most of them one-line
 * pass-throughs that forward their arguments and return what the API returns. GetQueuedEvents is
 * the one that does work: it fetches the queued server events, parses each event's XML message
 * with the shared _xmlDoc, and writes a small XML reply with one element per recognized event. No
 * web method here uses session state.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Text; 
using System.Web.Services;
using System.Xml;
using System.Diagnostics;

using DorsaNia.mHome.Api;

namespace mControl.WebService
{
  [WebService(Namespace="http://vendor.example/webservices/mControl")]
  public class mServer : System.Web.Services.WebService
  {
    /// <summary>
    /// One document reused for every event in GetQueuedEvents; each LoadXml replaces its previous
    /// contents, so it holds only the event being read.
    /// </summary>
    XmlDocument _xmlDoc = new XmlDocument();

    public mServer()
    {
      //CODEGEN: This call is required by the ASP.NET Web Services Designer
      InitializeComponent();
      // With no resolver, LoadXml does not fetch DTDs or other external resources that a message
      // refers to.
      _xmlDoc.XmlResolver = null;
    }

    #region Component Designer generated code
    
    //Required by the Web Services Designer 
    private IContainer components = null;
        
    private void InitializeComponent()
    {
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // InitializeComponent adds no components, so components stays null and only the base
      // disposal runs.
      if(disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);           
    }
    #endregion

    [WebMethod (Description="Retrieve the XML database from mServer.", EnableSession=false)]
    public bool Ping()
    {
      return API.Command.Ping();
    }

    [WebMethod (Description="Retrieve the XML database from mServer.", EnableSession=false)]
    public string GetQueuedEvents()
    {
      ArrayList events = API.Command.getQueuedEvents();
      StringBuilder sb = new StringBuilder(512);

      sb.Append("<QueuedEvents>\n");

      // The foreach casts each list element to AuServerEventMsg outside the per-event try, so an
      // element of another type fails the whole call.
      foreach(AuServerEventMsg serverEvent in events)
      {
        try
        {
          string returnItem = string.Empty;          
          string returnValue = string.Empty;
          
          // A message that is not well-formed XML throws here and reaches the catch below, so that
          // event is skipped while the rest are still reported.
          _xmlDoc.LoadXml(serverEvent.Message);

          switch(serverEvent.Reason)
          {
            case AuServerEventReason.DeviceStatusChanged:
            {
              returnValue = "event-change";              
              // Only the first id and status elements are read; if either is absent, Item(0) is
              // null and the event is skipped through the catch. Example: <id>12</id> and
              // <status>ON</status> give the item 12#ON.
              returnItem = string.Format("{0}#{1}", _xmlDoc.GetElementsByTagName("id").Item(0).InnerText, _xmlDoc.GetElementsByTagName("status").Item(0).InnerText );
              break;
            }
            case AuServerEventReason.InfraredRxData:
            {
              returnValue = "event-ir";  
              returnItem = string.Format("{0}#{1}", _xmlDoc.GetElementsByTagName("adapter").Item(0).InnerText, _xmlDoc.GetElementsByTagName("data").Item(0).InnerText );
              break;
            }
            // Enroll and unenroll changes share one branch and both report the adapter-msg text
            // under enrolled-list.
            case AuServerEventReason.DeviceEnrollStatusChanged:
            case AuServerEventReason.DeviceUnenrollStatusChanged:
            {
              returnValue = "enrolled-list";
              returnItem = _xmlDoc.GetElementsByTagName("adapter-msg").Item(0).InnerText;
              break;
            }
          } // switch

          // Reasons without a case leave returnValue empty, so they add no element to the reply.
          if( returnValue.Length > 0 )
          {
            // Example: an infrared event for adapter A with data 0000 appends a tab,
            // <event-ir>A#0000</event-ir> and a newline.
            sb.Append( string.Format("\t<{0}>{1}</{0}>\n", returnValue, returnItem) );
          }
        }
        catch(Exception e)
        {
          // The failure is only traced; the caller just sees that event missing from the reply.
          System.Diagnostics.Trace.WriteLine(e.ToString());
        }
      }

      // With no events, or none recognized, the reply is the empty QueuedEvents element.
      sb.Append("</QueuedEvents>");
      return sb.ToString();      
    }

    [WebMethod (Description="Retrieves current running version of mServer.", EnableSession=false)]
    public string GetVersion()
    {
      return API.Command.getVersion();
    }
    
    [WebMethod (Description="Retrieves current version of mServer on the web.", EnableSession=false)]
    public string GetWebVersion()
    {
      return API.Command.getWebVersion();
    }
    
    [WebMethod (Description="Retrieves flag if newer version of mServer is available on the web.", EnableSession=false)]
    public bool IsNewUpdateAvail()
    {
      return API.Command.IsNewUpdateAvail();
    }

    [WebMethod (Description="Retrieves current reigistered user for this version of mServer.", EnableSession=false)]
    public string GetRegisteredUser()
    {
      return API.Command.GetRegisteredUser();
    }
    
    /// <summary>
    /// Returns nothing, so the caller learns nothing about whether the command succeeded.
    /// </summary>
    [WebMethod (Description="Send an automation request to mServer.", EnableSession=false)]
    public void AutomationCommand( string function, string deviceId )
    {
      API.Command.sendCommand( function, deviceId );
    } // AutomationCommand

    [WebMethod (Description="Send a macro run request to mServer", EnableSession=false)]
    public void RunMacro( string macroId )
    {
      API.Command.loadMacro( macroId );
    } // RunMacro

    [WebMethod (Description="Send a macro pause request to mServer", EnableSession=false)]
    public void PauseMacro( string macroId )
    {
      API.Command.pauseMacro( macroId );
    } // PauseMacro

    [WebMethod (Description="Send a macro stop request to mServer", EnableSession=false)]
    public void StopMacro( string macroId )
    {
      API.Command.stopMacro( macroId );
    } // StopMacro

    [WebMethod (Description="Send start IR learning to mServer for a specific adapter driver.", EnableSession=false)]
    public void IrStartLearning( string deviceID )
    {
      API.Command.StartIrLearning( deviceID );
    } // IrStartLearning

    [WebMethod (Description="Send stop IR learning to mServer for a specific adapter driver.", EnableSession=false)]
    public void IrStopLearning( string deviceID )
    {
      API.Command.StopIrLearning( deviceID );
    } // IrStopLearning

    [WebMethod (Description="Send IR CCF code to a specific IR adapter driver through mServer.", EnableSession=false)]
    public void IrTestCCFCode( string deviceID, string ccfCode )
    {
      API.Command.TestIrCode( deviceID, ccfCode );
    } // IrTestCCFCode

    [WebMethod (Description="Send start device enrollment to mServer for a specific adapter driver.", EnableSession=false)]
    public void BeginEnrollment( string driverName )
    {
      API.Command.BeginDeviceEnrollment( driverName );
    } // BeginEnrollment

    [WebMethod (Description="Send abort device enrollment to mServer for a specific adapter driver.", EnableSession=false)]
    public void AbortEnrollment( string driverName )
    {
      API.Command.AbortDeviceEnrollment( driverName );
    } // AbortEnrollment

    [WebMethod (Description="Send start device unenrollment to mServer for a specific adapter driver.", EnableSession=false)]
    public void BeginUnenrollment( string driverName )
    {
      API.Command.BeginDeviceUnenrollment( driverName );
    } // BeginUnenrollment

    [WebMethod (Description="Send abort device unenrollment to mServer for a specific adapter driver.", EnableSession=false)]
    public void AbortUnenrollment( string driverName )
    {
      API.Command.AbortDeviceUnenrollment( driverName );
    } // AbortUnenrollment

	}
}
