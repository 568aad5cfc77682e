using System;
using System.Data.OleDb;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Xml.XPath;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib.Conditions;
using DorsaNia.mServer.Lib.Db;
using DorsaNia.mServer.Lib.Pro;

namespace DorsaNia.mServer.Lib
{
	/// <summary>
	/// The running server: the definitions read from mServer.exe.xml, the database, the remoting
	/// service, the camera TCP listener, the adapters and the licence. mServerManager holds the one
	/// instance and hands its static calls on to it.
	/// </summary>
	internal sealed partial class ServiceManager : IDisposable
	{
		/// <summary>
		/// Module name that the licence checks and the web activation and deactivation calls are
		/// made for.
		/// </summary>
		private const string MAIN_MODULE = "mServer";

		// Remoting is configured once per process; the published AuServerImpl outlives a restart.
		private static bool _remotingConfigured;
		private static AuServerImpl _auServer;

		private string _assemblyPath;
		private IntPtr _svcHandle;
		private DbManager _dbManager;
		private ProtectionManager _protMgr;
		private TcpServer _tcpServer;
		private bool _adaptersStarted;
		private int _remainingDays;
		private string _remainingDaysStr = string.Empty;

		private mSortedList<string, AbstractAdapterDriver> _adapters = new mSortedList<string, AbstractAdapterDriver>("Adapters");
		private mSortedList<string, IKnownModule> _modules = new mSortedList<string, IKnownModule>("Modules");
		private mSortedList<string, IProtocol> _protocols = new mSortedList<string, IProtocol>("Protocols");
		private mSortedList<string, IModuleCmdsGrp> _buttons = new mSortedList<string, IModuleCmdsGrp>("ModuleCommands");
		private mSortedList<string, IModuleCondPropGrp> _condGroups = new mSortedList<string, IModuleCondPropGrp>("ModuleProps");
		private mSortedList<string, IModuleFields> _fields = new mSortedList<string, IModuleFields>("ModuleFields");

		public ServiceManager(string assemblyPath, IntPtr svcHandle)
		{
			_assemblyPath = assemblyPath;
			_svcHandle = svcHandle;
			// Dispose removes this handler again; an instance that is never disposed leaves it
			// attached to the domain.
			AppDomain.CurrentDomain.UnhandledException += DomainErrorHandler.UnhandledException;
		}

		#region Lists and lookups
		public mSortedList<string, AbstractAdapterDriver> LoadedAdapters { get { return _adapters; } }
		public mSortedList<string, IKnownModule> KnownModules { get { return _modules; } }
		public mSortedList<string, IProtocol> ProtocolsList { get { return _protocols; } }
		public mSortedList<string, IModuleCmdsGrp> ModuleButtons { get { return _buttons; } }
		public mSortedList<string, IModuleCondPropGrp> ConditionGroups { get { return _condGroups; } }
		public mSortedList<string, IModuleFields> ModuleFieldsList { get { return _fields; } }
		public DbManager OLEConnect { get { return _dbManager; } }

		/// <summary>
		/// An empty name is the server's own driver; an unknown name gives null.
		/// </summary>
		public AbstractAdapterDriver getAdapter(string uniqueName)
		{
			AbstractAdapterDriver adapter = _adapters[uniqueName];
			return adapter == null && uniqueName.Length == 0 ? NullAdapterDriver.NullDriver : adapter;
		}

		/// <summary>
		/// Another loaded adapter that supports the device's protocol, or the given one.
		/// </summary>
		public AbstractAdapterDriver getAlternateAdapter(AbstractAdapterDriver adapter, string devProtocol)
		{
			// Takes the first match in list order and skips adapters that are not loaded; with no
			// match the caller's own adapter comes back, even if it lacks the protocol.
			foreach (AbstractAdapterDriver other in _adapters.Values)
				if (other != adapter && other.IsLoaded && Array.IndexOf(other.SupportedProtocols, devProtocol) >= 0)
					return other;
			return adapter;
		}

		public IKnownModule getKnownModule(string uniqueName)
		{
			// An unknown name gives ModulesFactory.NullModule instead of null.
			return _modules[uniqueName] ?? ModulesFactory.NullModule;
		}
		#endregion

		#region Start and stop
		public void Initialize()
		{
			// The definitions come first: loading the devices needs the adapters and the modules.
			LoadDefinitions(_assemblyPath + ".xml", Path.GetDirectoryName(_assemblyPath));
			_dbManager = new DbManager();
			_dbManager.Open();
			StartRemoting();
			// A port setting that is not a number makes Convert.ToInt32 throw, and Initialize
			// stops before the automations start.
			_tcpServer = new TcpServer(Convert.ToInt32(mServerManager.GetConfigString("mAuServer.TcpServerPort", "29993")), 10);
			_tcpServer.Start();
			StartAutomation();
		}

		private void LoadDefinitions(string xmlFile, string pluginsPath)
		{
			mServerManager.Log("Loading definitions from " + xmlFile);
			// XPathDocument throws on a missing or malformed file; the root element must be
			// mControlDatabase.
			XPathNavigator root = new XPathDocument(xmlFile).CreateNavigator();
			XPathNavigator db = root.SelectSingleNode("/mControlDatabase");
			mServerManager._xmlFileVer = db.GetAttribute("version", string.Empty);
			// Each parser may move the navigator it is given, so it gets a copy.
			foreach (XPathNavigator x in root.Select("/mControlDatabase/Protocols/protocol"))
			{
				IProtocol p = Protocol.LoadFromXml(x.Clone());
				if (p != null) _protocols[p.Name] = p;
			}
			foreach (XPathNavigator x in root.Select("/mControlDatabase/ModuleCommands/group"))
			{
				IModuleCmdsGrp g = ModuleButtonsGroup.LoadFromXml(x.Clone());
				_buttons[g.Name] = g;
			}
			foreach (XPathNavigator x in root.Select("/mControlDatabase/ModuleProps/group"))
			{
				IModuleCondPropGrp g = CondPropertyGroup.LoadFromXml(x.Clone());
				if (g != null) _condGroups[g.Name] = g;
			}
			foreach (XPathNavigator x in root.Select("/mControlDatabase/ModuleFields/group"))
			{
				IModuleFields f = FieldsPage.LoadFromXml(x.Clone());
				if (f != null) _fields[f.Name] = f;
			}
			foreach (XPathNavigator x in root.Select("/mControlDatabase/Modules/module"))
			{
				IKnownModule m = ModulesFactory.LoadFromXml(x.Clone());
				if (m != null) _modules[m.BaseName] = m;
			}
			foreach (XPathNavigator x in root.Select("/mControlDatabase/Adapters/adapter"))
			{
				AbstractAdapterDriver a = NullAdapterDriver.LoadFromXml(x.Clone(), pluginsPath);
				if (a != null) _adapters[a.BaseName] = a;
			}
			mServerManager.Log(string.Format("Loaded {0} protocols, {1} adapters, {2} modules.", _protocols.Count, _adapters.Count, _modules.Count));
		}

		/// <summary>
		/// Publishes AuServerImpl as the config file's system.runtime.remoting section says.
		/// </summary>
		private static void StartRemoting()
		{
			// RemotingConfiguration.Configure is allowed once per process. After a stop and a new
			// start, the channels it registered only resume listening.
			if (!_remotingConfigured)
			{
				RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
				_remotingConfigured = true;
			}
			else
				foreach (IChannel ch in ChannelServices.RegisteredChannels)
					if (ch is IChannelReceiver) ((IChannelReceiver)ch).StartListening(null);
		}

		private static void StopRemoting()
		{
			// The channels stay registered, so a later StartRemoting can start them again.
			foreach (IChannel ch in ChannelServices.RegisteredChannels)
				if (ch is IChannelReceiver) ((IChannelReceiver)ch).StopListening(null);
		}

		/// <summary>
		/// Starts every adapter, then hands each one the devices it serves.
		/// </summary>
		public void InitAdapterDrivers()
		{
			// This is set before any adapter starts, so Dispose also shuts down the adapters that
			// started before one failed.
			_adaptersStarted = true;
			foreach (AbstractAdapterDriver adapter in _adapters.Values)
			{
				// Each adapter has its own try, so one failure doesn't keep the remaining adapters
				// from starting.
				try
				{
					adapter.Startup();
					var devices = mServerManager._getDevicesEnumerator(adapter);
					while (devices.MoveNext())
					{
						devices.Current.InitDevice();
						adapter.DeviceAdded(devices.Current);
					}
				}
				catch (Exception ex)
				{
					mServerManager.LogEx("Error starting adapter " + adapter.BaseName, ex);
				}
			}
		}

		public void Dispose()
		{
			// Clients are told first, while the remoting channels still listen.
			NotifyClients(AuServerEventReason.SHUTTING_DOWN, "<msg>mServer is shutting down</msg>\n");
			// The automations stop before the adapters, so no scheduled step reaches an adapter
			// that is shutting down.
			StopAutomation();
			if (_tcpServer != null)
			{
				_tcpServer.Stop();
				_tcpServer = null;
			}
			if (_adaptersStarted)
			{
				foreach (AbstractAdapterDriver adapter in _adapters.Values)
				{
					try
					{
						var devices = mServerManager._getDevicesEnumerator(adapter);
						while (devices.MoveNext())
							adapter.DeviceRemoved(devices.Current);
						adapter.Shutdown();
					}
					catch (Exception ex)
					{
						mServerManager.LogEx("Error stopping adapter " + adapter.BaseName, ex);
					}
				}
				_adaptersStarted = false;
			}
			// Remoting stops only after the adapters, so clients stay connected while the devices
			// are removed.
			StopRemoting();
			if (_protMgr != null)
			{
				_protMgr.Dispose();
				_protMgr = null;
			}
			// The database closes last because the steps above may still use it.
			if (_dbManager != null)
			{
				_dbManager.Dispose();
				_dbManager = null;
			}
			AppDomain.CurrentDomain.UnhandledException -= DomainErrorHandler.UnhandledException;
		}

		// Scheduling of the automations (ServiceManager.Automation.cs).
		partial void StartAutomation();
		partial void StopAutomation();
		#endregion

		#region Licence
		public int RemainingDays { get { return _remainingDays; } }
		public string RemainingDaysStr { get { return _remainingDaysStr; } }

		/// <summary>
		/// Reads the licence file server\mServer.exe.lic through the licence component.
		/// </summary>
		public void protLoad(bool showErr)
		{
			// The manager is built only once; later calls just initialize it again. protUnload
			// leaves it in place, and only Dispose releases it.
			if (_protMgr == null)
				// The key parts of the maker's licence project are not in this tree.
				_protMgr = new ProtectionManager(new LicenseProject(_assemblyPath + ".lic", string.Empty, string.Empty, string.Empty), MAIN_MODULE);
			_protMgr.Initialize(showErr);
		}

		public void protUnload()
		{
			if (_protMgr != null)
				_protMgr.Uninitialize();
		}

		/// <summary>
		/// Ends as mServerManager expects: UnlicensedMode with the remaining days (-1 licensed, 0
		/// expired) when the server may run, any other error when it may not.
		/// </summary>
		public void protCheck()
		{
			string mdlName;
			// Needs protLoad first, because _protMgr is null until then.
			lpLicStatus lpStat = _protMgr.CheckModule(out mdlName);
			// A changed system date is checked before the days are read and before any other
			// result.
			if (_protMgr.IsSysDateChanged)
				throw new AuServerException(AuServerError.PROTECTION_DATE_CHANGE, "The system date was changed.");
			ReadLicenceDays();
			bool expired = lpStat == lpLicStatus.lpLicenceExpired || lpStat == lpLicStatus.lpDemoLicenceExpired;
			// An expired licence skips the module check and always ends as UnlicensedMode with 0.
			if (!expired && !_protMgr.IsValidModule)
				throw new AuServerException(AuServerError.PROTECTION_MDL_INVALID, (int)lpStat, "The licence is not valid for " + mdlName);
			// This method never returns normally. A demo with 12 days left gives 12, a full
			// licence -1, an expired one 0.
			throw new AuServerException(AuServerError.UnlicensedMode, expired ? 0 : (_protMgr.IsDemo ? _remainingDays : -1), mdlName);
		}

		private void ReadLicenceDays()
		{
			_remainingDays = _protMgr.RemainingDays;
			_remainingDaysStr = _protMgr.GetRemDayStr();
		}

		public int SendActivationKey(string activationKey)
		{
			protLoad(false);
			// The days are read again even when applying fails, and the licence component is
			// unloaded in every case.
			try { return _protMgr.ApplyActivationKey(activationKey); }
			finally { ReadLicenceDays(); protUnload(); }
		}

		public int ApplyWebActivation()
		{
			protLoad(false);
			try { return _protMgr.ApplyWebActivation(MAIN_MODULE); }
			finally { ReadLicenceDays(); protUnload(); }
		}

		public int ApplyWebDeactivation()
		{
			protLoad(false);
			try { return _protMgr.ApplyWebDeactivation(MAIN_MODULE); }
			finally { ReadLicenceDays(); protUnload(); }
		}

		/// <summary>
		/// These three need protLoad to have run at least once.
		/// </summary>
		public string GetActivationString() { return _protMgr.GetRegistrationCode(); }
		public string GetRegisteredUser() { return _protMgr.RegisteredUser; }
		public int GetLicFileVersion() { return _protMgr.LicFileVersion; }
		#endregion

		#region Clients
		public AuServerImpl AuServerInstance
		{
			get { return _auServer; }
			set { _auServer = value; }
		}

		/// <summary>
		/// Address of the web site that the media center client opens; empty lets it keep its own.
		/// </summary>
		public string WebServerURL { get { return mServerManager.GetConfigString("mAuServer.WebServerURL", string.Empty); } }

		public void NotifyClients(AuServerEventReason reason, string xmlMsg)
		{
			// A local copy, so a concurrent set of AuServerInstance to null between the check and
			// the call can't throw.
			AuServerImpl server = _auServer;
			if (server != null)
				server.BroadcastMessage(new AuServerEventMsg(reason, xmlMsg));
		}

		/// <summary>
		/// Media center notices feed the MCE event conditions, other external messages the external
		/// event conditions.
		/// </summary>
		public void MessageFromClient(AuServerEventMsg msg)
		{
			ETrigConditionType type;
			// Messages with any other reason are ignored.
			if (msg.Reason == AuServerEventReason.MESSAGE_MCE)
				type = ETrigConditionType.MCE;
			else if (msg.Reason == AuServerEventReason.MESSAGE_EXTERNAL)
				type = ETrigConditionType.EXTERNAL;
			else
				return;
			foreach (ICondition cond in mServerManager.ConditionsList.Values)
				if (cond.ConditionType == type)
					cond.Evaluate(null, msg.Message);
		}
		#endregion

		#region Configuration
		public int AddConfigGroup(string title, string description, bool visible)
		{
			ConfigGroupRecord grp = new ConfigGroupRecord(visible, title, description);
			// The row is written first. The list and the clients hear of the group only if the
			// insert succeeds; otherwise the result is -1.
			if (!ExecSql("INSERT INTO [tblCfgGrp] ([grp_id], [sort_order], [visible], [grp_title], [grp_description]) VALUES (?, ?, ?, ?, ?)",
						grp.ID, grp.Order, visible, title, description))
				return -1;
			mServerManager.CfgGrpList[grp.ID] = grp;
			NotifyClients(AuServerEventReason.INSERT_CFGGRP, grp.ToXml());
			return grp.ID;
		}

		public int AddConfigItem(int groupId, char accessRight, char dataType, string title, string key, string val, string description, string selectList)
		{
			ConfigItemRecord item = new ConfigItemRecord();
			item.grp_id = groupId;
			// The char values are cast to the enums as they are and stored as one-character
			// strings.
			item.cfg_access = (ECfgItemAccess)accessRight;
			item.cfg_type = (ECfgItemType)dataType;
			item.cfg_title = title;
			item.cfg_key = key;
			item.cfg_value = val;
			item.cfg_description = description;
			item.select_list = selectList;
			if (!ExecSql("INSERT INTO [tblCfgItem] ([cfg_id], [grp_id], [sort_order], [cfg_access], [cfg_type], [cfg_title], [cfg_key], [cfg_value], [cfg_description], [select_list]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
						item.ID, groupId, item.Order, accessRight.ToString(), dataType.ToString(), title, key, val, description, selectList))
				return -1;
			mServerManager.ConfigList[item.FullKey] = item;
			NotifyClients(AuServerEventReason.INSERT_CFGITEM, item.ToXml());
			return item.ID;
		}

		/// <summary>
		/// A new location from a client moves the sunrise and sunset times at once.
		/// </summary>
		public bool SetConfigItemValue(int groupId, string key, string val, bool clientRequest)
		{
			// The key is the group id and the key joined by a colon: group 3 and "Lat" give
			// "3:Lat".
			ConfigItemRecord item = mServerManager.ConfigList[groupId + ":" + key] as ConfigItemRecord;
			// False for an unknown item or an update that changed no row. The value in memory
			// changes only after the database does.
			if (item == null || !ExecSql("UPDATE [tblCfgItem] SET [cfg_value]=? WHERE [grp_id]=? AND [cfg_key]=?", val, groupId, key))
				return false;
			item.Value = val;
			NotifyClients(AuServerEventReason.CHANGE_CFGITEM, item.ToXml());
			// Only a change from a client moves the sun times.
			if (clientRequest && groupId == (int)ECfgGroup.SunRiseSet)
				SunRiseAndSet.SetSunRiseSetTimes();
			return true;
		}

		private static bool ExecSql(string sql, params object[] values)
		{
			OleDbConnection oc = mServerManager.GetDbConnection();
			try
			{
				using (OleDbCommand cmd = new OleDbCommand(sql, oc))
				{
					foreach (object v in values)
						cmd.Parameters.AddWithValue("?", v);
					return cmd.ExecuteNonQuery() > 0;
				}
			}
			catch (Exception ex)
			{
				// Any error is logged and gives false. The connection is handed back in every
				// case.
				mServerManager.LogEx(ex);
				return false;
			}
			finally
			{
				mServerManager.DisposeDbConnection(oc);
			}
		}
		#endregion
	}
}
