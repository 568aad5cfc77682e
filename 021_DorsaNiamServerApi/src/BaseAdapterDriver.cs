using System;
using System.Collections.Generic;

using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;
using System.Collections;


namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// A protocol-specific implementation of the IAdapterDriver and Plugin interfaces to abstract the
	/// network adapter connection details and events between a device's commands and the mServer framework.
	/// </summary>
	[Serializable]
	public abstract class BaseAdapterDriver : IToXmlStr, IAdapterDriver, IIrAdapterDriver, IThermostatDriver, IEnrollmentAadapter
	{
		//
		// CONSTANTS
		//
		private const string DEFAULT_DEBUG_LEVEL_STR = "DEBUGLEVEL";
		private const int DEFAULT_DEBUG_LEVEL_VAL = 5;



		//
		// FIELDS
		//
		protected bool _inputOnly = false;
		
		protected bool _isLoaded = true;
		
		protected EAdapterState _state = EAdapterState.NotInitialized;
		
		private static IServer _theOnly_mServer = null;


		/// <summary>
		/// Local store for the initialization parameters.
		/// </summary>
		private Hashtable _parameters;
		
		/// <summary>
		/// Local mServer 'Debug' setting.
		/// </summary>
		protected int _debugLevel;



		//
		// PROPERTIES
		//
		// IAdapterDriver
		//

		/// <summary>Form the plugin name and version in a printable single string.</summary>
		public string NameAndVersion { get { return string.Format("Adapter Driver: {0}, Version: {1}", this.PluginName, this.Version.ToString(3)); } }
		
		/// <summary>The Plugin name as reported by the loaded module (DLL).</summary>
		public abstract string PluginName{ get; } // the instance must override
		
		/// <summary>Version of this device adapter module.</summary>
		public abstract System.Version Version{ get; }
		
		/// <summary>HA protocol as the adapter handles it.</summary>
		public abstract string Protocol{ get; }
		
		/// <summary>Device module(s) name base for matching the compatible adapters.</summary>
		public string BaseName { get { return SrvUtil.GetParamStr(_parameters, "BASE", PluginName); } }

		/// <summary>mHome Server-provided reference.</summary>
		public static IServer _mServer
		{
			get { return BaseAdapterDriver._theOnly_mServer; }
			// Write-once: the first non-null server reference sticks; later assignments, including
			// null, are silently ignored.
			set { if (BaseAdapterDriver._theOnly_mServer == null && value != null) BaseAdapterDriver._theOnly_mServer = value; }
		}
		
		/// <summary>Local store for the debugging level as set in mHome Server.</summary>
		public int DebugLevel { get { return _debugLevel; } }

		/// <summary>Initialization parameters.</summary>
		public Hashtable Parameters { get { return _parameters; } }

		/// <summary>State of the adapter.</summary>
		public EAdapterState State { get { return _state; } }

		/// <summary>Get or set the adapter port to comnunicate on (if available and/or applicable).</summary>
		public virtual string Port
		{
			get { return SrvUtil.GetParamStr(_parameters, "PORT", string.Empty); }
			set
			{
				// An existing ConfigParam entry keeps its type; only its value changes.
				ConfigParam portParam = _parameters["PORT"] as ConfigParam;
				if (portParam != null)
				{
					portParam.Val = value;
					return;
				}
				
				try
				{
					// Removing first lets the Add below succeed even when a PORT entry already
					// exists; Hashtable.Add throws on a duplicate key.
					_parameters.Remove("PORT");
				}
				catch
				{
					
				}
				
				// Initialize and ToXml treat every entry as a ConfigParam.
				_parameters.Add("PORT", new ConfigParam("PORT", value, string.Empty, string.Empty));
			}
		}

		/// <summary>The list of availible communications ports on the system (if applicable).</summary>
		public virtual string PortsList { get { return SrvUtil.GetServerSerialPorts(false); } }

		/// <summary>Returns the computed IsLoadedModul configuration setting for an adapter.</summary>
		public bool IsLoaded { get { return _isLoaded; } }
		



		//
		// METHODS
		//
		// IAbstractPlugin
		//
		public virtual void SetParameters(Hashtable parameters)
		{
			// local reference
			_parameters = parameters;
			
			// get mServer 'DEBUG' setting
			_debugLevel = SrvUtil.GetParamInt(_parameters, DEFAULT_DEBUG_LEVEL_STR, DEFAULT_DEBUG_LEVEL_VAL);
		}

		
		/// <summary>
		/// Builds the config key as BASE_PARAM with spaces turned to underscores and upper-cased,
		/// e.g. base "My Hub" and param "Port" give "MY_HUB_PORT".
		/// </summary>
		protected string GetParamCfgEntryKey(string paramName)
		{
			return (this.BaseName + "_" + paramName).Replace(' ', '_').ToUpper();
		}


		/// <summary>
		/// Each parameter value must be a ConfigParam, or the cast throws. A persistent value
		/// already stored in the server config wins over the supplied one; a missing one is created
		/// from it.
		/// </summary>
		public virtual void Initialize()
		{
			_state = EAdapterState.Initializing;
			
			foreach (DictionaryEntry de in _parameters)
			{
				ConfigParam param = (ConfigParam) de.Value;
				
				// check for persistent
				if (param.Persistent && _mServer.IsRunning)
				{
					string keyStr = GetParamCfgEntryKey(param.Name);
	
					// check for the cached item
					IConfigItem item = _mServer.GetConfigItem(ECfgGroup.Plugin, keyStr);
					
					// First run for this key: seed the config store with the current value so
					// later runs read it back.
					if (item == null)
					{
						_mServer.AddConfigItem(ECfgGroup.Plugin, ECfgItemAccess.RW, ECfgItemType.String,
		                       this.BaseName + " " + param.Name + ":", keyStr, param.Val, param.Note, string.Empty);
					}
					else if (string.Compare(param.Val, item.Value) != 0)
					{
						if (_mServer.DebugLevel >= DEFAULT_DEBUG_LEVEL_VAL)
							_mServer.LogDebug(string.Format("Database replaced adapter \"{0}\" parameter \"{1}\" value from \"{2}\" to \"{3}\"",
							                                this.BaseName, param.Name, param.Val, item.Value));
						   
						// The stored value overrides the in-memory parameter, so edits made
						// through the config store survive restarts.
						param.Val = item.Value;
					}
				}
			}
		}

		public virtual void Uninitialize()
		{
			_state = EAdapterState.ShuttingDown;
		}

		public virtual void DeviceAdded(DeviceBaseRecord devrec)
		{
			
		}

		public virtual void DeviceRemoved(DeviceBaseRecord devrec)
		{
			
		}



		//
		// IAdapterDriver
		//
		public virtual void MidnightEvent()
		{
		}

		public virtual void FullHourEvent()
		{
		}
		
		public abstract bool SendAction(DeviceBaseRecord devrec, string command, int repeatCount, object reserved);
		
		public virtual DeviceBaseRecord CreateDeviceForModule(IKnownModule devModule)
		{
			return null;
		}
		
		
		
		//
		// not IAdapterDriver definitions
		//
		public virtual string MaskedLogCommand(string command)
		{
			// Hides the trailing token of arm and disarm commands, e.g. "ARM AWAY 1234" logs as
			// "ARM AWAY ******".
			if (command.StartsWith("ARM") || command.StartsWith("DISARM"))
			{
				// A command that is exactly "ARM" or "DISARM" with no space makes LastIndexOf
				// return -1 and Substring throw.
				return command.Substring(0, command.LastIndexOf(' ')) + " ******";
			}
	
			return command;
		} // end MaskedLogCommand()



		#region IToXmlStr Members
		/// <summary>
		/// Always closes the adapter element, even when building the inner nodes fails; the
		/// exception text then lands inside the element.
		/// </summary>
		public string ToXml()
		{
			// use the buffer mechanism built into the framework 
			IPooledBuffer bsb = BuffersManager.GetBuffer();
	
			try
			{
				bsb.AppendFormat("<adapter base='{0}' load='{1}'>\n", SrvUtil.GetValidXmlText(this.PluginName), (this._isLoaded ? "Y" : "N"));
	
				try
				{
					bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "protocol", SrvUtil.GetValidXmlText(this.Protocol));
					bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "version", this.Version.ToString(3));
					bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "ports-list", this.PortsList);
					bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "input-only", this._inputOnly.ToString().ToLower());
					
					string additionalXml = this.AdditionalXml();
					
					if (!ApiUtil.IsBlankStr(additionalXml))
						bsb.Append(additionalXml);
					
					// Add the dynamic parameters as 'aparam' items
					foreach (DictionaryEntry de in _parameters)
						bsb.AppendFormat("\t<{0} {1} />\n", "aparam", de.Value);
				}
				catch (Exception ex)
				{
					bsb.Append(ex.ToString());
				}
				finally
				{
					bsb.Append("</adapter>\n");
				}
				// The string is taken before the finally returns the buffer to the pool, so the
				// buffer is never read after release.
				return bsb.ToString();
			}
	
			finally
			{
				BuffersManager.ReleaseBuffer(bsb);
			}
		} // end ToXml()



		public virtual string AdditionalXml()
		{
			return null;
		}
		#endregion



		#region IIrAdapterDriver Members
		// PROPS
		public virtual bool IsInLearningMode { get { return false; } }


		// METHODS
		public virtual bool StartIrLearning(string deviceID)
		{
			return true;
		}
		
		public virtual bool StopIrLearning(string deviceID)
		{
			return true;
		}

		public virtual bool TestIrCode(string deviceID, string ccfCode)
		{
			return true;
		}
		#endregion



		#region IThermostatDriver Members
		public virtual void InitThermostat(DeviceBaseRecord devrec)
		{
			
		}

		public virtual void QueryThermostat(DeviceBaseRecord devrec)
		{
			
		}
		#endregion


		#region IEnrollmentAadapter Members
		// PROPS
		public virtual bool CanEnroll { get { return false; } }
		public virtual string DevicesAddressList { get { return string.Empty; } }


		// METHODS
		public virtual void BeginDeviceEnrollment()
		{
			
		}

		public virtual void AbortDeviceEnrollment()
		{
			
		}

		public virtual void BeginDeviceUnenrollment()
		{
			
		}

		public virtual void AbortDeviceUnenrollment()
		{
			
		}
		#endregion

	} // end class BaseAdapterDriver
}
