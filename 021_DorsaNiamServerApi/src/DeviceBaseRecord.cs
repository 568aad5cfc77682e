/*
 * Holds the shared state of one home-automation device and passes its level changes and received
 * commands to the server core through two static events. Every instance uses one process-wide
 * IServer reference, which must be set before any record is built, because the constructor asks it
 * for the device's adapter driver. A level change copies the new level to every current device
 * with the same address and protocol and raises the update event for each. When the adapter is
 * initialized, it then raises an ON/OFF trigger or an empty trigger. ToXml and LevelChangeXml
 * render the record through pooled buffers. Options feeds the dim, preset and ramp settings of
 * dimmable lights.
 */
using System;

using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;



namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// The COMMON device record data used by mServer modules.
	/// </summary>
	public abstract class DeviceBaseRecord : IAdapterRecord, IDeviceRecord
	{
		/// <summary>
		/// Shared by every record; subclasses change what they report by overriding PluginName.
		/// </summary>
		private static string _pluginName = "Generic Device";
		/// <summary>
		/// Plugin version
		/// </summary>
		private static Version _version = new Version(1, 1, 0, 0);
		/// <summary>
		/// One past the highest ID ever passed to the ID setter across all records. Setting IDs 3
		/// and then 1 leaves it at 4.
		/// </summary>
		private static int _nextID = 0;



		/// <summary>
		/// Event into mServer Core
		/// </summary>
		public static event DeviceEvents.TriggerEventHandler OnTriggerEvent;

		/// <summary>
		/// Event into mServer Core
		/// </summary>
		public static event DeviceEvents.UpdateEventHandler OnUpdateEvent;

		private int deviceID;
		private string dname;
		private string url;
		private string address;

		private string adapter;
		private int zoneId;
		private int current_level;
		private int dorder;
		private string port;
		
		private string _adptprotocol;
		private IAdapterDriver _adptrDrv;
	    private ushort notify_flags;
		private short dim_by;
		private short preset_on;
		private short ramp_rate;
	    private bool isVisible;
	    private string options;
	    
	    private object _driverObj = null;
	    private IKnownModule _deviceModule;
	    
	    private bool _isPersistent = false;
		
		
		
		//
		// Properties IToPlugin
		//
		public virtual string PluginName { get { return _pluginName; } }
		public virtual Version Version { get { return _version; } }


		/// <summary>
		/// Backing store for _mServer, shared by all records and separate from the one in
		/// BaseAdapterDriver.
		/// </summary>
		private static IServer _theOnly_mServer = null;
		/// <summary>
		/// Set-once: the setter ignores null and every value after the first non-null one, so the
		/// first server given stays for the process.
		/// </summary>
		public static IServer _mServer
		{
			get { return DeviceBaseRecord._theOnly_mServer; }
			set { if (DeviceBaseRecord._theOnly_mServer == null && value != null) DeviceBaseRecord._theOnly_mServer = value; }
		}


		//
		// Constructors
		//		
		public DeviceBaseRecord()
		{
			// Marks a record with no assigned ID; it is written to the field directly, so _nextID
			// is not moved.
			deviceID = -999999;
			// Starts at -1, the same value Level's setter stores for lighting devices that are
			// off.
			current_level = -1;
			dorder = 0;
			dname = url = address = adapter = port = _adptprotocol = options =  string.Empty;
			
			// _mServer must already be set, or this call throws on a null reference. The lookup
			// runs while AProtocol is still empty; AProtocol's setter repeats it once a protocol
			// is assigned.
			_adptrDrv = _mServer.GetDeviceAdapter(this);

			zoneId = -1;
			// Overrides the empty url set above, so ImageUrl reports this image rather than the
			// module default until url is set to empty.
			url = "Blank.gif";
			
			notify_flags = 32767;
			dim_by = 10;
			preset_on = 100;
			ramp_rate = 100;
			isVisible = true;

			_driverObj = null;
			_deviceModule = null;
			_isPersistent = false;
		}
		
		#region IDeviceRecord Members
		/// <summary>
		/// Intialize the device in the runtime environment from persisten storage/parameters.
		/// </summary>
		public virtual void InitDevice()
		{
			
		}
		
		/// <summary>
		/// Release any recources needed by the device in the underlying runtime framework.
		/// </summary>
		public virtual void UninitDevice()
		{
			
		}
		#endregion



		public static int NextDeviceID
		{
			get { return _nextID; }
		}

		public int ID 
		{
			get { return deviceID; }
			set 
			{ 
				deviceID = value; 
				// Keeps _nextID ahead of every ID assigned, so NextDeviceID can hand out an unused
				// value.
				if (_nextID <= deviceID)
					_nextID = deviceID + 1; 
			}
		}

		public virtual string Name
		{
			get
			{
				return dname;
			}
			set
			{
				dname = value;
			}
		}

		public virtual string Module
		{
			get
			{
				// A record with no DeviceModule reports an empty module name; DProtocol does the
				// same.
				if (_deviceModule == null)
					return string.Empty;

				return _deviceModule.BaseName;
			}
		}

		public virtual string DProtocol
		{
			get
			{
				if (_deviceModule == null)
					return string.Empty;

				return _deviceModule.ModuleProtocol;
			}
		}

		public virtual string Address
		{
			get { return address; }
			// Upper-cased so that the address match in Level's setter ignores case. A null value
			// throws here.
			set { address = value.ToUpper(); }
		}

		public virtual string ImageUrl
		{
			get
			{
				// Falls back to the module's default image only when url is empty, so DeviceModule
				// must be set by then.
				if (url == string.Empty)
					return _deviceModule.DefaultImage;
				
				return url;
			}
			set { url = value; }
		}


    /// <summary>get or set the current dim level, or if applicable: on or off (note: 'Lighting_X10' and 'Global Cache IR Driver' have additional modifications.
    /// </summary>
		public int Level
		{
			get { return current_level; }
			set 
			{
				// DeviceModule must be set. For lighting, accessory and lamp modules, values below
				// -1 become -1, and so does a zero or negative value while the level is already 0.
				// For example, setting 0 on a device at 0 stores -1, which counts as a change.
				if (this.DeviceModule.ModuleClass == EModuleClass.LightingDevice
				    || this.DeviceModule.ModuleClass == EModuleClass.Accessory
                    || this.DeviceModule.ModuleClass == EModuleClass.LampModule)
				{
					if (value < -1 || (current_level == 0 && value <= 0))
						value = -1;
				}

				// An unchanged value raises no events at all.
				if (current_level != value)
				{
					int lkg_level = current_level; // last known good level
					
					// The copy runs only when an update handler is attached. This record also
					// matches itself, so it gets its own update event. Writing the field directly
					// avoids re-entering this setter for each copy.
					if (OnUpdateEvent != null)
					{
						foreach (DeviceBaseRecord dbr in _mServer.GetCurrentDevicesArray())
						{
							// filter out devices with the same address and protocol
							if (dbr.Address == this.Address && dbr.DProtocol == this.DProtocol)
							{
								dbr.current_level = value;
								
								//ensure all devices with the same address also have their levels
								//updated when adusting lights
								OnUpdateEvent(dbr);
							}
						}
					}

					// Set after the loop, so with no update handler only this record changes.
					current_level = value;

					// current_level now holds the new level, so the comparison below sees the old
					// level against the new one.
					if (OnTriggerEvent != null && this._adptrDrv.State == EAdapterState.Initialized)
					{
						
						string cmd = string.Empty;
						if (this.DeviceModule.ModuleClass == EModuleClass.LightingDevice
						    || this.DeviceModule.ModuleClass == EModuleClass.Accessory
					        || this.DeviceModule.ModuleClass == EModuleClass.LampModule)
						{
							// Crossing zero picks the command: 0 to 50 gives ON, 50 to -1 gives
							// OFF, and 30 to 60 gives none.
							if (lkg_level <= 0 && current_level > 0)
								cmd = "ON";
							else if (lkg_level > 0 && current_level <= 0)
								cmd = "OFF";
	
							// A change between two positive levels raises no trigger.
							if (cmd.Length > 0)
								OnTriggerEvent(this, cmd);
						}
						// prevent triggering standard device commands on IR devices
						else if (this is IIRDevice && !AdapterDriver.IsInLearningMode) 
						{
							// say we received a command to the device as each IR command is different
							OnTriggerEvent(this, string.Empty);
						}
					}
				}
			}
		}


		/// <summary>
		/// Forwards a command only when a trigger handler is attached and the adapter is
		/// Initialized; otherwise the command is dropped without logging.
		/// </summary>
		public void DeviceCommandReceived(string devCmd)
		{
			if (OnTriggerEvent != null && this._adptrDrv.State == EAdapterState.Initialized)
			{
				if (_mServer.DebugLevel >= (int)EDebugLevel.Debug_Mid)
					_mServer.LogDebug(string.Format("Device Command Received: {0}", devCmd));

				OnTriggerEvent(this, devCmd);
			}
		}


		public virtual string LevelChangeXml()
		{
			IPooledBuffer bsb = BuffersManager.GetBuffer();
			string retVal;

			// Appended before the try, so the catch can still close the element and return partial
			// XML after logging.
			bsb.Append("<Device>\n");

			try
			{
				bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this.ID);
				bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "status", SrvUtil.GetValidXmlText(this.CurrentStatus));
				bsb.Append("</Device>\n");

				retVal = bsb.ToString();
			}
			catch (Exception ex)
			{
				_mServer.LogException("Devide error in 'LevelChangeXml()'.", ex);
				bsb.Append("</Device>\n");
				retVal = bsb.ToString();
			}
			finally
			{
				// The text is taken before the buffer goes back to the pool.
				BuffersManager.ReleaseBuffer(bsb);
			}
			
			return retVal;
		}


		public virtual short DimValue
		{
			get { return dim_by; }
			set { dim_by = value; }
		}


		public virtual short PresetOn
		{
			get
			{
				// A stored 0 reads as 100, but the field itself keeps 0.
				if (preset_on == 0)
					return 100;

				return preset_on;
			}
			set { preset_on = value; }
		}

		
		/// <summary>
		/// For dimmable lighting with preset 60, a level of 59 gives 100 and a level of 20 gives
		/// 60. It reads the raw field, unlike PresetOn, so a stored 0 preset is returned when the
		/// level is more than 2 away. All other devices get 100.
		/// </summary>
		public virtual short GetNextOnLevel()
		{
			if (_deviceModule.IsDimmable && _deviceModule.ModuleClass == EModuleClass.LightingDevice)
			{
				if (Math.Abs(current_level - preset_on) <= 2)
					return 100;

				return preset_on;
			}
			
			return 100;
		}


		public virtual short RampRate
		{
			get { return ramp_rate; }
			set { ramp_rate = value; }
		}

		public string Adapter
		{
			get { return adapter; }
			set { adapter = value; }
		}

		
		public string AProtocol
		{
			get { return _adptprotocol; }
			set
			{
				// Upper-cased so the change test below ignores case. A real protocol change looks
				// the adapter up again after the new protocol is stored.
				value = value.ToUpper();
				
				if (_adptprotocol != value)
				{
					_adptprotocol = value;
					_adptrDrv = _mServer.GetDeviceAdapter(this);
				}
					
				_adptprotocol = value;
			}
		}


        /// <summary>
        /// The cast throws InvalidCastException when the looked-up adapter is not a
        /// BaseAdapterDriver.
        /// </summary>
        public BaseAdapterDriver AdapterDriver { get { return (BaseAdapterDriver) _adptrDrv; } }


		#region IToXmlStr Members
        /// <summary>
        /// Only the name and image are escaped. Status, module, address, protocols, options and the
        /// subclass XML go in as they are. Errors are handled the same way as in LevelChangeXml.
        /// </summary>
        public virtual string ToXml()
        {
			IPooledBuffer bsb = BuffersManager.GetBuffer();
            string retVal;

            bsb.Append("<Device>\n");
        
            try
            {
				bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this.ID);
				bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(this.Name));
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "zoneid", this.ZoneID);
				bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "order", this.Order);
				bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "devimg", SrvUtil.GetValidXmlText(this.ImageUrl));
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "status", this.CurrentStatus);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "module", this.Module);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "address", this.Address);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "dprotocol", this.DProtocol);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "adapter", this.Adapter);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "aprotocol", this.AProtocol);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "options", this.Options);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "notifyflags", this.NotifyFlags);
                bsb.AppendFormat("\t<{0}>{1}</{0}>\n", "visible", this.Visible.ToString().ToLower());
                // Subclass hook for extra child elements, placed before the closing tag.
                bsb.Append(ExtraDeviceXml());
                bsb.Append("</Device>\n");
    
                retVal = bsb.ToString();
            }
            catch (Exception ex)
            {
                _mServer.LogException("Devide error in function 'ToXml()'.", ex);
                bsb.Append("</Device>\n");
                retVal = bsb.ToString();
            }
            finally
            {
                BuffersManager.ReleaseBuffer(bsb);
            }
            
            return retVal;
        }
		#endregion



        public virtual string ExtraDeviceXml()
        {
            return string.Empty;
        }
    
    
        public virtual int ZoneID
        {
            get { return zoneId; }
            set { zoneId = value; }
        }
        
        public virtual int Order
        {
            get { return dorder; }
            set { dorder = value; }
        }
        
        public virtual ushort NotifyFlags
        {
            get { return notify_flags; }
            set { notify_flags = value; }
        }
        
        public virtual bool Visible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }
        
        public virtual string Options
        {
            get { return options; }
            set
            {
                options = value;
                
                // For dimmable lighting devices, the value is read as dim|preset|ramp. For
                // example, "15|80|50" sets all three, and "15|x" sets only DimValue. A missing or
                // unparsable part leaves its setting unchanged.
                if (this.DeviceModule.ModuleClass == EModuleClass.LightingDevice && this.DeviceModule.IsDimmable)
                {
                    string[] vals = value.Split('|');
                    
                    try
                    {
                        DimValue = short.Parse(vals[0]);
                    }
                    catch {}
    
                    try
                    {
                        PresetOn = short.Parse(vals[1]);
                    }
                    catch {}

                    try
                    {
                        RampRate = short.Parse(vals[2]);
                    }
                    catch {}
                }
            }
        }
        
		public virtual object DriverObject
		{
			get { return _driverObj; }
			set { _driverObj = value; }
		}

		public IKnownModule DeviceModule
		{
			get { return _deviceModule; }
			set { _deviceModule = value; }
		}

		/// <summary>
		/// The base status is the level as text; subclasses can report something richer.
		/// </summary>
		public virtual string CurrentStatus
		{
			get { return Level.ToString(); }
		}
		
		public bool IsPersistent
		{
			get { return _isPersistent; }
			set { _isPersistent = value; }
		}
	} // end abstract class DeviceBaseRecord
}
