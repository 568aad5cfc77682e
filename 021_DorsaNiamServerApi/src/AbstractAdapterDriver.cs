using System;
using System.Runtime.CompilerServices;
using System.Collections;

using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// base class from which all device adapters will inherit;
	/// device adapter is a main part of the Automation Server that usually interacts with hardware device(s)
	/// </summary>
	[Serializable]
	public abstract class AbstractAdapterDriver : MarshalByRefObject, IAdapterDriver, IPlugin, IWithVersion, IIrAdapterDriver, IEnrollmentAadapter, IParamsHolder, DorsaNia.mHome.Api.IToXmlStr
	{
		/// <summary>
		/// Configuration key for the debug level; applied when no such parameter is supplied.
		/// </summary>
		private const string DEFAULT_DEBUG_LEVEL_STR = "DEBUGLEVEL";
		private const int DEFAULT_DEBUG_LEVEL_VAL = 5;

		private bool _isLoaded = true;
		private bool _inputOnly;
		private EAdapterState _state;

		private string _baseName;
		private string _driverProt;
		private string[] _supports;
		private Hashtable _parameters;
		private int _debugLevel;

		/// <summary>
		/// unique human readable name of the adapter implementation
		/// </summary>
		public abstract string PluginName {get;}

		/// <summary>
		/// implementation version; used to perform smart updates
		/// </summary>
		public abstract Version PluginVersion {get;}

		/// <summary>
		/// adapter name and version as a single string
		/// </summary>
		public string NameAndVersion
		{
			get{ return String.Format(
				"Adapter Driver: {0}, Version: {1}", 
				PluginName,
				PluginVersion.ToString(3));
			}
		}
		/// <summary>
		/// if undefined then returns the same as "PluginName" property
		/// </summary>
		public string BaseName 
		{
			get
			{
				// Computed once and cached. A "BASE" parameter overrides the plugin name, which is
				// used as the fallback.
				if(_baseName == null) 
				{
					_baseName = GetParamStr("BASE", PluginName);
				}

				return _baseName;
			}
		}

		/// <summary>
		/// if undefined then returns the first of the supported protocols
		/// </summary>
		[Obsolete("This property is dprecated. Use 'SupportedProtocols[0]' instead.", false)]
		public string Protocol
		{
			get
			{
				if(_driverProt == null) 
				{
					// SetParameters always assigns this field, so the fallback here only applies
					// if SetParameters has not run yet.
					_driverProt = GetParamStr("AProtocol", SupportedProtocols[0]);
				}

				return _driverProt;
			}
		}

		/// <summary>
		/// returns array of supported protocols by this driver and all devices
		/// </summary>
		public string[] SupportedProtocols
		{
			get
			{
				if(_supports == null) 
				{
					// A missing "Supports" parameter gives a one-element array holding an empty
					// string, not an empty array. For example, "X10|INSTEON" gives two entries.
					_supports = GetParamStr("Supports", String.Empty).Split('|');
				}

				// A clone is returned so callers cannot change the cached array.
				return (string[])_supports.Clone();
			}
		}

		/// <summary>
		/// debug level configured for this adapter
		/// </summary>
		public int DebugLevel
		{
			get{ return _debugLevel;}
		}

		/// <summary>
		/// when device is added automatically to server or adapter pushes new state to the device/
		/// </summary>
		public virtual void QueryDevice(AbstractDevice devrec) {}

		/// <summary>
		/// shows whether adapter driver is capable to control any command on the device 
		/// or just to notify server that some of the devices state has been changed
		/// </summary>
		public bool InputOnly
		{
			get{ return _inputOnly;}
			protected set{ _inputOnly = value;}
		}

		/// <summary>
		/// gets or sets current adapter state
		/// </summary>
		public EAdapterState State
		{
			get{ return _state;}

			// Synchronized so that concurrent state changes do not interleave their log entries
			// and assignments.
			[MethodImpl(MethodImplOptions.Synchronized)]
			protected set
			{
				// The change is logged only when the value actually differs and the server debug
				// level is 10 or higher.
				if(_state != value)
				{
					IServer srv = SrvUtil.mServer;

					if(srv.DebugLevel >= 10)
					{
						srv.LogDebug(string.Format(
							"{0}: adapter state changed from \"{1}\" to \"{2}\"", 
							this.PluginName,
							_state,
							value));
					}
				}

				_state = value;
			}
		}

		/// <summary>
		/// for now this is just a FYI property
		/// </summary>
		public virtual string Port
		{
			get
			{
				return GetParamStr("Port", string.Empty);
			}

			// Synchronized because the parameters table can be enumerated or changed from other
			// threads.
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// The lookup is case-insensitive because of the comparer set in SetParameters.
				object param = _parameters["Port"];

				if(param == null)
				{
					// A Port parameter created here has an empty note and an empty third value.
					_parameters["Port"] = new ConfigParam("Port", value, string.Empty, string.Empty);
				}
				else
				{
					ConfigParam pp = (ConfigParam) param;
					pp.Val = value;

					_parameters["Port"] = pp;
				}
			}
		}

		/// <summary>
		/// list of hardware ports
		/// </summary>
		public virtual string PortsList
		{
			get{ return SrvUtil.GetServerSerialPorts(false);}
		}

		/// <summary>
		/// true if adapter instance was created and initialized no errors
		/// </summary>
		public bool IsLoaded
		{
			get{ return _isLoaded;}
			protected set{ _isLoaded = false;}
		}

		/// <summary>
		/// for internal use only
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// Returning null makes the remoting lease never expire, so the adapter object lives as
			// long as its domain.
			return null;
		}

		/// <summary>
		/// for internal use only
		/// </summary>
		/// <param name="parameters"></param>
		internal void SetParameters(Hashtable parameters)
		{
			// A null table still produces an empty, case-insensitive table, so the GetParam
			// methods always have something to read.
			if(parameters == null)
			{
				_parameters = new Hashtable(ApiUtil.NonGenCaseLessComparer);
			}
			else
			{
				// The table is copied with a case-insensitive comparer, so "port" and "Port" are
				// the same key.
				_parameters = new Hashtable(parameters, ApiUtil.NonGenCaseLessComparer);
			}

			// Must run after _parameters is assigned, because GetParamInt reads from it.
			_debugLevel = GetParamInt(DEFAULT_DEBUG_LEVEL_STR, DEFAULT_DEBUG_LEVEL_VAL);
			_driverProt = GetParamStr("AProtocol", this.GetType().ToString());

			// Derived classes see the fully populated parameter table when this hook runs.
			InternalSetParams();
		}

		/// <summary>
		/// overrided in derived classes
		/// </summary>
		protected virtual void InternalSetParams() {}

		/// <summary>
		/// builds the server configuration entry key for the adapter parameter
		/// </summary>
		/// <param name="paramName">paramater name</param>
		/// <returns>configuration item ID</returns>
		protected string GetParamCfgEntryKey(string paramName)
		{
			// For example, BaseName "My Adapter" with parameter "Port" gives "MY_ADAPTER_PORT".
			return (this.BaseName + "_" + paramName).Replace(' ', '_').ToUpper();
		}

		/// <summary>
		/// for internal use only
		/// </summary>
		internal void Startup()
		{
			// The state is set before anything else so observers see Initializing during config
			// sync and the asynchronous start.
			State = EAdapterState.Initializing;

			foreach(ConfigParam param in _parameters.Values)
			{
				// Persistent parameters are synced with the server configuration only when the
				// server is already running.
				if(param.Persistent && SrvUtil.mServer.IsRunning)
				{
					string cfName = GetParamCfgEntryKey(param.Name);
					IConfigItem row = SrvUtil.mServer.GetConfigItem(ECfgGroup.ModuleOpts, cfName);
					
					// The first time through, the current value is written as a new read-write
					// driver config item.
					if(row == null)
					{
						SrvUtil.mServer.AddConfigItem(ECfgGroup.ModuleOpts, ECfgItemAccess.Installer, ECfgItemType.Text,
							this.BaseName + " " + param.Name + ":", cfName, param.Val, param.Note, string.Empty);
					}
					else
					{
						// An existing stored value wins over the in-memory one. The compare is
						// case-sensitive.
						if(string.Compare(param.Val, row.Value) != 0)
						{
							if(SrvUtil.mServer.DebugLevel >= 5)
								SrvUtil.mServer.LogDebug(string.Format(
									"Database replaced adapter \"{0}\" parameter \"{1}\" value from \"{2}\" to \"{3}\"",
									BaseName, param.Name, param.Val, row.Value));

							param.Val = row.Value;
						}
					}
				}
			}

			// Startup returns immediately. The derived InternalStartup runs on a thread-pool
			// thread.
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(InternalInit));
		}

		/// <summary>
		/// for internal use only
		/// 
		/// waits until mServer starts and calls InternalStartup()
		/// </summary>
		/// <param name="state"></param>
		void InternalInit(object state) 
		{
			// Polls every 500 ms with no timeout, so it blocks indefinitely if the server never
			// reaches running.
			while(!SrvUtil.mServer.IsRunning)
			{
				System.Threading.Thread.Sleep(500);
			}

			// Exceptions are logged here because nothing catches them on a thread-pool thread.
			try 
			{ 
				InternalStartup(); 
			}
			catch(Exception ex) 
			{ 
				SrvUtil.mServer.LogException(string.Format(
					"{0}: unhandled error in \"InternalStartup()\" method.",
					this.PluginName), ex); 
			}
		}

		/// <summary>
		/// for internal use only
		/// </summary>
		internal void Shutdown()
		{
			// Set before InternalShutdown so the derived code and callers can see that shutdown is
			// in progress.
			State = EAdapterState.ShuttingDown;

			try
			{
				InternalShutdown();
			}
			finally
			{
				//if someone will accidentaly try to send some command to adapter, it MUST NOT react or crash
				State = EAdapterState.ShutDown;
			}
		}

		/// <summary>
		/// this method will be called just after initial creation of the device entry
		/// (after creation of the server and after user adds new device from CP)
		/// </summary>
		/// <param name="devrec">device's rec</param>
		public virtual void DeviceAdded(AbstractDevice devrec)
		{
			// The device is initialized before it is queried, so QueryDevice can rely on
			// InitDevice having run.
			InitDevice(devrec);
			QueryDevice(devrec);
		}

		/// <summary>
		/// this method will be called just before device is removed from the server
		/// (before server's shutdown and after user removed device from CP)
		/// </summary>
		/// <param name="devrec">device's rec</param>
		public virtual void DeviceRemoved(AbstractDevice devrec)
		{
		}

		public virtual void InitDevice(AbstractDevice devrec) {	}

		/// <summary>
		/// it this event is fired at midnight usually when system time syncs with network server
		/// </summary>
		public virtual void MidnightEvent()	{}

		/// <summary>
		/// it this event is fired on every hour mark
		/// </summary>
		public virtual void HourlyEvent() {}

		public virtual AbstractDevice CreateDeviceForModule(IKnownModule devModule)
		{
			return null;
		}

		/// <summary>
		/// this method might overriden in the derived classes to mask secure information from the logfile
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		public virtual string MaskedLogCommand(string command)
		{
			// Only commands starting with ARM or DISARM are masked, case-sensitively. The last
			// space-separated token is replaced. For example, "ARM AWAY 1234" becomes "ARM AWAY
			// ******". A command with no space is kept whole with " ******" appended.
			if(command.StartsWith("ARM") || command.StartsWith("DISARM"))
			{
				int lastSpace = command.LastIndexOf(' ');
				return (lastSpace < 0 ? command : command.Substring(0, lastSpace)) + " ******";
			}
			else
				return command;
		}

		#region IToXmlStr Interface
		
		public string XmlElementName
		{
			get{ return "adapter";}
		}

		public string ToXml()
		{
			// The buffer is pooled, so it must always be returned. The outer finally does this
			// even when the inner block throws.
			IPooledBuffer xm = BuffersManager.GetBuffer();

			try
			{
				xm.AppendFormat("<{0} base='{1}' load='{2}'>\n",
					this.XmlElementName,
					SrvUtil.GetValidXmlText(this.PluginName),
					_isLoaded? "Y" :"N");

				// If an element fails, the exception text is written into the output and the
				// element is still closed.
				try
				{
					xm.AppendFormat("\t<{0}>{1}</{0}>\n", "protocol", SrvUtil.GetValidXmlText(this.Protocol));
					xm.AppendFormat("\t<{0}>{1}</{0}>\n", "version", this.PluginVersion.ToString(3));
					xm.AppendFormat("\t<{0}>{1}</{0}>\n", "ports-list", this.PortsList);
					xm.AppendFormat("\t<{0}>{1}</{0}>\n", "input-only", ApiUtil.BoolToStr(_inputOnly));

					string moreXml = this.AdditionalXml();

					if(!string.IsNullOrEmpty(moreXml))
					{
						xm.Append(moreXml);
					}
		
					System.Collections.IDictionaryEnumerator enm = _parameters.GetEnumerator();
				
					while(enm.MoveNext())
					{
						// Each parameter value is written through its own string form as the
						// attributes of an aparam element.
						xm.AppendFormat("\t<{0} {1} />\n", "aparam", enm.Value);
					}
				}
				catch(Exception exc)
				{
					xm.Append(exc.ToString());
				}
				finally
				{
					// The element name is written as a literal, so it matches XmlElementName only
					// while that returns "adapter".
					xm.Append("</" + "adapter" + ">\n");
				}					

				return xm.ToString();
			}
			finally 
			{
				BuffersManager.ReleaseBuffer(xm);
			}
		}

		public virtual string AdditionalXml() 
		{
			return null;
		}
		#endregion

		#region IIrAdapterDriver interface

		/// <summary>
		/// server is in IR learning mode if at least one adapter is in learning mode
		/// </summary>
		public virtual bool IsInLearningMode
		{
			get{ return false;}
		}

		public virtual bool StartIrLearning(AbstractDevice devrec){ return true;}

		public virtual bool StopIrLearning(AbstractDevice devrec) {return true;}

		public virtual bool TestIrCode(AbstractDevice devrec, string ccfCode)
		{
			return true;
		}

		public virtual bool CanEnroll
		{
			get{return false;}
		}

		public virtual string DevicesAddressList
		{
			get{ return string.Empty;}
		}

		public virtual void BeginDeviceEnrollment() {}

		public virtual void AbortDeviceEnrollment() {}

		public virtual void BeginDeviceUnenrollment() {}

		public virtual void AbortDeviceUnenrollment() {}
		#endregion

		#region IParamsHolder Interface
		public string GetParamStr(string key, string defaultVal) 
		{ 
			// Lookups go through the case-insensitive table. The default is returned when the key
			// is absent.
			return SrvUtil.GetParamAsStr(_parameters, key, defaultVal);
		}

		public bool GetParamBool(string key, bool defaultVal)
		{
			return SrvUtil.GetParamAsBool(_parameters, key, defaultVal);
		}

		public int GetParamInt(string key, int defaultVal)
		{
			return SrvUtil.GetParamAsInt(_parameters, key, defaultVal);
		}

		#endregion


		// override to perform specific initialization operations for the derived adapters
		// called from a worker thread once the server is running
		protected abstract void InternalStartup();

		// override to perform specific shutdown operations for the derived adapters
		protected abstract void InternalShutdown();

		public abstract bool SendCommand(AbstractDevice devrec, string command, int repeatCount);
	}
}
