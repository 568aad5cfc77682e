/*
 * Each instance is one list-view row describing a single Z-Wave device. CreateLocalDevice stores
 * the controller in a static field that every row shares, then SetDeviceInfo fills the ID and type
 * columns and builds a description. The description depends on whether the device is a controller,
 * a static controller, a general thermostat, or anything else, which is handled as a switch.
 * SetDeviceInfo then queues ShowExtendedDetails on the thread pool, which later reads association
 * and configuration data into _extraInfo. That extra text appears only when the Level or
 * thermostat setters next rebuild the description.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using ControlThink.ZWave;
using ControlThink.ZWave.Devices;
using ControlThink.ZWave.Devices.Specific;
using System.Threading;

namespace DorsaNia.ZWaveController
{
    class LocalZwDevice : ListViewItem
    {
        /// <summary>
        /// These are indexes into SubItems. Index 0 is the item's own text, and 1 to 3 are among
        /// the four sub-items the constructor adds.
        /// </summary>
        private const int ITEM_ID = 0;
        private const int ITEM_TYPE = 1;
        private const int ITEM_INFO = 2;
        private const int ITEM_EVENT = 3;

        /// <summary>
        /// Every CreateLocalDevice call overwrites this field. SetDeviceInfo and
        /// ShowExtendedDetails compare device node IDs against it.
        /// </summary>
        private static ControlThink.ZWave.ZWaveController _zwc;

        private string type;
        private string _extraInfo = string.Empty;
        private int _nodeId;
        private string _level;
        private bool _pollEnabled;
        private TimeSpan _pollInterval;
        private string _devInfo;

        private Temperature _thermoTemp;
        private Temperature _thermoSpHi;
        private Temperature _thermoSpLo;
        private ThermostatMode _thermoMode;
        private ThermostatFanMode _thermoFanMode;
        private ThermostatFanState _thermoFanState;
        private ThermostatOperatingState _thermoOpState;

        public static LocalZwDevice CreateLocalDevice(ControlThink.ZWave.ZWaveController zwc, ZWaveDevice dev)
        {
            // This must be set before SetDeviceInfo, because the static-controller branch reads
            // _zwc.NodeID.
            _zwc = zwc;
            LocalZwDevice ld = new LocalZwDevice();
            ld.SetDeviceInfo(dev);
            return ld;
        }

        private LocalZwDevice()
        {
            // Four empty sub-items are added so that the index constants can be used as SubItems
            // indexes.
            this.SubItems.Add( string.Empty );
            this.SubItems.Add( string.Empty );
            this.SubItems.Add( string.Empty );
            this.SubItems.Add( string.Empty );
        }

        public int NodeId
        {
            get { return _nodeId; }
        }

        /// <summary>
        /// The getter can also return the fallback texts from SetDeviceInfo, such as "no response",
        /// rather than a numeric level.
        /// </summary>
        public string Level
        {
            get { return _level; }
            set
            {
                _level = value;
                UpdateSwitchInfo();
            }
        }

        /// <summary>
        /// Each thermostat setter stores one reading and rebuilds the whole readings string from
        /// all seven fields, so fields not yet set show whatever they currently hold.
        /// </summary>
        public Temperature ThermoTemp
        {
            set
            {
                _thermoTemp = value;
                UpdateThermostatInfo();
            }
        }

        public Temperature ThermoSpHi
        {
            set
            {
                _thermoSpHi = value;
                UpdateThermostatInfo();
            }
        }

        public Temperature ThermoSpLo
        {
            set
            {
                _thermoSpLo = value;
                UpdateThermostatInfo();
            }
        }

        public ThermostatMode ThermoMode
        {
            set { _thermoMode = value; UpdateThermostatInfo(); }
        }

        public ThermostatFanMode ThermoFanMode
        {
            set { _thermoFanMode = value; UpdateThermostatInfo(); }
        }

        public ThermostatFanState ThermoFanState
        {
            set {
                _thermoFanState = value; 
                UpdateThermostatInfo(); 
            }
        }

        public ThermostatOperatingState ThermoOpState
        {
            set { 
                _thermoOpState = value;
                UpdateThermostatInfo(); 
            }
        }

        public override string ToString()
        {
            // The ID is padded to three digits, so node 5 gives "005" and 123 stays "123". The
            // type is padded to 25 characters so rows line up.
            return string.Format("ID: {0:00#}: {1} - {2}",
                _nodeId,
                type.PadRight(25),
                _devInfo);
        }

        private void UpdateSwitchInfo()
        {
            _devInfo = string.Format("Level={0}, Poll Enabled={1}, Poll Interval={2} {3}"
                , _level
                , _pollEnabled
                , _pollInterval
                , _extraInfo);
            SubItems[ITEM_INFO].Text = _devInfo;
        }

        private void UpdateThermostatInfo()
        {
            // The scale is guessed from the setpoints. If either is 40 or more, it is taken as
            // Fahrenheit. Setpoints of 68 and 72 give 'F', while 20 and 24 give 'C'.
            char scale = (_thermoSpLo.Value >= 40 || _thermoSpHi.Value >= 40) ? 'F' : 'C';
            _devInfo = string.Format("Readings: {0}|{1}|{2}|{3}|{4}:{5}|{6}:{7} {8}"
                , scale
                , _thermoTemp.Value
                , _thermoSpHi.Value
                , _thermoSpLo.Value
                , _thermoMode.ToString()
                , _thermoOpState.ToString()
                , _thermoFanMode.ToString()
                , _thermoFanState.ToString()
                , _extraInfo
                );
            SubItems[ITEM_INFO].Text = _devInfo;
        }

        private void SetDeviceInfo(ZWaveDevice dev)
        {
            _nodeId = dev.NodeID;
            SubItems[ITEM_ID].Text = this._nodeId.ToString("00#");
            // A full type name such as "A.B.GeneralThermostat" is cut to "GeneralThermostat". With
            // no dot, LastIndexOf returns -1 and Substring(0) keeps the whole name.
            string tmpType = dev.GetType().ToString();
            type = tmpType.Substring(tmpType.LastIndexOf('.') + 1);
            SubItems[ITEM_TYPE].Text = type;

            // The controller branches set only _devInfo, which ToString uses. The info column
            // itself is written only by the two Update methods.
            if (dev is Controller)
            {
                _devInfo = string.Format("{0} controller."
                    , ((Controller)dev).IsPrimaryController ? "Primary" : "Secondary");
            }
            else if (dev is StaticController)
            {
                // When this static controller is the local one, its details are read from _zwc,
                // with HomeID formatted in hex, so 255 shows as "0xFF".
                if (dev.NodeID == _zwc.NodeID)
                {
                    _devInfo = string.Format("PC Z-Wave Controller, {0}, {1} Static Update, HomeID=0x{2:X}."
                        , _zwc.IsPrimaryController ? "Primary" : "Secondary"
                        , _zwc.IsStaticUpdateController ? "Is" : "Is Not"
                        , _zwc.HomeID
                        );
                }
                else
                {
                    _devInfo = string.Format("This is a static controller, {0}, {1} Static Update"
                        , ((StaticController)dev).IsPrimaryController ? "Primary" : "Secondary"
                        , ((StaticController)dev).IsStaticUpdateController ? "Is" : "Is Not"
                        );
                }
            }
            else if (dev is GeneralThermostat)
            {
                GeneralThermostat thermo = dev as GeneralThermostat;
                // If any reading throws, the error text replaces the description. Fields read
                // before the failure keep their new values.
                try
                {
                    this._thermoTemp = thermo.ThermostatTemperature;
                    this._thermoSpHi = thermo.ThermostatSetpoints[ThermostatSetpointType.Heating_1].Temperature;
                    this._thermoSpLo = thermo.ThermostatSetpoints[ThermostatSetpointType.Cooling_1].Temperature;
                    this._thermoMode = thermo.ThermostatMode;
                    this._thermoFanMode = thermo.ThermostatFanMode;
                    this._thermoFanState = thermo.ThermostatFanState;
                    this._thermoOpState = thermo.ThermostatOperatingState;
                    UpdateThermostatInfo();
                }
                catch (Exception x)
                {
                    _devInfo = "Error getting thermostat readings, " + x.Message;
                }
            }
            else // Switch
            {
                string lvl;
                // A failing level read maps to fixed text by exception kind, so the switch row is
                // still built.
                try
                {
                    lvl = dev.Level.ToString();
                }
                catch ( NotSupportedException )
                {
                    lvl = "not supported";
                }
                catch ( DeviceNotRespondingException )
                {
                    lvl = "no response"; 
                }
                catch
                {
                    lvl = "unknown";
                }
                _level = lvl;
                _pollEnabled = dev.PollEnabled;
                _pollInterval = dev.PollInterval;
                UpdateSwitchInfo();
            }

            // The slow device queries run on a pool thread after this method returns. The worker
            // writes only _extraInfo, not the list view.
            ThreadPool.QueueUserWorkItem( ShowExtendedDetails, dev );
        }

        private void ShowExtendedDetails( object state )
        {
            ZWaveDevice dev = state as ZWaveDevice;
            try
            {
                // wait for a random period
                Thread.Sleep( new Random().Next( 4000 ) + 1000 );

                //
                // is this controller is a member of one of this device's groups?
                //
                bool isAssociatedWithUs = false;

                // Group index 1 is association group 1. The loop checks whether the local
                // controller's node ID is among its members.
                if ( dev.Groups != null && dev.Groups.Count > 0 )
                {
                    // grab group 1
                    foreach ( ZWaveDevice d in dev.Groups[1/*association group 1*/] )
                    {
                        if ( d.NodeID == _zwc.NodeID )
                        {
                            isAssociatedWithUs = true;
                            break;
                        }
                    }
                }

                // config params
                int nParmams = 0;
                string sParams = string.Empty;
                if ( dev.ConfigurationParameters != null )
                {
                    StringBuilder sb = new StringBuilder();
                    // Parameter numbers 0 to 255 are probed as bytes, and null entries are
                    // skipped. The first exception ends the scan and keeps what was gathered so
                    // far.
                    for ( int pp = 0; pp < 256; pp++ )
                    {
                        try
                        {
                            ConfigurationParameter cp = dev.ConfigurationParameters[(byte)pp];
                            if ( cp != null )
                            {
                                // The printed "param" is the running count, not the probed number.
                                // Parameters found at 3 and 7 print as 0 and 1.
                                sb.AppendFormat( "\t\tparam={0,3}\tlength={1,3}, value={2,3}\n",
                                    nParmams, cp.Length, cp.Value );
                                nParmams++;
                            }
                        }
                        catch ( Exception x )
                        {
                            Console.WriteLine( x );
                            break;
                        }
                    }
                    sParams = sb.ToString();
                }
                // dev.Groups is read here without the earlier null check. If it is null, the
                // exception goes to the outer catch.
                _extraInfo = string.Format( "[groups={0} (associated with the controller: {1}) has {2} parameters: {3}]",
                    dev.Groups.Count,
                    isAssociatedWithUs,
                    nParmams,
                    sParams );
            }
            catch ( Exception x )
            {
                // On any failure, the extra text becomes the bracketed message, and the full
                // exception is traced.
                _extraInfo = " [" + x.Message + "]";
                Trace.TraceError( x.ToString() );
            }
        }
    }
}
