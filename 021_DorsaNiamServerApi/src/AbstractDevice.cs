using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;

using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// base class from witch all devices of all adapter types inherit
	/// </summary>
	public abstract class AbstractDevice : IDeviceBaseRecord, IBaseRecord, IWithId, IWithName, IWithOrder, DorsaNia.mHome.Api.IToXmlStr, IPlugin, IWithVersion
	{
		#region private fields

		private static string _pluginName = "Generic Device";
		private static Version _version = new Version(1,2,1);

		private int _deviceID;
		private string _dname;
		private string _url;
		private string _address;
		private int _zoneId;
		private int _currentLevel;
		private int _order;

		private string _port;
		private string _adptProtocol;
		private AbstractAdapterDriver _adptrDrv;

		private int _notifyFlags;	//bitewise values that correspond to LevelChange flags
		private short _preDimLvl;
		private short _presetOn;
		private short _rampRate;
		private bool _isVisible;
		private string _options;  //single data entry for dimming level, default on level and ramp rate data

		private IDeviceExtension _driverObj;	//object instance that fires "SendCommand" method to communicate with device
		private IKnownModule _deviceModule;

		private bool _isPersistent;	//shows whether this device was added to the devices DB table

		private ReaderWriterLock _levelLocker;

		private static DeviceEvents.TriggerEventHandler _onTriggerEvent;
		private static DeviceEvents.UpdateEventHandler _onUpdateEvent;
		#endregion

		#region Properties

		/// <summary>
		/// indetifies name of the plug-in
		/// </summary>
		public virtual string PluginName
		{
			get{ return _pluginName;}
		}

		/// <summary>
		/// version of the plug-in
		/// </summary>
		public virtual Version PluginVersion
		{
			get{ return _version;}
		}
		#endregion

		#region Constructor

		/// <summary>
		/// class constructor 
		/// </summary>
		/// <param name="driver"></param>
		/// <param name="module"></param>
		public AbstractDevice(AbstractAdapterDriver driver, IKnownModule module)
		{
			// Placeholder ID until AssignID sets the real one.
			_deviceID = -999999;
			// -2 marks a level that was never set. The Level getter reports every negative value
			// as -1.
			_currentLevel = -2;
			_order = 0;

			_dname = _url = _address = _port = _adptProtocol = _options = String.Empty;

			_zoneId =	SrvUtil.DEFAULT_ZONE;
			_url =		"Blank.gif";
			// Every notification flag bit is on by default.
			_notifyFlags = short.MaxValue;
			_preDimLvl = 20;
			_presetOn = 100;
			_rampRate = 0;
			_isVisible = true;

			_driverObj = null;
			_deviceModule = null;

			_isPersistent = false;

			_adptrDrv = driver;
			_deviceModule = module;

			// Guards _currentLevel. Reads take a reader lock and changes take the writer lock.
			_levelLocker = new ReaderWriterLock();
		}
		#endregion

		/// <summary>
		/// special event handler that perform adapters to implement device's API
		/// </summary>
		public static event DeviceEvents.TriggerEventHandler OnTriggerEvent
		{
			// Static event: handlers receive changes from every device of every adapter. The
			// accessors are synchronized on the type.
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add{ _onTriggerEvent += value;}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{ _onTriggerEvent -= value;}
		}
		
		#region MultiInstance Events

		/// <summary>
		/// Device's multi-instance event 
		/// </summary>
		public static event DeviceEvents.UpdateEventHandler OnUpdateEvent
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add{ _onUpdateEvent += value;}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{ _onUpdateEvent -= value;}
		}
		#endregion

		/// <summary>
		/// overrided in derived device classes to perform specific initialization of the device
		/// </summary>
		public virtual void InitDevice() {}

		/// <summary>
		/// overrided in the derived classes to perform device specific un-initialization code
		/// </summary>
		public virtual void UninitDevice() { }

		public int ID
		{
			get
			{
				return _deviceID;
			}
			set
			{
				_deviceID = value;
			}
		}

		public virtual string Name
		{
			get
			{
				return _dname;
			}

			set
			{
				_dname = value;
			}
		}

		public virtual string Module
		{
			get
			{
				if(_deviceModule == null)
					return string.Empty;
				return _deviceModule.BaseName;
			}
		}
	
		public virtual string DProtocol
		{
			get 
			{
				if(_deviceModule == null)
					return string.Empty;

				return _deviceModule.ProtocolName;
			}
		}

		/// <summary>
		/// this is the collection of arbitrary device's data items delimited by '|' character
		/// i.e. "ADDRESS|PORTID"
		/// </summary>
		public virtual string Address
		{
			get
			{
				return _address;
			}

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			set
			{
				// The address is stored upper-cased and is validated in its split form before
				// either field is changed, so an invalid address leaves the old values in place.
				value = value.ToUpper();

				string splitAddr = String.Join("|", DeviceModule.GetAddressParts(value));
				
				if(!DeviceModule.IsValidAddress(splitAddr))
				{
					throw new AuServerException(AuServerError.INVALID_ADDRESS, 
						string.Format("Device [{0}] has an invalid address [{1}]", Name, value));
				}

				_address = value;
				_splitAddress = splitAddr;
			}
		}

		private string _splitAddress;

		/// <summary>
		/// return address as it is stored in a mserver.devices.address column
		/// </summary>
		public string SplitAddress
		{
			get{ return _splitAddress;}
		}

		public virtual string ImageUrl
		{
			get
			{
				if(_url == string.Empty)
					return _deviceModule.DefaultImage;
				return _url;
			}
			set
			{
				_url = value;
			}
		}

		public int Level
		{
			get
			{
				_levelLocker.AcquireReaderLock(Timeout.Infinite);
					try
					{
						// Any negative internal level, including the initial -2, is reported as -1
						// (unknown).
						return (_currentLevel < 0) ? -1 : _currentLevel;
					}
				finally 	{ _levelLocker.ReleaseReaderLock();}
			}

			set
			{
				List<AbstractDevice> clones = new List<AbstractDevice>();
				DeviceChangeEvent devEvent = null;

				_levelLocker.AcquireWriterLock(Timeout.Infinite);
				{
					try
					{
						// For switch modules, values below -1 become -1. Off (0 or below)
						// following an existing 0 also becomes -1.
						if(DeviceModule.IsSwitchModule)
						{
							if(value < -1 || (_currentLevel == 0 && value <= 0))
								value = -1;
						}

						if(_currentLevel != value)
						{
							int eventProperLevel = _currentLevel;
							_currentLevel = value;

							// region below will search all clones of this instance and will synchronize their levels.
							if(_onUpdateEvent != null)
							{
								// Every device of the same adapter with the same address and
								// protocol is treated as a clone and gets the same level.
								IEnumerator<AbstractDevice> devList = SrvUtil.mServer.GetDevicesEnumerator(_adptrDrv);

								while(devList.MoveNext())
								{
									AbstractDevice tmpDevice = devList.Current;

									if((tmpDevice == this) ||
										(tmpDevice.Address == this.Address && tmpDevice.DProtocol == this.DProtocol))
									{
										// The field is written directly to avoid re-entering the
										// Level setter and its lock on each clone.
										tmpDevice._currentLevel = value;
										clones.Add(tmpDevice);
									}
								}

								// This device is told too when its adapter's protocols leave it out of the list.
								if(!clones.Contains(this))
									clones.Add(this);
							}

							// this is how device change event will be fired
							if(_onTriggerEvent != null 
								&& DeviceModule.IsSwitchModule)
							{
								// Going from off or unknown to on raises STATUS ON. A dimmer also
								// gets an immediate LEVEL event first.
								if(eventProperLevel <= 0 && _currentLevel > 0)
								{
									if(this.DeviceModule.ModuleClass == EModuleClass.MLVLSWITCH)
									{
										devEvent = new DeviceChangeEvent("LEVEL", _currentLevel.ToString());
										_onTriggerEvent(this, devEvent);
									}

									devEvent = new DeviceChangeEvent("STATUS", "ON");
								}
								else if(eventProperLevel == -1 || (eventProperLevel > 0 && _currentLevel <= 0))
								{
									devEvent = new DeviceChangeEvent("STATUS", "OFF");
								}
							}
						}
					}
					finally {_levelLocker.ReleaseWriterLock();}
				}

				// The event is raised after the writer lock is released, so handlers can read
				// Level without deadlocking.
				if(devEvent != null)
				{
					_onTriggerEvent(this, devEvent);
				}

				// !!!! this one should be done outside of the "_levelLocker.ReleaseWriterLock()" code block
				foreach(AbstractDevice tmp in clones)
				{
					// Update handlers run outside the lock for the same reason. The list is filled
					// only while an update handler was attached.
					_onUpdateEvent(tmp);
				}
			}
		}

		/// <summary>
		/// called when command is received from automation via xml, adapters or plugins
		/// </summary>
		/// <param name="devEvent"></param>
		public void DeviceCommandReceived(DeviceChangeEvent devEvent)
		{
			// Does nothing when there is no event or no trigger subscriber.
			if(devEvent == null || _onTriggerEvent == null) 
				return;

			if(SrvUtil.mServer.DebugLevel >= 3)
				SrvUtil.mServer.LogDebug(String.Format("Device [{1}] received command [{0}]", devEvent.PropValStr, this.Name));

			IEnumerator<AbstractDevice> otherDevices = SrvUtil.mServer.GetDevicesEnumerator(_adptrDrv);

			while(otherDevices.MoveNext())
			{
				AbstractDevice tmp = otherDevices.Current;

				// The command is raised once for this device and once for each device sharing its
				// address and protocol on the same adapter.
				if (tmp.Equals(this) || (tmp.Address == this.Address && tmp.DProtocol == this.DProtocol))
				{
					//current device and all same units statuses will be updated with this call
					_onTriggerEvent(tmp, devEvent);
				}
			}
		}

		public virtual string StatusChangeXml()
		{
			// Pooled buffer, released in finally. On failure, the partial XML is closed and still
			// returned.
			IPooledBuffer xm = BuffersManager.GetBuffer();
			xm.Append("<Device>\n");

			try
			{
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this.ID);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "status", SrvUtil.GetValidXmlText(this.CurrentStatus));			
				xm.Append("</Device>\n");

				return xm.ToString();
			}
			catch (Exception ex)
			{
				SrvUtil.mServer.LogException("Devide error in 'LevelChangeXml()'.", ex);
				xm.Append("</Device>\n");

				return xm.ToString();
			}
			finally
			{
				BuffersManager.ReleaseBuffer(xm);
			}
		}

		public short DimBy
		{
			get
			{
				return _preDimLvl;
			}

			set
			{
				// Clamped to the range 10..100. For example, 5 becomes 10.
				if(value < 10)
					value = 10;
				if(value > 100) 
					value = 100;
				_preDimLvl = value;
			}
		}

		public short PresetOn
		{
			get
			{
				return _presetOn;
			}

			set
			{
				// Clamped to the range 0..100.
				if(value < 0) 
					value = 0;
				if(value > 100) 
					value = 100;
				_presetOn = value;
			}
		}

		/// <summary>
		/// returns the level to use for the next ON command
		/// </summary>
		/// <returns></returns>
		public virtual int GetNextOnLevel()
		{
			// If the device is already within 3 of the preset, full on is used instead. For
			// example, preset 60 and current 58 gives 100, while current 40 gives 60.
			if(_deviceModule.IsDimmable && _deviceModule.SupportsPresetOn)
			{
				if(Math.Abs(_currentLevel - _presetOn) <= 3)
				{
					return 100;
				}
				return _presetOn;
			}

			return 100;
		}

		public short RampRate
		{
			get
			{
				return _rampRate;
			}
			set
			{
				_rampRate = value;
			}
		}

		public string Adapter
		{
			get
			{
				return _adptrDrv.PluginName;
			}
		}

		[Obsolete("This property is dprecated.", false)]
		public string AProtocol
		{
			get
			{
				return _adptrDrv.Protocol;
			}
		}

		protected AbstractAdapterDriver AdapterDriver
		{
			get
			{
				return _adptrDrv;
			}
		}

		#region IToXmlStr Interface
		
		public string XmlElementName
		{
			get{ return "Device";}
		}

		public virtual string ToXml()
		{
			IPooledBuffer xm = BuffersManager.GetBuffer();
			xm.Append("<" + XmlElementName + ">\n");

			try
			{
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this.ID);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(this.Name));
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "zoneid", this.ZoneID);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "order", this.Order);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "devimg", SrvUtil.GetValidXmlText(this.ImageUrl));
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "status", SrvUtil.GetValidXmlText(this.CurrentStatus));
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "module", this.Module);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "address", SrvUtil.GetValidXmlText(this.Address));
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "splitAddress", SrvUtil.GetValidXmlText(this.SplitAddress));
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "dprotocol", this.DProtocol);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "adapter", this.Adapter);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "options", SrvUtil.GetValidXmlText(this.Options));
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "notifyflags", this.NotifyFlags);
				xm.AppendFormat("\t<{0}>{1}</{0}>\n", "visible", ApiUtil.BoolToStr(this.Visible));
				// Derived classes add their own elements here, inside the Device element.
				xm.Append(this.ExtraDeviceXml());
				xm.AppendFormat("</{0}>\n", this.XmlElementName);

				return xm.ToString();
			}
			catch (Exception ex)
			{
				SrvUtil.mServer.LogException("Devide error in function 'ToXml()'.", ex);
				// On failure, the partial XML is closed and still returned, so callers always get
				// a string.
				xm.Append("</Device>\n");

				return xm.ToString();
			}
			finally
			{
				BuffersManager.ReleaseBuffer(xm);
			}
		}

		/// <summary>
		/// Returns some extra xml data the devices driver module can supply
		/// (like stats or additional info like options, etc.)
		/// Device driver is responsible for creating proper element names    
		/// </summary>
		/// <returns></returns>
		public virtual string ExtraDeviceXml()
		{
			return string.Empty;
		}
		#endregion

		#region IDeviceBaseRecord Interface
		public virtual int ZoneID
		{
			get
			{
				return _zoneId;
			}
			set
			{
				_zoneId = value;
			}
		}

		public virtual int Order
		{
			get
			{
				return _order;
			}
			set
			{
				_order = value;
			}
		}

		public virtual int NotifyFlags
		{
			get
			{
				return _notifyFlags;
			}
			set
			{
				_notifyFlags = value;
			}
		}

		public virtual bool Visible
		{
			get
			{
				return _isVisible;
			}
			set
			{
				_isVisible = value;
			}
		}

		public virtual string Options
		{
			get
			{
				return _options;
			}
			set
			{
				// Invalid options are only logged. They are still stored and parsed.
				if(!DeviceModule.AreValidOptions(value))
				{
					SrvUtil.mServer.LogWarning(String.Format("Invalid options [{0}] for device [{1}] specified",
						value, Name));
				}

				_options = value;

				// options scope for dimmers controllers		
				if(DeviceModule.ModuleClass == EModuleClass.MLVLSWITCH)
				{
					Int16 preDimLevel = 0;
					Int16 presetOn = 0;
					Int16 rampRate = 0;

					// Dimmer options take the form "dim|presetOn|rampRate". Missing or unparsable
					// parts become 0, which then passes through the clamps. For example, "30||5"
					// gives DimBy 30, PresetOn 0 and RampRate 5, while an empty string gives DimBy
					// 10.
					string[] temp = value.Split('|');

					if(temp.Length > 0)
						Int16.TryParse(temp[0], out preDimLevel);
					DimBy = preDimLevel;

					if(temp.Length > 1)
						Int16.TryParse(temp[1], out presetOn);
					PresetOn = presetOn;

					if(temp.Length > 2)
						Int16.TryParse(temp[2], out rampRate);
					RampRate = rampRate;
				}
			}
		}

		public virtual IDeviceExtension DriverExtension
		{
			get
			{
				return _driverObj;
			}
			set
			{
				_driverObj = value;
			}
		}

		public IKnownModule DeviceModule
		{
			get
			{
				return _deviceModule;
			}
			set
			{
				_deviceModule = value;
			}
		}

		public virtual string CurrentStatus
		{
			get
			{
				return this.Level.ToString();
			}
		}

		public bool IsPersistent
		{
			get
			{
				return _isPersistent;
			}
			set
			{
				_isPersistent = value;
			}
		}

		internal void AssignID(int id)
		{
			this.ID = id;
		}

		#endregion
	}
}
