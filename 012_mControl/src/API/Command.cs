/*
 * Exposes a remote automation server, reached over .NET Remoting, as static calls for the web
 * pages, and renders XSLT views. GetIAuServer connects lazily: it configures remoting from the
 * web.config path that PhysicalAppPath must set first, then tries each registered client URL until
 * a proxy answers. It routes the server's broadcasts through a BroadcastEventWrapper into
 * BroadcastMessage. BroadcastMessage queues events for getQueuedEvents and marks the cached
 * JavaScript data stale for craftDataJS; on a server-down event it drops the proxy and channels so
 * the next call reconnects. The forwarding methods call GetIAuServer first and return a fixed
 * default only when it reports false; when no endpoint can be reached it throws instead.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using System.Text;
using System.Web;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;
using System.Threading;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;

namespace API
{
	/// <summary>
	/// Summary description for Command.
	/// </summary>
	/// 
	[Serializable]
	public partial class Command
	{
		/// <summary>
		/// Remains null until PhysicalAppPath is assigned.
		/// </summary>
		private static string m_configFile=null;  // the xml file containing .net remoting client configuration

		/// <summary>
		/// Age window for getQueuedEvents: an event is returned only while now minus its EventTime
		/// is at most this span, so an event 1000 ms old is kept and one 2000 ms old is dropped.
		/// </summary>
		private const int LAST_EVENTS2KEEP=1500; // milliseconds
		public static string viewzones_data_js;
		/// <summary>
		/// Set by BroadcastMessage and the activation calls, cleared by craftDataJS after a
		/// refetch; it starts true so the first render fetches the data set.
		/// </summary>
		public static bool _mustGetJs=true;

		public static string config_data_js;
		#region .NET Remoting

		/// <summary>
		/// Backing delegate for the MessageArrived event below; the accessors are synchronized,
		/// which for static members locks on the type, so concurrent subscribers do not lose each
		/// other's handlers.
		/// </summary>
		private static MessageArrivedHandler _messageArrived;

		/// <summary>
		/// Runs once per application domain, so the unhandled-exception handler is subscribed once
		/// no matter how many pages use the class.
		/// </summary>
		static Command()
		{
			viewzones_data_js=String.Empty;
			config_data_js=String.Empty;
			AppDomain.CurrentDomain.UnhandledException+=new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
		}

		public static event MessageArrivedHandler MessageArrived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_messageArrived += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_messageArrived -= value;
			}
		}
		/// <summary>
		/// Receives the server's remote event and raises MessageArrivedLocally, which is wired to
		/// BroadcastMessage once a connection succeeds.
		/// </summary>
		private static BroadcastEventWrapper _evRepeater=null;
		/// <summary>
		/// True until AttachListener subscribes successfully, and set again by a server-down event
		/// or a failed subscription.
		/// </summary>
		static bool _bServerDown=true;
		public static int events_count=0;
		/// <summary>
		/// Shared by BroadcastMessage and getQueuedEvents; both touch it only inside a lock on its
		/// SyncRoot.
		/// </summary>
		static Queue _eventsQ=new Queue(16);

		/// <summary>
		/// Set-only; for a value of C:\site it stores C:\site\web.config, then throws
		/// FileNotFoundException if that file is absent, leaving the path stored anyway.
		/// </summary>
		public static string PhysicalAppPath
		{
			set
			{
				m_configFile  = System.IO.Path.Combine(value, "web.config");
				System.IO.FileInfo fi = new System.IO.FileInfo(m_configFile);
				if(fi.Exists == false)
				{
					throw new System.IO.FileNotFoundException(string
						.Format("Config file {0} is not found.", m_configFile));
				}
			}
		}


		static IAuServerExt _auServer=null;
		/// <summary>
		/// Returns true or throws; it builds a new proxy only when _auServer is null, and otherwise
		/// just re-subscribes the listener if the previous subscription was lost.
		/// </summary>
		static bool GetIAuServer()
		{
			if(_auServer == null)
			{
				try
				{
					// Channels from an earlier connection are removed first so that configuring
					// again does not register a channel that already exists.
					UnregisterRemotingChannels();
					RemotingConfiguration.Configure(m_configFile);
				}
				catch(RemotingException)
				{
					// Fallback when the config file cannot be applied: a TCP channel on port 0,
					// which lets the system pick a free local port, plus a client entry at a fixed
					// local URL. If this also fails, the error is ignored and whatever entries are
					// registered are tried.
					try
					{
						TcpChannel channelTCP = new TcpChannel(0);
						ChannelServices.RegisterChannel(channelTCP);
		
						WellKnownClientTypeEntry _svrEntry=new WellKnownClientTypeEntry(
							typeof(IAuServerExt),
							"tcp://localhost:29992/mAuServerURI"
							);
		
						RemotingConfiguration.RegisterWellKnownClientType(_svrEntry);
					}
					catch(RemotingException){}

				}
				
				// Each registered URL is tried in order and added to the message text in case
				// every one fails.
				WellKnownClientTypeEntry[]  wkEntries=
					RemotingConfiguration.GetRegisteredWellKnownClientTypes();
				StringBuilder _categories = new StringBuilder("using Channels:\n");
				
				foreach(WellKnownClientTypeEntry entry in wkEntries)
				{
					_categories.AppendFormat("\t{0}\n", entry.ObjectUrl);
					try
					{
						_auServer = (IAuServerExt)Activator.GetObject(
							typeof(DorsaNia.mServer.Api.IAuServerExt), 
							entry.ObjectUrl);
						
						if(_auServer == null)
						{
							continue;
						}
						int _retries=3;
						System.Net.IPHostEntry IPHost = System.Net.Dns.Resolve(System.Environment.MachineName);
						System.Net.IPAddress _hostAddress = IPHost.AddressList[0];

						string _ping = string.Format("({0}) {1}", "mControl Web Client - " + AppDomain.GetCurrentThreadId(), PingMachineName);
					

						// With three retries this pings at most four times, with 100 ms pauses
						// between attempts. The endpoint is kept even if no ping returns true;
						// only an exception from GetObject, the DNS lookup or Ping moves on to the
						// next entry.
						while(_auServer.Ping(_ping) == false && _retries-- > 0)
						{
							Thread.Sleep(100);
						}
					}
						catch(System.Exception)
						{
							_auServer = null;
							continue;
						}
					break;
				}



				// Reached when every entry failed or none were registered; the collected URL list
				// goes into the exception text.
				if(_auServer == null)
				{
					_bServerDown=true;
					throw new ApplicationException(	
						"Couldn't create a remoting connection with mServer " +
						_categories.ToString()
						);
				}
				// A new wrapper is created per connection and hooked to BroadcastMessage before
				// AttachListener subscribes it to the server.
				Thread.Sleep(250);
				_evRepeater = new BroadcastEventWrapper();
				_evRepeater.MessageArrivedLocally+=new MessageArrivedHandler(BroadcastMessage);
				AttachListener();
			} // end if null
			else
			{
				if(_bServerDown)
					AttachListener();

			}

			return _auServer != null;

		}
		/// <summary>
		/// On failure the proxy is cleared and the exception rethrown, so the caller sees the error
		/// and the next GetIAuServer call rebuilds the connection from scratch.
		/// </summary>
		static private void AttachListener()
		{
			try
			{
				// add event handler for BroadcastMessage
				_auServer.MessageArrived += new MessageArrivedHandler(_evRepeater.LocallyHandleMessageArrived);
				_bServerDown=false;
			}
			catch(System.Exception)
			{
				_auServer=null;
				_bServerDown=true;
				throw;
			}

		}
		
		/// <summary>
		/// Errors while unregistering are swallowed, so channels not yet removed stay registered.
		/// </summary>
		static private void UnregisterRemotingChannels()
		{
			try
			{
				System.Collections.IEnumerator enm = System.Runtime.Remoting.Channels.ChannelServices.RegisteredChannels.GetEnumerator();
				while (enm.MoveNext())
				{
					System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel((IChannel)enm.Current);
				}

			}
			catch
			{return;}
		}
		/// <summary>
		/// Called for every server broadcast; setting _mustGetJs makes the next craftDataJS refetch
		/// the data set, since the event may have changed it.
		/// </summary>
		public static void BroadcastMessage(AuServerEventMsg args)
		{
			// queue it for the client
			_mustGetJs=true;
			lock(_eventsQ.SyncRoot)
			{
				_eventsQ.Enqueue(args);
				events_count=_eventsQ.Count;
				System.Threading.Interlocked.Exchange(ref events_count, _eventsQ.Count);
			}

			// On server shutdown the subscription is removed, ignoring errors because the server
			// may already be unreachable. The proxy and channels are then discarded so the next
			// call performs a full reconnect.
			if(args.Reason==AuServerEventReason.AuSrvDown)
			{
				_bServerDown=true;
				try
				{
					_auServer.MessageArrived-=
						new MessageArrivedHandler(_evRepeater.LocallyHandleMessageArrived);
				}
				catch
				{}
				_auServer=null;
				UnregisterRemotingChannels();
			}

			MessageArrivedHandler sink = _messageArrived;

		}

		/// <summary>
		/// Drains the queue, keeps only events younger than LAST_EVENTS2KEEP and puts them back, so
		/// an event is returned to every poll within that window and then disappears. The returned
		/// list is the same set left in the queue.
		/// </summary>
		public static ArrayList getQueuedEvents()
		{
			lock(_eventsQ.SyncRoot)
			{
				TimeSpan keepSpan = TimeSpan.FromMilliseconds(LAST_EVENTS2KEEP);
				DateTime now = DateTime.Now;
				ArrayList recent = new ArrayList(_eventsQ.Count);
				while(_eventsQ.Count > 0)
				{
					AuServerEventMsg ev = (AuServerEventMsg)_eventsQ.Dequeue();
					if(now - ev.EventTime <= keepSpan)
					{
						recent.Add(ev);
					}
				}
				foreach(object ev in recent)
				{
					if(ev != null)
					{
						_eventsQ.Enqueue(ev);
					}
				}
				return recent;
			}
		}

		/// <summary>
		/// Machine name plus the first address resolved for it, sent with each ping to identify
		/// this client; a name that resolves to no address makes the indexer throw.
		/// </summary>
		private static string PingMachineName
		{
			get
			{
				System.Net.IPHostEntry IPHost = System.Net.Dns.Resolve(System.Environment.MachineName);
				System.Net.IPAddress address = IPHost.AddressList[0];
				return System.Environment.MachineName + " - " + address;
			}
		}
		#endregion

		/// <summary>
		/// Unlike the other forwarders, any failure, including a failed connection, is swallowed
		/// and reported as false.
		/// </summary>
		public static bool Ping()
		{
			try
			{
				if(GetIAuServer())
				{
					return _auServer.Ping(PingMachineName);
				}
			}
			catch
			{}
			return false;
		}

		public static string getVersion()
		{
			if(GetIAuServer())
			{
				return _auServer.GetVersion();
			}
			return string.Empty;
		}

		public static string getWebVersion()
		{
			if(GetIAuServer())
			{
				return _auServer.GetWebVersion();
			}
			return string.Empty;
		}

		public static bool IsNewUpdateAvail()
		{
			return GetIAuServer() && _auServer.IsNewUpdateAvail();
		}

		public static void PerformWebUpdate()
		{
			if(GetIAuServer())
			{
				_auServer.PerformWebUpdate();
			}
		}

		/// <summary>
		/// Always refetches, unlike craftDataJS, which refetches only when _mustGetJs is set.
		/// </summary>
		public static void craftConfigJS()
		{
			if(GetIAuServer())
			{
				config_data_js = _auServer.GetJsConfigSet();
			}
		}

		/// <summary>
		/// Skips the remote call while the cached string is current; if GetIAuServer throws, the
		/// cache and the flag stay unchanged.
		/// </summary>
		public static void craftDataJS()
		{
			if(_mustGetJs && GetIAuServer())
			{
				viewzones_data_js = _auServer.GetJsDataSet();
				_mustGetJs = false;
			}
		}

		public static string getXmlData()
		{
			if(GetIAuServer())
			{
				return _auServer.GetXmlDataSet();
			}
			return string.Empty;
		}

		public static bool SetConfigItemValue(string group, string key, string val)
		{
			return GetIAuServer() && _auServer.SetConfigItemValue(group, key, val);
		}

		public static void sendCommand(string function, string deviceId)
		{
			if(GetIAuServer())
			{
				_auServer.SendCommand(function, deviceId);
			}
		}

		public static void saveAction(string actionIdStr, string type, string macro, string command)
		{
			if(GetIAuServer())
			{
				_auServer.SaveAction(actionIdStr, type, macro, command);
			}
		}

		public static void saveActionCommand(string cmdId, string name, char isType, string typeName, string command)
		{
			if(GetIAuServer())
			{
				_auServer.SaveCommand(cmdId, name, isType, typeName, command);
			}
		}

		public static void saveDevice(string devIdStr, string name, string address, string module, string image, string zone, string adapter, string protocol, string adapterProtocol, string notify, string options)
		{
			if(GetIAuServer())
			{
				_auServer.SaveDevice(devIdStr, name, address, module, image, zone, adapter, protocol, adapterProtocol, notify, options);
			}
		}

		public static void moveDeviceToNewZone(string devIdStr, string newZoneIdStr)
		{
			if(GetIAuServer())
			{
				_auServer.MoveDeviceToNewZone(devIdStr, newZoneIdStr);
			}
		}

		public static void saveActionOrder(string actionid, string enab, string actionorder, string macIdStr)
		{
			if(GetIAuServer())
			{
				_auServer.SaveActionOrder(actionid, enab, actionorder, macIdStr);
			}
		}

		public static bool saveDeviceOrder(string str, string zone)
		{
			return GetIAuServer() && _auServer.SaveDeviceOrder(str, zone);
		}

		/// <summary>
		/// Returns 0 when GetIAuServer reports false, otherwise the server's value.
		/// </summary>
		public static int saveMacro(string macroIdStr, string zone, string name, string image, bool manual)
		{
			int macroId = 0;
			if(GetIAuServer())
			{
				macroId = _auServer.SaveMacro(macroIdStr, zone, name, image, manual);
			}
			return macroId;
		}

		public static void saveMacroEnab(string enab, string macro, string order)
		{
			if(GetIAuServer())
			{
				_auServer.SaveMacroEnab(enab, macro, order);
			}
		}

		public static void saveTrigger(string trigIdStr, string macroIdStr, string trigType, string trigData)
		{
			if(GetIAuServer())
			{
				_auServer.SaveTrigger(trigIdStr, macroIdStr, trigType, trigData);
			}
		}

		public static void saveTriggerOrder(string trigid, string enab, string trigorder, string macIdStr)
		{
			if(GetIAuServer())
			{
				_auServer.SaveTriggerOrder(trigid, enab, trigorder, macIdStr);
			}
		}

		/// <summary>
		/// Returns -1 when GetIAuServer reports false, otherwise the server's value.
		/// </summary>
		public static int saveZone(string zone, string name)
		{
			int zoneId = -1;
			if(GetIAuServer())
			{
				zoneId = _auServer.SaveZone(zone, name);
			}
			return zoneId;
		}

		public static void saveZoneOrder(string str, int nzone)
		{
			if(GetIAuServer())
			{
				_auServer.SaveZoneOrder(str);
			}
		}

		public static void deleteAction(string actionId)
		{
			if(GetIAuServer())
			{
				_auServer.DeleteAction(actionId);
			}
		}

		public static void deleteActionCommand(string cmdId)
		{
			if(GetIAuServer())
			{
				_auServer.DeleteCommand(cmdId);
			}
		}

		public static void deleteDevice(string deviceId)
		{
			if(GetIAuServer())
			{
				_auServer.DeleteDevice(deviceId);
			}
		}

		public static void deleteMacro(string macroId)
		{
			if(GetIAuServer())
			{
				_auServer.DeleteMacro(macroId);
			}
		}

		public static void deleteTrigger(string trigIdStr)
		{
			if(GetIAuServer())
			{
				_auServer.DeleteTrigger(trigIdStr);
			}
		}

		public static void deleteZone(string zoneId)
		{
			if(GetIAuServer())
			{
				_auServer.DeleteZone(zoneId);
			}
		}

		public static bool isDeleteCommandAllowed(string commandId)
		{
			return GetIAuServer() && _auServer.IsDeleteCommandAllowed(commandId);
		}

		public static bool isDeleteZoneAllowed(string zoneId)
		{
			return GetIAuServer() && _auServer.IsDeleteZoneAllowed(zoneId);
		}

		public static bool isDeleteDeviceAllowed(string deviceId)
		{
			return GetIAuServer() && _auServer.IsDeleteDeviceAllowed(deviceId);
		}

		public static void loadMacro(string sMaxcro)
		{
			if(GetIAuServer())
			{
				_auServer.RunMacro(sMaxcro);
			}
		}

		public static void pauseMacro(string sMaxcro)
		{
			if(GetIAuServer())
			{
				_auServer.PauseMacro(sMaxcro);
			}
		}

		public static void stopMacro(string sMaxcro)
		{
			if(GetIAuServer())
			{
				_auServer.StopMacro(sMaxcro);
			}
		}

		/// <summary>
		/// Activation changes what the data set shows, so the cached JavaScript is marked stale
		/// before the call.
		/// </summary>
		public static int SendActivationKey(string activationKey)
		{
			if(GetIAuServer())
			{
				_mustGetJs = true;
				return _auServer.SendActivationKey(activationKey);
			}
			return 0;
		}

		public static int DoWebActivation()
		{
			if(GetIAuServer())
			{
				_mustGetJs = true;
				return _auServer.DoWebActivation();
			}
			return 0;
		}

		public static int DoWebDeactivation()
		{
			if(GetIAuServer())
			{
				_mustGetJs = true;
				return _auServer.DoWebDeactivation();
			}
			return 0;
		}

		/// <summary>
		/// Fallback strings such as "-1", "Unlicensed." and "Blue - Static" are returned only when
		/// GetIAuServer reports false, not when it throws.
		/// </summary>
		public static string GetActivationString()
		{
			if(GetIAuServer())
			{
				return _auServer.GetActivationString();
			}
			return "-1";
		}

		public static string GetRegisteredUser()
		{
			if(GetIAuServer())
			{
				return _auServer.GetRegisteredUser();
			}
			return "Unlicensed.";
		}

		public static bool StartIrLearning(string deviceID)
		{
			return GetIAuServer() && _auServer.StartIrLearning(deviceID);
		}

		public static bool StopIrLearning(string deviceID)
		{
			return GetIAuServer() && _auServer.StopIrLearning(deviceID);
		}

		public static bool TestIrCode(string deviceID, string ccfCode)
		{
			return GetIAuServer() && _auServer.TestIrCode(deviceID, ccfCode);
		}

		public static void BeginDeviceEnrollment(string baseDriverName)
		{
			if(GetIAuServer())
			{
				_auServer.BeginDeviceEnrollment(baseDriverName);
			}
		}

		public static void AbortDeviceEnrollment(string baseDriverName)
		{
			if(GetIAuServer())
			{
				_auServer.AbortDeviceEnrollment(baseDriverName);
			}
		}

		public static void BeginDeviceUnenrollment(string baseDriverName)
		{
			if(GetIAuServer())
			{
				_auServer.BeginDeviceUnenrollment(baseDriverName);
			}
		}

		public static void AbortDeviceUnenrollment(string baseDriverName)
		{
			if(GetIAuServer())
			{
				_auServer.AbortDeviceUnenrollment(baseDriverName);
			}
		}

		public static string GetCurrentCSS()
		{
			if(GetIAuServer())
			{
				return _auServer.GetCurrentCSS();
			}
			return "Blue - Static";
		}

		/// <summary>
		/// Returns null rather than an empty array when GetIAuServer reports false, so callers need
		/// a null check.
		/// </summary>
		public static string[] GetCamFilesList(string adapterBaseName, int withinHours, string imgTypeStr)
		{
			if(GetIAuServer())
			{
				return _auServer.GetCamFilesList(adapterBaseName, withinHours, imgTypeStr);
			}
			return null;
		}

		public static void DeleteCamFiles(string adapterBaseName, string[] filesToDelete)
		{
			if(GetIAuServer())
			{
				_auServer.DeleteCamFiles(adapterBaseName, filesToDelete);
			}
		}

		/// <summary>
		/// Expects an upper-cased user agent, and a match counts only past position 0. An agent
		/// containing MSIE and TABLET PC gives "umpc", one containing FIREFOX gives "ff", and
		/// anything unrecognized gives "ie".
		/// </summary>
		private static string identifyClient(string userAgent)
		{
			string client = "mce";
			if(userAgent.IndexOf("MSIE ") > 0)
			{
				if(userAgent.IndexOf("TABLET PC ") > 0)
				{
					client = "umpc";
				}
				else if(userAgent.IndexOf("MEDIACENTER") > 0)
				{
					client = "mce";
				}
				else
				{
					client = "ie";
				}
			}
			else if(userAgent.IndexOf("FIREFOX") > 0)
			{
				client = "ff";
			}
			else
			{
				client = "ie";
			}
			return client;
		}

		/// <summary>
		/// Looks up the current stylesheet's platforms element and returns its id only if the child
		/// named like the client, compared case-insensitively, has text exactly "true". A missing
		/// stylesheet, platforms node or child falls back to "Blue - Static". Loading the file is
		/// outside the try, so a missing or invalid data file throws to the caller.
		/// </summary>
		private static string validateCSSPlatform(string client, string path)
		{
			string supported = "false";
			string currentCss = GetCurrentCSS();
			string dataFile = string.Format("{0}/mControlDataSet.xml", path);
			string xpath = "/mControlDatabase/styles/stylesheet[@id='" + currentCss + "']/platforms";
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(dataFile);
			XmlNodeList platforms = doc.SelectNodes(xpath);
			try
			{
				foreach(XmlNode platform in platforms[0].ChildNodes)
				{
					if(platform.Name.ToUpper() == client.ToUpper())
					{
						supported = platform.InnerText;
						break;
					}
				}
			}
			catch(System.Exception)
			{
				return "Blue - Static";
			}
			if(supported != "true")
			{
				return "Blue - Static";
			}
			return currentCss;
		}

		/// <summary>
		/// Renders xml/{xmlStr}.xml with xslt/{client}/{xmlStr}.xslt under the page's folder,
		/// passing the name/value parameters defined for the client in the chosen stylesheet. Any
		/// exception becomes an HTML error block instead of propagating.
		/// </summary>
		public static string readData(string xmlStr, HttpRequest request)
		{
			string result;
			try
			{
				XsltArgumentList xslArgs = new XsltArgumentList();
				string appPath = request.PhysicalPath.Substring(0, request.PhysicalPath.LastIndexOf('\\'));
				// A request without a User-Agent header fails here and is rendered as the error
				// block.
				string userAgent = request.Headers.GetValues("User-Agent")[0].ToUpper();
				string client = identifyClient(userAgent);
				string css = validateCSSPlatform(client, appPath);
				string dataFile = string.Format("{0}/mControlDataSet.xml", appPath);
				string xpath = "/mControlDatabase/styles/stylesheet[@id='" + css + "']";
				ArrayList paramNames = new ArrayList();
				ArrayList paramValues = new ArrayList();

				XmlDocument dataDoc = new XmlDocument();
				dataDoc.XmlResolver = null;
				dataDoc.Load(dataFile);
				XmlNodeList stylesheets = dataDoc.SelectNodes(xpath);
				foreach(XmlNode node in stylesheets[0].ChildNodes)
				{
					if(node.Name.ToUpper() == client.ToUpper())
					{
						try
						{
							// The cast to XmlElement throws on a comment or text child, and the
							// catch then ends parameter collection for that node.
							foreach(XmlElement param in node.ChildNodes)
							{
								if(param.NodeType == XmlNodeType.Element)
								{
									paramNames.Add(param.GetAttribute("name"));
									paramValues.Add(param.GetAttribute("value"));
								}
							}
						}
						catch(System.Exception)
						{}
					}
				}
				for(int i = 0; i < paramNames.Count; i++)
				{
					xslArgs.AddParam(paramNames[i].ToString(), string.Empty, paramValues[i].ToString());
				}

				// The settings view also gets the licensee and the server version. When the
				// version call fails, the version becomes "(local)", provided an assembly-name
				// token starts with "Version".
				if(xmlStr.ToUpper() == "SETTINGS")
				{
					try
					{
						xslArgs.AddParam("licensedTo", string.Empty, GetRegisteredUser());
					}
					catch(ApplicationException)
					{}
					try
					{
						xslArgs.AddParam("version", string.Empty, getVersion());
					}
					catch(ApplicationException)
					{
						string[] nameParts = Assembly.GetExecutingAssembly().GetName().FullName.Split(" ,".ToCharArray());
						foreach(string part in nameParts)
						{
							if(part.StartsWith("Version"))
							{
								string[] versionParts = part.Split('=');
								versionParts[1] = "(local)";
								xslArgs.AddParam("version", string.Empty, versionParts[1]);
								break;
							}
						}
					}
				}

				string xsltFile = string.Format("{0}/xslt/{1}/{2}.xslt", appPath, client, xmlStr);
				string xmlFile = string.Format("{0}/xml/{1}.xml", appPath, xmlStr);
				// Checked before loading so that a missing file yields a message naming its full
				// path.
				CheckFile(xsltFile);
				CheckFile(xmlFile);
				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, external DTDs and entities referenced by the file are not
				// fetched.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(xmlFile);
				XslTransform transform = new XslTransform();
				transform.Load(xsltFile);
				StringWriter writer = new StringWriter();
				transform.Transform(xmlDoc, xslArgs, writer, (XmlResolver)null);
				writer.Close();
				result = writer.ToString();
			}
			catch(System.Exception exc)
			{
				// Newlines become <br/> and spaces become &nbsp; so the exception text keeps its
				// layout in HTML.
				StringBuilder errorText = new StringBuilder(exc.ToString());
				errorText.Replace("\n", "<br/>\n");
				errorText.Replace(" ", "&nbsp;");
				result = string.Format("<H1>ERROR:***</H1><div style='errorText'>{0}</div>", errorText);
			}
			return result;
		}

		private static void CheckFile(string fname)
		{
			FileInfo fi = new FileInfo(fname);
			if(fi.Exists == false)
			{
				throw new ApplicationException(fi.FullName + " file not found!");
			}
		}
	}
} // end of namespace
