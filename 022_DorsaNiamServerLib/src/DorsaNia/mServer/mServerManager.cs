/*
 * Static facade that runs the automation server as a Windows service or a console process, around
 * one ServiceManager and one LoggingManager held in static fields, plus a singleton that exposes
 * the same state to plug-ins through IServer. StartAutomationManager sets the working folder and
 * starts the logger. It then builds the ServiceManager and runs Initialize, protLoad, protCheck
 * and protUnload on it. The server is marked ready only when that sequence ends in an
 * AuServerException carrying UnlicensedMode; any other outcome disposes the manager. Most
 * accessors forward to the ServiceManager or its DbManager and so need a completed start. The
 * logging helpers drop messages while no logger exists. A separate path reads an XML release feed
 * over HTTP and asks the installed service to update itself when a newer build is published.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib;

namespace DorsaNia.mServer
{
	/// <summary>
	/// Sealed with a private constructor, so the only instance is the static singleton; everything
	/// else is static state shared by the whole process.
	/// </summary>
	public sealed class mServerManager : IServer
	{
		// Constants	---------------------------------------------------------------
		public const string SERVICE_NAME = "mHome Automation Server";
		public const string WEB_SITE_LINK = "http://www.dorsania.com/";
		/// <summary>
		/// Passed to ServiceController.ExecuteCommand in PerformWebUpdate; Windows only accepts
		/// custom service commands in the 128 to 255 range.
		/// </summary>
		public const Int32 APPL_WEBUPDATE_SVC_CMD = 128; // Custom command to server applicaion

		/// <summary>
		/// Read from configuration at start-up with a default of 5; the code checks it against 5
		/// and 10 to decide whether to write extra debug lines.
		/// </summary>
		internal static int _debugLevel;
		/// <summary>
		/// Set by StartAutomationManager to the folder of the running assembly; StartLogger places
		/// its log folder beside this folder's parent, so it must be set before the logger starts.
		/// </summary>
		internal static string _serviceFolder;
		internal static string _xmlFileVer;

		// Singleton	---------------------------------------------------------------
		private static IServer _singleton = new mServerManager();
		/// <summary>
		/// Handed to SrvUtil.mServer once the ServiceManager is built, so plug-ins reach this class
		/// through the IServer interface.
		/// </summary>
		internal static IServer singleton_mServer { get { return _singleton; } }
		private static ServiceManager m_ServiceManager = null;
		/// <summary>
		/// Raised only on the successful start path and cleared first thing in
		/// StopAutomationManager, so automations stop before disposal begins.
		/// </summary>
		private static bool _isReady = false;
		private static LoggingManager m_Logger = null;
		/// <summary>
		/// IntPtr.Zero means console mode; a non-zero handle from the service host makes _isService
		/// true.
		/// </summary>
		private static IntPtr _svcHandle = IntPtr.Zero;
		private mServerManager() { }

		// Accessors	---------------------------------------------------------------
		public static bool _isRunning { get { return _isReady; } }
		internal static bool _isService { get { return _svcHandle != IntPtr.Zero; } }

		/// <summary>
		/// These forwarders dereference m_ServiceManager directly, so they may only be used between
		/// a completed start and the stop.
		/// </summary>
		internal static AbstractAdapterDriver _getAdapter(string uniqueName) { return m_ServiceManager.getAdapter(uniqueName); }
		internal static AbstractAdapterDriver _getAlternateAdapter(AbstractAdapterDriver adapter, string devProtocol) { return m_ServiceManager.getAlternateAdapter(adapter, devProtocol); }
		internal static mSortedList<string, AbstractAdapterDriver> LoadedAdapters { get { return m_ServiceManager.LoadedAdapters; } }
		internal static mSortedList<string, IKnownModule> KnownModules { get { return m_ServiceManager.KnownModules; } }
		internal static mSortedList<string, IProtocol> ProtocolsList { get { return m_ServiceManager.ProtocolsList; } }
		internal static mSortedList<string, IModuleCmdsGrp> ModuleButtons { get { return m_ServiceManager.ModuleButtons; } }
		internal static mSortedList<string, IModuleCondPropGrp> ConditionGroups { get { return m_ServiceManager.ConditionGroups; } }
		internal static mSortedList<string, IModuleFields> ModuleFieldsList { get { return m_ServiceManager.ModuleFieldsList; } }
		internal static IKnownModule _getKnownModule(string uniqueName) { return m_ServiceManager.getKnownModule(uniqueName); }

		/// <summary>
		/// CheckService runs first, so a call before start-up fails with AUSERVER_NOT_STARTED
		/// instead of reaching the database layer.
		/// </summary>
		internal static bool execNonQuery(params string[] sqlStrings) { CheckService(); return DbMgr.execNonQuery(sqlStrings); }
		internal static bool execNonQuery(OleDbConnection oc, params string[] sqlStrings) { CheckService(); return DbMgr.execNonQuery(oc, sqlStrings); }
		internal static bool execNonQuery(OleDbCommand oa, OleDbDataAdapter a, params string[] sqlStrings) { CheckService(); return DbMgr.execNonQuery(oa, a, sqlStrings); }

		private static DbManager DbMgr { get { return m_ServiceManager.OLEConnect; } }

		internal static mSortedList<int, ICommand> CommandsList { get { return DbMgr.CommandsList; } }
		internal static mSortedList<int, Lib.Actions.IAction> ActionsList { get { return DbMgr.ActionsList; } }
		internal static mSortedList<int, AbstractDevice> DevicesList { get { return DbMgr.DevicesList; } }
		internal static mSortedList<int, MacroRecord> MacrosList { get { return DbMgr.MacrosList; } }
		internal static mSortedList<int, Lib.Conditions.ITrigger> TriggersList { get { return DbMgr.TriggersList; } }
		internal static mSortedList<int, Lib.Conditions.ICondition> ConditionsList { get { return DbMgr.ConditionsList; } }
		internal static mSortedList<int, Lib.Db.ZoneRecord> ZonesList { get { return DbMgr.ZonesList; } }
		internal static mSortedList<int, Lib.Db.ConfigGroupRecord> CfgGrpList { get { return DbMgr.ConfigGroups; } }
		internal static mSortedList<string, IConfigItem> ConfigList { get { return DbMgr.ConfigList; } }

		/// <summary>
		/// The list is keyed by the combined group-and-key string that PrepFullKey builds, not by
		/// the bare key.
		/// </summary>
		internal static IConfigItem _getConfigItem(ECfgGroup g, string key) { return ConfigList[Lib.Db.ConfigItemRecord.PrepFullKey(g, key)]; }

		/// <summary>
		/// Protocols without an entry fall back to the common SrvUtil.DELAY_AFTER_DEVICE value.
		/// </summary>
		internal static int AuCmdDelay(string protocol) { return ProtocolsList.ContainsKey(protocol) ? ProtocolsList[protocol].AutomationCmdsDelay : SrvUtil.DELAY_AFTER_DEVICE; }

		internal static OleDbConnection GetDbConnection() { return DbMgr.getConnection(); }
		internal static void DisposeDbConnection(OleDbConnection odbc) { DbMgr.disposeConnection(odbc); }
		
		/// <summary>
		/// Each logging helper checks m_Logger, so messages logged before StartLogger or after
		/// StopLogger are dropped without an error.
		/// </summary>
		internal static void Log(string message, ELogMsgType type) { if (m_Logger != null) m_Logger.AddToLog(message, type); }
		public static void Log(string message) { if (m_Logger != null) m_Logger.AddToLog(message); }
		internal static void LogDbg(string message) { if (m_Logger != null) m_Logger.AddToLog(message, ELogMsgType.DEBUG); }
		internal static void LogErr(string message) { if (m_Logger != null) m_Logger.AddToLog(message, ELogMsgType.ERROR); }
		internal static void LogEx(Exception ex) { if (m_Logger != null) m_Logger.LogException(ex); }
		internal static void LogEx(string msg, Exception ex) { if (m_Logger != null) m_Logger.LogException(msg, ex); }
		/// <summary>
		/// Only delayed-write loggers keep a queue, so flushing is skipped when writes go out at
		/// once.
		/// </summary>
		internal static void FlushLog() { if (m_Logger != null && m_Logger.DelayWrites) m_Logger.ProcessLogQ(); }

		internal static int		GetRemainingDays()			{ CheckService(); return m_ServiceManager.RemainingDays; }
		internal static string	GetRemainingDaysStr()		{ CheckService(); return m_ServiceManager.RemainingDaysStr; }
		internal static void SetRemotingReference(AuServerImpl reference)		{ CheckService(); m_ServiceManager.AuServerInstance = reference; }
		/// <summary>
		/// Null-checked, unlike SetRemotingReference, so it can run during or after shutdown.
		/// </summary>
		internal static void RemoveRemotingReference()							{ if (m_ServiceManager != null) m_ServiceManager.AuServerInstance = null; }

		/// <summary>
		/// Automation is blocked only when no days remain and the device or its zone has a positive
		/// Order; a device with Order 0 in a zone with Order 0 keeps running, while Order 0 in a
		/// zone with Order 2 is blocked.
		/// </summary>
		internal static bool _disableAutomation(AbstractDevice devrec) { return GetRemainingDays() == 0 && (devrec.Order > 0 || ZonesList[devrec.ZoneID].Order > 0); }


		internal static string WebServerURL { get { return m_ServiceManager.WebServerURL; } }

		private static void CheckService() 
		{
			if (m_ServiceManager == null)
				throw new AuServerException(AuServerError.AUSERVER_NOT_STARTED, "Automation server is not started");
		}

		/// <summary>
		/// remdays comes from the exception's ExtraErrorCode: -1 means licensed, 0 means the
		/// evaluation has expired, and any other value is logged as the evaluation days left.
		/// </summary>
		private static void InformUser(Int32 remdays)
		{ 
			switch (remdays)
			{
				case -1 :
					Log("This product is licensed to " + GetRegisteredUser());
					string regKey = GetRemainingDaysStr();
					// The first character marks the state and the rest is the payload: for example
					// ".1234" is logged as License ID 1234, while "x15" logs that activation is
					// due within 15 days.
					if (regKey[0] == '.')
						Log(string.Format("This product is already activated. License ID={0}, Ver={1}.", regKey.Substring(1), GetLicFileVersion()));
					else
						Log("This product must be activated within " + regKey.Substring(1) + " day(s).", ELogMsgType.WARN);
					break;
				case 0 :
					DisplayDemoExpired();
					break;
				default:
					Log("This product is unlicensed.");
					Log("Evaluation period for mServer will expire in " + remdays + " day(s).", ELogMsgType.WARN);
					break;
			}
		}

		/// <summary>
		/// Returns the default when the key is missing, empty, or reading the settings throws; the
		/// exception is swallowed because the logger may not exist yet.
		/// </summary>
		internal static string GetConfigString(string configStr, string defaultStr)
		{
			try
			{
				string val = ConfigurationManager.AppSettings[configStr];
				if (!string.IsNullOrEmpty(val))
					return val;
			}
			catch { } // Logger was not ready yet ...
			return defaultStr;
		}

		internal static int SendActivationKey(string activationKey) {	return m_ServiceManager.SendActivationKey(activationKey);	}

		internal static void DisplayDemoExpired()
		{
			LogErr("Evaluation period for this product has expired.\n\tPlease register your copy if you have a purchased license, or contact \n\tEmbedded Automation (http://www.dorsania.com/) to purchase a licensed copy.");
		}

		/// <summary>
		/// A result of 0 means success; other codes pass back to the caller unchanged and without a
		/// log line.
		/// </summary>
		internal static int ApplyWebActivation() 
		{ 
			int res = m_ServiceManager.ApplyWebActivation(); 
			if (res == 0)
				Log("Web activation was successfull");
			return res; 
		}
		internal static int ApplyWebDeactivation() 
		{ 
			int res = m_ServiceManager.ApplyWebDeactivation(); 
			if (res == 0)
				Log("Web deactivation was successfull"); 
			return res; 
		}

		internal static string GetActivationString() { return m_ServiceManager.GetActivationString(); }

		/// <summary>
		/// This overload sends a fixed bulk-change message.
		/// </summary>
		internal static void _notifyClients(AuServerEventReason reason) { m_ServiceManager.NotifyClients(reason, "<msg>bulk change</msg>\n"); }
		/// <summary>
		/// Null-checked so device code can raise notifications while the server is starting or
		/// stopping.
		/// </summary>
		internal static void _notifyClients(AuServerEventReason reason, string xmlMsg) { if (m_ServiceManager != null) m_ServiceManager.NotifyClients(reason, xmlMsg);  }
		internal static string GetRegisteredUser() { return m_ServiceManager.GetRegisteredUser(); }
		internal static int GetLicFileVersion() { return m_ServiceManager.GetLicFileVersion(); }

		internal static int AddConfigGroup(string title, string description, bool visible)
		{
			return m_ServiceManager.AddConfigGroup(title, description, visible);
		}
		internal static int AddConfigItem(int groupId, char accessRight, char dataType, string title, string key, string val, string description, string selectList)
		{
			return m_ServiceManager.AddConfigItem(groupId, accessRight, dataType, title, key, val, description, selectList);
		}
		
		internal static bool SetConfigItemValue(int groupId, string key, string val, bool clientRequest)
		{
			return m_ServiceManager.SetConfigItemValue(groupId, key, val, clientRequest);
		}

		public static Version GetVersion() { return Assembly.GetExecutingAssembly().GetName().Version; }

		/// <summary>
		/// Returns the build part of the file's version resource, or 0 when the file does not
		/// exist.
		/// </summary>
		public static int GetFileBuildNumber(string fileName)
		{
			FileInfo fi = new FileInfo(fileName);	// Main executable file
			if (fi.Exists)
			{
				FileVersionInfo fv = FileVersionInfo.GetVersionInfo(fi.FullName);
				return fv.FileBuildPart;
			}
			return 0;			
		}

		public static int GetAppBuildNumber()
		{
			return GetFileBuildNumber(Assembly.GetExecutingAssembly().Location);
		}

		/// <summary>
		/// Treats the build number as a day count from the start of 2000, so build 100 gives a date
		/// 100 days after that base.
		/// </summary>
		private static DateTime GetAppBuildDate()
		{
			return new DateTime(2000, 1, 1) + TimeSpan.FromDays(GetAppBuildNumber());
		}

		// Software Update (Web Update) Convenience Methods --------------------------------------------
		public struct SAppWebVersion { public Version Ver; public UInt16 BuildNum; public string File;}
		
		private static SAppWebVersion _webVerInfo;

		private static void InitWebUpdateInfo() 
		{ 
			_webVerInfo = new SAppWebVersion();
			_webVerInfo.Ver = new Version(0, 0, 0, 0);
			_webVerInfo.BuildNum =0;
			_webVerInfo.File = string.Empty;
		}
		/// <summary>
		/// Downloads the release XML into memory and reads version, build and file from the
		/// /mControl root; it resets _webVerInfo first so stale data never survives a new check.
		/// </summary>
		private static void GetWebUpdateInfo() // Get update information from the Web
		{
			InitWebUpdateInfo();
			try
			{
				// {0} in the address template is replaced by the runtime's major.minor version, so
				// each framework line has its own feed.
				string str = string.Format(GetConfigString("mAuServer.WebUpdateURL", "http://www.dorsania.com/mcontrol//net-{0}/mControlRelInf.xml"), 
												Environment.Version.ToString(2));
				if (_debugLevel >= 5)
					LogDbg("Checking update from: " + str);
				HttpWebRequest myRequest = (HttpWebRequest)HttpWebRequest.Create(str);
				HttpWebResponse myResponse = (HttpWebResponse)myRequest.GetResponse();
				Stream fl = myResponse.GetResponseStream();
				MemoryStream mem = new MemoryStream();

				int numBytesRead; 
				int totalBytesRead = 0;
				byte[] bbuf = new byte[1024];
 
				// Read the response into a Stream object.
				while((numBytesRead = fl.Read(bbuf, 0, bbuf.Length))>0)
				{
					mem.Write(bbuf, 0, numBytesRead);
					totalBytesRead += numBytesRead;
				}
				if (totalBytesRead > 0)
				{
					XmlDocument doc = new XmlDocument();
					// Without a resolver the parser does not fetch external DTDs or entities named
					// by the downloaded XML.
					doc.XmlResolver = null;
					// GetBuffer can return more bytes than were written, so the decoded length is
					// bounded by mem.Length.
					string xbuf = Encoding.UTF8.GetString(mem.GetBuffer(), 0, (int)mem.Length);
					doc.LoadXml(xbuf);
					XPathNavigator xn = doc.CreateNavigator();

					// Build and file are read only when a non-empty version element exists;
					// otherwise all fields keep their reset values.
					XPathNodeIterator xitr = xn.Select("/mControl/version");
					if (xitr.MoveNext())
					{
						string s = xitr.Current.Value;
						if (!string.IsNullOrEmpty(s))
						{
							// A malformed version or a build above 65535 throws; the catch below
							// logs it, and fields set before the failure keep their new values.
							_webVerInfo.Ver = new Version(s);
							xitr = xn.Select("/mControl/build");
							if (xitr.MoveNext())
								_webVerInfo.BuildNum = Convert.ToUInt16(xitr.Current.Value);
							xitr = xn.Select("/mControl/file");
							if (xitr.MoveNext())
								_webVerInfo.File = xitr.Current.Value;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// All download and parse failures end here, so callers never see an exception from
				// the update check.
				LogEx("Error getting update version from the web.", ex);
			}
		}
		internal static Version GetWebVersion() { return _webVerInfo.Ver; }

		internal static bool IsNewUpdateAvail()
		{
			GetWebUpdateInfo();
			Version appVer = GetVersion();
			Version webVer = GetWebVersion();
			int cmpvalue = webVer.CompareTo(appVer);
			if (cmpvalue == 0)
				return _webVerInfo.BuildNum > GetAppBuildNumber();
			return cmpvalue > 0;
		}

		/// <summary>
		/// Sends the custom update command to the installed service by its display name; any
		/// service-control failure is logged and not rethrown.
		/// </summary>
		internal static void PerformWebUpdate() // Perfom web update on the Automation Server service 
		{ 
			if (IsNewUpdateAvail())
			{
				try
				{
					ServiceController sc = new ServiceController(SERVICE_NAME);
					// Reading DisplayName throws when no such service is installed, which the
					// catch below logs.
					if (sc != null && sc.DisplayName.Length > 0)
					{
						sc.ExecuteCommand(APPL_WEBUPDATE_SVC_CMD);
					} 
				}
				catch (Exception x)
				{
					LogEx(x);
				}
			}
		}
		// ----------------------

		internal static void MessageFromClient(AuServerEventMsg msg)
		{
			// Level 5 or higher logs each client message before it is forwarded.
			if (_debugLevel >= 5)
				Log("Message from client: " + msg.ToString(), ELogMsgType.DEBUG);
			m_ServiceManager.MessageFromClient(msg);
		}

		internal static IEnumerator<AbstractDevice> _getDevicesEnumerator() { return DevicesList.Values.GetEnumerator(); }
		internal static IEnumerator<AbstractDevice> _getDevicesEnumerator(AbstractAdapterDriver driver) 
		{ return new DeviceEnumerator(driver, DevicesList); }
		internal static ICommand _getCommandItem(Int32 cmdId)			{ return CommandsList[cmdId]; }

		/// <summary>
		/// Brings the server up once per process. The ready flag is set only in the UnlicensedMode
		/// branch below. Other AuServerExceptions dispose the manager and rethrow, and a normal
		/// return from protCheck disposes the manager and stops the logger.
		/// </summary>
		public static void StartAutomationManager(IntPtr svcHandle, string assemblyPath)
		{
			// A second call while a manager exists returns at once.
			if (m_ServiceManager != null) return;	// Already started for service use
			
			_svcHandle = svcHandle;
			FileInfo svcExec = new FileInfo(assemblyPath);
			// Changing the current directory lets relative paths resolve beside the assembly;
			// _serviceFolder must be set before StartLogger uses it.
			Environment.CurrentDirectory = _serviceFolder = svcExec.DirectoryName;

			// The logger starts before anything else so that later start-up failures can be
			// recorded.
			StartLogger();
			
			Log("Initialising mServer...");
			try
			{
				_debugLevel = Convert.ToInt32(GetConfigString("mAuServer.DebugLevel", "5"));
				try
				{
					m_ServiceManager = new ServiceManager(assemblyPath, svcHandle);
					Api.SrvUtil.mServer = singleton_mServer;
				}
				catch (IOException)
				{ 
					// An IOException from the constructor is taken to mean another instance is
					// running; the console message is printed only in console mode, and the
					// exception still propagates.
					if (svcHandle == IntPtr.Zero)
						Console.WriteLine("Another copy of mServer is already running");
					throw; 
				}
				Log(string.Format("Running Application: '{0}'.", assemblyPath));
				LogDbg("Operating System version: " + Environment.OSVersion.Version.ToString(3));
				LogDbg(".NET framework version: " + Environment.Version);
				LogDbg("Current user: " + Environment.UserName);
				LogDbg("Machine name: " + Environment.MachineName);
				LogDbg("Server IP: " + ApiUtil.MachineIP);
				// Initialize must run before protLoad, and protUnload runs in a finally so it
				// follows protCheck even when protCheck throws.
				m_ServiceManager.Initialize();
				m_ServiceManager.protLoad(true);
				try
				{
					m_ServiceManager.protCheck();
				}
				finally
				{
					m_ServiceManager.protUnload();
				}
			}
			catch (AuServerException x)
			{
				// UnlicensedMode is the path where start-up completes: it reports the licence
				// state, logs the banner, sets the ready flag, then starts the adapter drivers.
				if (x.ErrorCode == AuServerError.UnlicensedMode)
				{
					InformUser(x.ExtraErrorCode);
					Log(String.Format("mServer version {0}, build #{1} ({2:dd-MMM-yyyy}) started in {3} mode and is ready.",
								GetVersion(), GetAppBuildNumber(), GetAppBuildDate(),
								svcHandle != IntPtr.Zero ? "service" : "console"));
					InitWebUpdateInfo();
					_isReady = true;
					// Adapter drivers start only after _isReady is true, so they see a running
					// server.
					m_ServiceManager.InitAdapterDrivers();
					return;
				}
				else
				{
					// Other errors dispose the manager and clear the reference before rethrowing;
					// the logger is left running.
					if(m_ServiceManager != null)
					{
						LogEx("A critical error occured during starting mServer; therefore, it will be shut down.", x);
						try { m_ServiceManager.Dispose(); } catch { }
						m_ServiceManager = null;
					}
					throw;
				}
			} 
			// Reached when protCheck returns without an exception; the manager is disposed and the
			// logger stopped, so the server is not left running.
			if(m_ServiceManager != null)
			{
				try
				{
					try { m_ServiceManager.Dispose(); } catch { }
				}
				finally
				{
					StopLogger();
				}
				m_ServiceManager = null;
			}
			return;
		}

		/// <summary>
		/// Stops the server if a manager exists and stops the logger in a finally, even when
		/// Dispose throws.
		/// </summary>
		public static void StopAutomationManager()
		{
			if (m_ServiceManager != null)
			{
				Log("mServer started shutting-down.");
				// Service may be stopped before being started completely by user !
				Int64 curr = ApiUtil.ElapsedMilliseconds;
				// Waits up to 500 ms, in 100 ms sleeps, for a start that is still under way before
				// tearing down.
				while (!_isReady && ApiUtil.ElapsedMilliseconds - curr < 500L)
					Thread.Sleep(100);
				_isReady = false; // Cease automations immediately
					
				try
				{
					// Both references are cleared whether Dispose succeeds or throws, so a later
					// start can begin afresh; a Dispose exception is rethrown after clearing.
					try
					{
						m_ServiceManager.Dispose();
						m_ServiceManager = null;
						_svcHandle = IntPtr.Zero;
					}
					catch 
					{
						m_ServiceManager = null;
						_svcHandle = IntPtr.Zero;
						throw; 
					}
				}
				finally
				{
					StopLogger();
				}
			}
		}

		/// <summary>
		/// Builds the log base path from the parent of the service folder: a service folder X\bin
		/// gives X\logs\mControl, and the logs folder is created when absent.
		/// </summary>
		private static void StartLogger()
		{
			DirectoryInfo di = new DirectoryInfo(_serviceFolder);
			string path = Path.Combine(di.Parent.FullName, "logs");
			DirectoryInfo indi = new DirectoryInfo(path);
			if (!indi.Exists) indi.Create();
			path = Path.Combine(indi.FullName, "mControl");
			// The default filter is the name of an ELogMsgType value, upper-cased like a
			// configured value would be.
			string flt			= GetConfigString("mAuServer.LogFilter", ((ELogMsgType) 32830).ToString()).ToUpper();
			// Defaults are 512 KB per log file with 10 files kept; a non-numeric setting throws
			// from Convert.ToInt32.
			Int32 fileMaxSizeInKB = Convert.ToInt32(GetConfigString("mAuServer.LogFileSize", "512"));
			Int32 keepCount = Convert.ToInt32(GetConfigString("mAuServer.LogFilesCount", "10"));
			Int32 logBufSize;
			// TryParse leaves logBufSize at 0 for bad input instead of throwing.
			Int32.TryParse(GetConfigString("mAuServer.LogBufSize", "0"), out logBufSize);
			m_Logger = new LoggingManager(path, flt,  
												fileMaxSizeInKB, 
												keepCount, 
												logBufSize,
												_svcHandle == IntPtr.Zero);
			// Boolean.Parse accepts only true or false in any letter case, and throws on anything
			// else.
			m_Logger.DelayWrites = Boolean.Parse(GetConfigString("mAuServer.LogDelayed", "true"));
		}
		/// <summary>
		/// Writes a closing line before disposing and nulls the field, so repeat calls do nothing.
		/// </summary>
		private static void StopLogger()
		{
			if (m_Logger != null)
			{
				m_Logger.AddToLog("Shutdown complete. Exiting.");
				m_Logger.Dispose();
				m_Logger = null;
			}
		}

		// IServer Implementation	---------------------------------------------------------------
		public bool				IsService	{ get { return _isService; } }
		/// <summary>
		/// These IServer members return the same static state the rest of the server uses.
		/// </summary>
		public bool				IsRunning	{ get { return _isRunning; } }
		public Int32			DebugLevel	{ get { return _debugLevel; } }
		public string			ServiceFolder { get { return _serviceFolder; } }

		public IEnumerator<AbstractDevice> GetDevicesEnumerator(AbstractAdapterDriver driver) 
		{ return _getDevicesEnumerator(driver); }

		/// <summary>
		/// Linear scan over every device; returns null when no ID matches.
		/// </summary>
		internal static AbstractDevice _getDeviceById(Int32 deviceId)
		{
			IEnumerator<AbstractDevice> ed = _getDevicesEnumerator();
			while (ed.MoveNext())
			{
				AbstractDevice rtd = ed.Current;
				if (rtd.ID == deviceId)
					return rtd;
			}
			return null;
		}
		/// <summary>
		/// Uses ordinal, case-sensitive string equality on the address and returns the first match
		/// or null.
		/// </summary>
		internal static AbstractDevice _getDeviceByAddres(string address)
		{
			IEnumerator<AbstractDevice> ed = _getDevicesEnumerator();
			while (ed.MoveNext())
			{
				if (ed.Current.Address == address)
					return ed.Current;
			}
			return null;
		}
		
		/// <summary>
		/// Same search as the static version but limited to devices yielded by the driver's
		/// DeviceEnumerator.
		/// </summary>
		public AbstractDevice GetDeviceById(AbstractAdapterDriver driver, Int32 deviceId)
		{
			IEnumerator<AbstractDevice> ed = GetDevicesEnumerator(driver);
			while (ed.MoveNext())
			{
				if (ed.Current.ID == deviceId)
					return ed.Current;
			}
			return null;
		}
		public AbstractDevice GetDeviceByAddres(AbstractAdapterDriver driver, string address)
		{
			IEnumerator<AbstractDevice> ed = GetDevicesEnumerator(driver);
			while (ed.MoveNext())
			{
				if (ed.Current.Address == address)
					return ed.Current;
			}
			return null;
		}
		/// <summary>
		/// Address and protocol are compared without regard to case, unlike GetDeviceByAddres which
		/// uses exact equality.
		/// </summary>
		public AbstractDevice GetDeviceByAddresAndProtocol(AbstractAdapterDriver driver, string address, string dprotocol)
		{
			IEnumerator<AbstractDevice> ed = GetDevicesEnumerator(driver);
			while (ed.MoveNext())
			{
				AbstractDevice rtd = ed.Current;
				if (string.Compare(rtd.Address, address, true) == 0 && string.Compare(rtd.DProtocol, dprotocol, true) == 0)
					return rtd;
			}
			return null;
		}
		
		/// <summary>
		/// Falls back to the adapter with an empty name when adapterName is not found. The driver
		/// gets the first chance to build the device. If it returns null, a generic record is
		/// chosen by the module class: thermostat, alarm system, or a plain DeviceRecord.
		/// </summary>
		internal static AbstractDevice _createDeviceForModule(string adapterName, string moduleName)
		{
			AbstractAdapterDriver driver = _getAdapter(adapterName);
			// Create device with actual object instance -----------
			if (driver == null) driver = _getAdapter(string.Empty); //  Try mServer driver
			AbstractDevice device = null;
			IKnownModule km = _getKnownModule(moduleName);
			device = driver.CreateDeviceForModule(km);
			if (device == null)
			{
				if (km.ModuleClass == EModuleClass.THERMOSTAT)
					device = new Lib.Db.ThermostatRecord(driver, km);
				else if (km.ModuleClass == EModuleClass.ALARMSYS)
					device = new Lib.Db.GenericAlarmDevice(driver, km);
				else 
					device = new Lib.Db.DeviceRecord(driver, km);
			}
			// Level 10 or higher logs which plug-in and version supplied each created device.
			if (_debugLevel >= 10)
				LogDbg(String.Format("Loaded device driver: {0}, Version: {1} for device type [{2}]", device.PluginName, device.PluginVersion.ToString(3), moduleName));
			return device as AbstractDevice;
		}

		/// <summary>
		/// Looks the driver up again by its plug-in name, so the same fallback rules apply as for
		/// internal callers.
		/// </summary>
		public AbstractDevice CreateDeviceForModule(Api.AbstractAdapterDriver driver, string moduleName) { return _createDeviceForModule(driver.PluginName, moduleName); }

		public Api.IModuleFields GetModuleFields(string moduleName) { return GetModuleFields(KnownModules[moduleName]); }

		/// <summary>
		/// Returns null unless the module exists, names a field group and that group has been
		/// loaded.
		/// </summary>
		internal static IModuleFields _getModuleFields(IKnownModule module)
		{
			if (module != null && module.FieldsGrpName.Length > 0 && ModuleFieldsList.ContainsKey(module.FieldsGrpName))
				return ModuleFieldsList[module.FieldsGrpName];
			return null;
		}

		public Api.IModuleFields GetModuleFields(Api.IKnownModule module) { return _getModuleFields(module); }
		public Api.ICommand GetCommandItem(Int32 cmdId)			{ return _getCommandItem(cmdId); }

		public void InsertDeviceInSystem(AbstractDevice device)
		{
			if (device != null)
				Lib.Command.InsertDeviceInSystem(device);
		}
		public void RemoveDeviceFromSystem(AbstractDevice device)
		{
			if (device != null)
				Lib.Command.RemoveDeviceFromSystem(device);
		}

		public Int32 GetAutomationCmdDelay(string protocol) { return AuCmdDelay(protocol); }

		public void NotifyClients(AuServerEventReason reason, string msg) 
		{
			// Plug-in text goes through SrvUtil.GetValidXmlText and is wrapped in an adapter-msg
			// element before it joins the client notification XML.
			_notifyClients(reason, string.Format("\t<{0}>{1}</{0}>\n", "adapter-msg", SrvUtil.GetValidXmlText(msg)));
		}

		public string AppVersion { get { return GetVersion().ToString(); } }
		public Int32 AppBuildNumber { get { return GetAppBuildNumber(); } }
		/// <summary>
		/// The instance name is the INSTANCE_NAME item of the Preferences group.
		/// </summary>
		internal static string GetInstanceName() { IConfigItem ci = _getConfigItem(ECfgGroup.Preferences, "INSTANCE_NAME"); return ci.Value; }
		public string UniqueName { get { return GetInstanceName(); } }
		public void LogInfo(string message) { Log(message, ELogMsgType.INFO); }
		public void LogDebug(string message) { Log(message, ELogMsgType.DEBUG); }
		public void LogWarning(string message) { Log(message, ELogMsgType.WARN); }
		public void LogError(string message) { Log(message, ELogMsgType.ERROR); }
		public void LogException(Exception ex) { LogEx(ex); }
		public void LogException(string msg, System.Exception ex) { LogEx(msg, ex); }

		/// <summary>
		/// Items with Master access are reported as absent, so plug-ins read only the other
		/// configuration items.
		/// </summary>
		public Api.IConfigItem GetConfigItem(ECfgGroup g, string key) { IConfigItem ci = _getConfigItem(g, key); return ci != null && ci.Access == ECfgItemAccess.Master ? null : ci; }
		/// <summary>
		/// The enum values are cast to int and char to reuse the internal overload, which takes the
		/// access right and data type as char codes.
		/// </summary>
		public Int32 AddConfigItem(ECfgGroup group, ECfgItemAccess accessRight, ECfgItemType dataType, string title, string key, string val, string description, string selectList)
		{ return AddConfigItem((Int32) group, (char) accessRight, (char) dataType, title, key, val, description, selectList); }
	}
}
