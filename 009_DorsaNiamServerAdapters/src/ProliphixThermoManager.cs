/*
 * Drives networked thermostats over HTTP. Each thermostat device record handled by this adapter
 * gets a PrlxNtDevice extension, which reads its connection options, posts OID queries to the
 * device's get page and writes the parsed readings back onto the IThermostat record. Startup
 * builds these extensions through InternalInit and then starts a timer; each tick re-runs Init on
 * thermostats not yet found and QueryStatus on found ones. MidnightEvent stops the timer,
 * re-initializes the devices and restarts it. SendCommand parses an automation command into
 * IThermostatSettings, and PrlxNtDevice.SetAll posts the changed values to the pdp page once the
 * device has been found and initialized.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Net;
using System.IO;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// Adapter driver registered under the plugin name PROLIPHIX; polling and re-initialization
    /// only touch device records whose Adapter equals that name.
    /// </summary>
    public sealed class ProliphixThermoManager : AbstractAdapterDriver
    {
#region Fields

        private const string _driverName = "PROLIPHIX";
        private static Version _version = new Version(1, 0, 0);

        private const int RESP_TIMEOUT = 30;    // default response timeout in seconds
        private const int MIN_POLL_SEC = 60;    // minimal period of polling (1 min)
        private const int DEF_POLL_SEC = 120;   // default period of polling (2 mins)
        private const int MAX_POLL_SEC = 3600;  // maximal period of polling (1 hour)
        /// <summary>
        /// Despite the trailing note, this holds milliseconds after InternalSetParams, and
        /// SetupRequest uses it for both Timeout and ReadWriteTimeout of each request.
        /// </summary>
        private int _iRespTimeout;  // response timeout in seconds
        /// <summary>
        /// Kept within MIN_POLL_SEC..MAX_POLL_SEC by InternalSetParams; it is 0 until then, which
        /// StartPollingTimer treats as no polling.
        /// </summary>
        private int _pollingSeconds;
        /// <summary>
        /// Null while stopped; StopPollingTimer disposes and nulls it so that the next
        /// StartPollingTimer creates a fresh timer instead of calling Change.
        /// </summary>
        private Timer _pollingTimer;
        private AutoResetEvent _evRespRcvd;  // response received event

#endregion

#region Public Properties

        public override String PluginName
        {
            get { return _driverName; }
        }

        public override Version PluginVersion
        {
            get { return _version; }
        }

#endregion

#region Public Methods

        /// <summary>
        /// Attaches and initializes an extension for a newly added thermostat record. An existing
        /// PrlxNtDevice extension is kept, so repeating the call doesn't re-run Init. Unlike
        /// InitMyDevices, this method does not check the record's Adapter name.
        /// </summary>
        public override void DeviceAdded(AbstractDevice devrec)
        {
            if (devrec is IThermostat && devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
            {
                if (devrec.DriverExtension == null || (!(devrec.DriverExtension is PrlxNtDevice)))
                {
                    devrec.DriverExtension = new PrlxNtDevice(this, (IThermostat)devrec);
                    ((PrlxNtDevice)devrec.DriverExtension).Init();
                }
            }
        }

        /// <summary>
        /// Dropping the extension removes the device from SetAll and leaves nothing for polling to
        /// reuse; the device record itself is left alone.
        /// </summary>
        public override void DeviceRemoved(AbstractDevice devrec)
        {
            if (devrec is IThermostat && devrec.DriverExtension != null && devrec.DriverExtension is PrlxNtDevice)
                devrec.DriverExtension = null;
        }

        protected override void InternalShutdown()
        {
            StopPollingTimer();
            SrvUtil.DisposeWaitHandle<AutoResetEvent>(ref _evRespRcvd);
        }

        /// <summary>
        /// Example: ResponseTimeout 45 gives _iRespTimeout 45000. PollingSeconds 30 or 7200 falls
        /// outside 60..3600, is replaced by 120 and a warning is logged, while 60 or 3600 are kept.
        /// </summary>
        protected override void InternalSetParams()
        {
            _iRespTimeout = GetParamInt("ResponseTimeout", RESP_TIMEOUT) * 1000;   // get in sec, convert to msec
            _pollingSeconds = GetParamInt("PollingSeconds", DEF_POLL_SEC);
            if (_pollingSeconds < MIN_POLL_SEC || _pollingSeconds > MAX_POLL_SEC)
            {
                _pollingSeconds = DEF_POLL_SEC;
                SrvUtil.mServer.LogWarning(String.Format("{0} Polling value out of range. Reset to default polling ({1} seconds).", _driverName, DEF_POLL_SEC));
            }
        }

        protected override void InternalStartup()
        {
            _evRespRcvd = new AutoResetEvent(false);
            InternalInit();
        }

        /// <summary>
        /// Locks the adapter instance while State moves through Initializing, so the state changes
        /// and device setup run as one step for any caller locking the same object.
        /// </summary>
        private void InternalInit()
        {
            lock (this)
            {
                State = EAdapterState.Initializing;
                // If device setup or the timer start throws, State becomes Offline. If
                // SrvUtil.mServer is still null, the exception is swallowed and State stays
                // Initializing.
                try
                {
                    InitMyDevices();
                    StartPollingTimer();
                    State = EAdapterState.Initialized;
                }
                catch (Exception ex)
                {
                    // was this function called before SrvUtils have been initialized?
                    if (SrvUtil.mServer != null)
                    {
                        SrvUtil.mServer.LogException(string.Format("{0} Initialization Error!", _driverName), ex);
                        State = EAdapterState.Offline;
                    }
                }
            }
        }

        /// <summary>
        /// Stops polling first so that no new tick starts while extensions are checked. The finally
        /// block restarts the timer even when InitMyDevices throws, and that exception then
        /// propagates to the caller.
        /// </summary>
        public override void MidnightEvent()
        {
            StopPollingTimer();
            try
            {
                InitMyDevices();
            }
            finally
            {
                StartPollingTimer();
            }
        }
#endregion

#region Non-Public Methods

        /// <summary>
        /// Walks the devices given for this adapter and gives each matching thermostat that lacks a
        /// PrlxNtDevice extension a new one. It then calls Init on it, which reads its options and
        /// queries it; records that already have an extension are left as they are.
        /// </summary>
        private void InitMyDevices()
        {
            IEnumerator<AbstractDevice> devenum = SrvUtil.mServer.GetDevicesEnumerator(this);

            while (devenum.MoveNext())
            {
                AbstractDevice item = devenum.Current;
                if (item is IThermostat
                    && item.Adapter == PluginName && item.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
                {
                    if (item.DriverExtension == null || (!(item.DriverExtension is PrlxNtDevice)))
                    {
                        item.DriverExtension = new PrlxNtDevice(this, (IThermostat)item);
                        ((PrlxNtDevice)item.DriverExtension).Init();
                    }
                } // is a Thermostat device
            } // while
        }

        private void StartPollingTimer()
        {
            try
            {
                // A period of 0 (parameters not yet set) starts no timer. The first tick fires one
                // full period after start: for example, 120 s gives a due time and period of
                // 120000 ms. An existing timer is only rescheduled with Change.
                if (_pollingSeconds > 0)
                    if (_pollingTimer == null)
                    {
                        _pollingTimer = new Timer(PollingTimerTick, null, _pollingSeconds * 1000, _pollingSeconds * 1000);
                        if (DebugLevel >= 7)
                            SrvUtil.mServer.LogDebug(String.Format("{0}: starting polling thread", _driverName));
                    }
                    else
                        _pollingTimer.Change(_pollingSeconds * 1000, _pollingSeconds * 1000);
            }
            catch (Exception ex)
            {
                SrvUtil.mServer.LogException(String.Format("{0}: error while querying the thermostat(s).", _driverName), ex);
            }
        }

        private void StopPollingTimer()
        {
            if (_pollingTimer != null)
            {
                if (DebugLevel >= 7)
                    SrvUtil.mServer.LogDebug(String.Format("{0}: stopping polling thread", _driverName));
                // Dispose prevents further ticks, but a tick already running continues on its own
                // thread.
                _pollingTimer.Dispose();
                _pollingTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each period. A replaced extension starts with InstanceFound
        /// false, so the check below sends it through Init rather than QueryStatus.
        /// </summary>
        private void PollingTimerTick(Object state)
        {
            IEnumerator<AbstractDevice> devenum = SrvUtil.mServer.GetDevicesEnumerator(this);

            while (devenum.MoveNext())
            {
                AbstractDevice item = devenum.Current;
                if (item is IThermostat && item.Adapter == PluginName && item.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
                {
                    // A thermostat not found yet (created here, or not answering at its Init)
                    // is initialized again, which reads its options and queries it; a found one
                    // is polled.
                    if (item.DriverExtension == null || (!(item.DriverExtension is PrlxNtDevice)))
                    {
                        item.DriverExtension = new PrlxNtDevice(this, (IThermostat)item);
                    }
                    if (((PrlxNtDevice)item.DriverExtension).InstanceFound)
                        ((PrlxNtDevice)item.DriverExtension).QueryStatus();
                    else
                        ((PrlxNtDevice)item.DriverExtension).Init();
                } // is a Thermostat device
            } // while
        }

#endregion

#region AbstractAdapterDriver Members

        /// <summary>
        /// Acts only on a thermostat record with a PrlxNtDevice extension. A command that
        /// SrvUtil.GetThermostatSettings cannot parse (returns null) is logged as an error, and any
        /// exception from parsing or sending is logged rather than thrown.
        /// </summary>
        public override bool SendCommand(AbstractDevice devrec, String command, int repeatCount)
        {
            if ((devrec is IThermostat) && (devrec.DriverExtension != null)
                && devrec.DriverExtension is PrlxNtDevice && devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
            {
                try
                {
                    IThermostatSettings setObj = SrvUtil.GetThermostatSettings(command);
                    if (setObj != null)
                        ((PrlxNtDevice)devrec.DriverExtension).SetAll(this, setObj);
                    else
                        SrvUtil.mServer.LogError(string.Format("{0}: error parsing automation command [{1}]", _driverName, command));
                }
                catch (Exception ex)
                {
                    SrvUtil.mServer.LogException(String.Format("{0}: command processing error.", _driverName), ex);
                }
            }
            return false;
        }

#endregion

#region Internal Helper Classes

        /// <summary>
        /// Per-device extension holding the connection options and the found and initialized flags.
        /// It builds the HTTP requests for one thermostat and maps the replies onto its IThermostat
        /// record.
        /// </summary>
        private class PrlxNtDevice : IDeviceExtension, IHttpRequestSetter
        {
            #region Private Type Declerations

            // the order in this enum is important! Update ALL if you change this!
            private enum EPrlxOid
            {
                /// <summary>
                /// Members must stay contiguous: QueryStatus iterates from HvacMode up to MAX_OID,
                /// so every member in that range is queried, and MAX_OID sizes OidHash.
                /// </summary>
                SystemTime = 0,
                DaylightSaving,
                HvacMode,
                HvacState,
                FanMode,
                FanState,
                HeatSp,
                CoolSp,
                SpStatus,
                CurrentTemp,
                MAX_OID
            }

            /// <summary>
            /// Parses one reply item of the form OID&lt;register&gt;=&lt;value&gt;; for example,
            /// OID4.1.5=725 gives Register 4.1.5 and Value 725.
            /// </summary>
            private struct StructOID
            {
                private String _register;
                private String _value;

                public string Register
                {
                    get { return _register; }
                }

                public string Value
                {
                    get { return _value; }
                }

                /// <summary>
                /// Throws ArgumentException when the item lacks the OID prefix or an '='. The
                /// register is the text between the prefix and the first '=', and the value is
                /// everything after it, so a value may itself contain '='.
                /// </summary>
                public StructOID(String webreceived)
                {
                    int iEq = webreceived.IndexOf('=');
                    if (!webreceived.StartsWith("OID") || iEq < 0)
                        throw new ArgumentException(@"Invalid OID string");
                    _register = webreceived.Substring(3, iEq - 3);
                    _value = webreceived.Substring(iEq + 1);
                }

                public override string ToString()
                {
                    return "OID " + _register + " = " + _value;
                }
            }

            #endregion

            #region Constant Values

            /// <summary>
            /// Query items carry a register with an empty value, such as OID4.1.1=, while set items
            /// fill in the value, such as OID4.1.5=725.
            /// </summary>
            private const string GET_OID = "OID{0}=";
            private const string SET_OID = "OID{0}={1}";

            /// <summary>
            /// Filled with the host, port and page name; getSite serves readings and setSite
            /// accepts changes.
            /// </summary>
            private const String requestUrl = @"http://{0}:{1}/{2}";
            private const String getSite = "get";
            private const String setSite = "pdp";

            /// <summary>
            /// Maps each enum member to its register string. AnalyzeMessage also uses the values to
            /// discard reply registers it does not know.
            /// </summary>
            private static readonly Dictionary<EPrlxOid, String> OidHash;

            #endregion

            #region Private Data Members

            private ProliphixThermoManager _mngr;
            private IThermostat _devrec;
            /// <summary>
            /// Both flags are set in Init only after a successful first query, and SetAll does
            /// nothing until both are true.
            /// </summary>
            private bool _initDone = false;
            /// <summary>
            /// Never reset to false, so once a device is found the timer keeps calling QueryStatus
            /// rather than Init.
            /// </summary>
            private bool _thermostatFound = false;
            /// <summary>
            /// Read from the options string; it stays 0 on a new instance until Init sees at least
            /// two option fields.
            /// </summary>
            private int _port;
            private String _user;
            private String _pass;

            #endregion

            #region Static Members

            static PrlxNtDevice()
            {
                OidHash = new Dictionary<EPrlxOid, string>((int)EPrlxOid.MAX_OID);
                OidHash.Add(EPrlxOid.SystemTime, @"2.5.1");
                OidHash.Add(EPrlxOid.DaylightSaving, @"2.5.2");
                OidHash.Add(EPrlxOid.HvacMode, @"4.1.1");
                OidHash.Add(EPrlxOid.HvacState, @"4.1.2");
                OidHash.Add(EPrlxOid.FanMode, @"4.1.3");
                OidHash.Add(EPrlxOid.FanState, @"4.1.4");
                OidHash.Add(EPrlxOid.HeatSp, @"4.1.5");
                OidHash.Add(EPrlxOid.CoolSp, @"4.1.6");
                OidHash.Add(EPrlxOid.SpStatus, @"4.1.9");
                OidHash.Add(EPrlxOid.CurrentTemp, @"4.3.2.1");
            }

            #endregion

            #region Public Properties

            public bool InstanceFound
            {
                get { return _thermostatFound; }
            }

            #endregion

            #region Constructor

            public PrlxNtDevice(ProliphixThermoManager mngr, IThermostat devrec)
            {
                _mngr = mngr;
                _devrec = devrec;
                // Empty credentials are the default when Options carries no user or password
                // field.
                _user = _pass = String.Empty;
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Options are split on '|': field 0 is not read here, field 1 is the port, field 2 the
            /// user and field 3 the password. For example, '|8080|admin|' gives port 8080, user
            /// admin and an empty password. '||' gives port 80, and 'x|abc' or a port above 65535
            /// also falls back to 80 through the catch.
            /// </summary>
            public void Init()
            {
                // Cleared first so that SetAll stays blocked while options are re-read and the
                // device is queried.
                _initDone = false;
                // parse the options string first
                String[] opts = ((AbstractDevice)_devrec).Options.Split(new char[] { '|' });
                if (opts.Length > 1)
                {
                    try // this is the port number of the thermostat
                    {
                        if (opts[1].Length == 0)
                            opts[1] = @"80";
                        _port = UInt16.Parse(opts[1]);
                    }
                    catch { _port = 80; }
                    // this is optional for username and password
                    if (opts.Length > 2)
                    {
                        _user = opts[2];
                        if (opts.Length > 3)
                            _pass = opts[3];
                    }
                }

                // When the first query returns false, both flags stay false, so the next timer
                // tick calls Init again. Exceptions from the queries are logged, not thrown, so
                // one device cannot break the loop in InitMyDevices or the tick.
                try
                {
                    if (QueryStatus())
                    {
                        _thermostatFound = true;
                        QueryStatus();
                        _initDone = true;
                    }
                }
                catch (Exception ex)
                {
                    SrvUtil.mServer.LogException(String.Format("{0}: error initializing the thermostat.", _driverName), ex);
                }
            }

            /// <summary>
            /// Posts the time as whole seconds since 1970-01-01 to the pdp page. Because
            /// DateTime.Now is used, the count is of local wall-clock seconds rather than UTC, and
            /// F0 rounds away the fraction.
            /// </summary>
            public bool SetClock()
            {
                DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0);
                DateTime now = DateTime.Now;
                TimeSpan span = now - unixStart;

                List<String> httpArgs = new List<String>(OidHash.Count);
                httpArgs.Add(String.Format(SET_OID, OidHash[EPrlxOid.SystemTime], span.TotalSeconds.ToString("F0")));
                httpArgs.Add(@"submit=Submit");
                String postData = String.Join(@"&", httpArgs.ToArray());

                return QueryThermostat(setSite, postData, new HttpReadDoneDelegate(HandleReceivedMessage));
            }

            public bool QueryStatus()
            {
                List<String> oidArr = new List<String>(OidHash.Count);
                for (EPrlxOid curOid = EPrlxOid.HvacMode; curOid < EPrlxOid.MAX_OID; ++curOid)
                {
                    oidArr.Add(String.Format(GET_OID, OidHash[curOid]));
                }
                String postData = String.Join(@"&", oidArr.ToArray());
                return QueryThermostat(getSite, postData, new HttpReadDoneDelegate(HandleReceivedMessage));
            }

            #endregion

            #region Private Methods

            private bool QueryThermostat(String site, String postData, HttpReadDoneDelegate onReadCallback)
            {
                if (_mngr.DebugLevel >= 8)
                    SrvUtil.mServer.LogDebug(String.Format(@"{0}: communicating with thermostat page [/{1}], data=[{2}]", 
                           _mngr.PluginName, site, postData));

                String requestFullUrl = String.Format(requestUrl, ((AbstractDevice)_devrec).Address, _port, site);

                HttpCommHelper httpComm = new HttpCommHelper();

                // Passes this object as the IHttpRequestSetter, whose SetupRequest supplies the
                // headers and timeouts.
                return httpComm.CreateAndProcessRequest(this, onReadCallback,
                      requestFullUrl, "POST", postData, _user, _pass, 1);
            }

            /// <summary>
            /// Both timeouts take _iRespTimeout, which is already in milliseconds. Turning
            /// KeepAlive off and adding no-cache asks for a new connection and an uncached reply on
            /// every poll.
            /// </summary>
            public void SetupRequest(HttpWebRequest request)
            {
                request.UserAgent = @"mServer plugin " + ((AbstractDevice)_devrec).Name;
                request.Timeout =
                request.ReadWriteTimeout = _mngr._iRespTimeout;
                request.ProtocolVersion = new Version(1, 1);
                request.KeepAlive = false;
                request.Headers.Add(@"Cache-Control", "no-cache");
            }

            /// <summary>
            /// Reply path: bytes are converted to text, logged when DebugLevel is 7 or higher, then
            /// parsed into the device record.
            /// </summary>
            private void HandleReceivedMessage(MemoryStream memStream)
            {
                String messageReceived = RequestDataToString(memStream);
                ShowReceived(messageReceived);
                AnalyzeMessage(messageReceived);
            }

            /// <summary>
            /// GetBuffer returns the stream's whole buffer, including unused capacity past Length.
            /// NUL bytes become spaces, and Trim then drops them at both ends.
            /// </summary>
            private string RequestDataToString(MemoryStream memStream)
            {
                String strRes = Encoding.ASCII.GetString(memStream.GetBuffer());
                return strRes.Replace('\0', ' ').Trim();
            }

            private void ShowReceived(String received)
            {
                if (_mngr.DebugLevel >= 7)
                    SrvUtil.mServer.LogDebug(string.Format(@"{0}: received message from the thermostat: [{1}]", 
                        _mngr.PluginName, received));
            }

            /// <summary>
            /// Only the first item is checked for the OID prefix. Every later item goes through
            /// StructOID, so a malformed item throws and the rest of the reply is left unprocessed.
            /// </summary>
            private void AnalyzeMessage(String responseStr)
            {
                if (!responseStr.StartsWith(@"OID"))
                {
                    SrvUtil.mServer.LogError(string.Format(@"{0}: invalid message received. Check if the request wasn't sent properly.", _mngr.PluginName));
                    return;
                }

                String[] responseArr = responseStr.Split('&');
                foreach (String respItem in responseArr)
                {
                    if (String.IsNullOrEmpty(respItem))
                        continue;

                    StructOID oidCur = new StructOID(respItem);
                    // Known registers without a branch below, such as SpStatus or SystemTime, pass
                    // this check but change nothing.
                    if (!OidHash.ContainsValue(oidCur.Register))
                        continue;

                    double temp;
                    // A temperature that fails to parse comes back as -999.0 and leaves the
                    // current value untouched.
                    if (oidCur.Register == OidHash[EPrlxOid.HeatSp]) // HeatSp
                    {
                        temp = GetProliphixTemp(oidCur.Value, _devrec.TempScale);
                        if (temp != -999.0) _devrec.HeatSpTemp = temp;
                    }
                    else if (oidCur.Register == OidHash[EPrlxOid.CoolSp]) // CoolSp
                    {
                        temp = GetProliphixTemp(oidCur.Value, _devrec.TempScale);
                        if (temp != -999.0) _devrec.CoolSpTemp = temp;
                    }
                    else if (oidCur.Register == OidHash[EPrlxOid.CurrentTemp]) // Room temp
                    {
                        temp = GetProliphixTemp(oidCur.Value, _devrec.TempScale);
                        if (temp != -999.0) _devrec.CurrentTemp = temp;
                    }
                    else if (oidCur.Register == OidHash[EPrlxOid.HvacMode]) // HvacMode
                    {
                        // Codes 1 to 4 map to OFF, HEAT, COOL and AUTO, the inverse of SetAll's
                        // mapping; any other code keeps the previous mode.
                        switch(oidCur.Value)
                        {
                            case "1": _devrec.HvacMode = EHvacMode.OFF; break;
                            case "2": _devrec.HvacMode = EHvacMode.HEAT; break;
                            case "3": _devrec.HvacMode = EHvacMode.COOL; break;
                            case "4": _devrec.HvacMode = EHvacMode.AUTO; break;
                        }
                    }
                    else if (oidCur.Register == OidHash[EPrlxOid.HvacState]) // HvacState
                    {
                        // Unlike the mode, an unrecognized state code sets UNKNOWN, so codes 1 and
                        // 7 both report UNKNOWN.
                        switch (oidCur.Value)
                        {
                            case "2": _devrec.HvacState = EHvacState.OFF; break;
                            case "3": _devrec.HvacState = EHvacState.HEAT; break;
                            case "4": _devrec.HvacState = EHvacState.COOL; break;
                            case "5": _devrec.HvacState = EHvacState.FAN_ONLY; break;
                            case "6": _devrec.HvacState = EHvacState.PENDING_TOGGLE; break;
                            default:
                                _devrec.HvacState = EHvacState.UNKNOWN; break;
                        }
                    }
                    else if (oidCur.Register == OidHash[EPrlxOid.FanMode]) // FanMode
                    {
                        // Codes match the ones SetAll sends; any other code keeps the previous fan
                        // mode.
                        switch (oidCur.Value)
                        {
                            case "1": _devrec.FanMode = EFanMode.AUTO; break;
                            case "2": _devrec.FanMode = EFanMode.ON; break;
                            case "3": _devrec.FanMode = EFanMode.CIRCULATE; break;
                        }
                    }
                    else if (oidCur.Register == OidHash[EPrlxOid.FanState]) // FanState
                    {
                        // Code 1 reports UNKNOWN, and codes outside 1 to 3 keep the previous fan
                        // state.
                        switch (oidCur.Value)
                        {
                            case "1": _devrec.FanState = EFanState.UNKNOWN; break;
                            case "2": _devrec.FanState = EFanState.OFF; break;
                            case "3": _devrec.FanState = EFanState.RUNNING; break;
                        }
                    }
                } // foreach
            }

            /// <summary>
            /// Reads tenths of a degree Fahrenheit: '725' gives 72.5, which is converted with
            /// SrvUtil.ConvertToCentigrade when the device record uses Centigrade. A non-integer or
            /// out-of-range string yields the -999.0 marker that callers skip.
            /// </summary>
            private double GetProliphixTemp(String tempStr, ETemperatureScale scale)
            {
                double res;
                try
                {
                    res = Int32.Parse(tempStr) / 10.0;
                    if (_devrec.TempScale == ETemperatureScale.Centigrade)
                        res = SrvUtil.ConvertToCentigrade(res);
                }
                catch
                {
                    res = -999.0;
                }
                return res;
            }

            /// <summary>
            /// A -999.0 setpoint or an UNKNOWN mode counts as not supplied and is left out, so only
            /// the given values are posted. Nothing is sent if no value is given or the device is
            /// not both found and initialized.
            /// </summary>
            public void SetAll(ProliphixThermoManager mngr, IThermostatSettings settings)
            {
                if (_thermostatFound && _initDone)
                {
                    List<String> httpArgs = new List<String>(4);

                    if (settings.HeatSp != -999.0)
                    {
                        // Converts Centigrade setpoints to Fahrenheit inside the settings object
                        // itself. They are then sent as truncated tenths: 72.5 F goes out as
                        // OID4.1.5=725.
                        if (_devrec.TempScale == ETemperatureScale.Centigrade)
                            settings.HeatSp = SrvUtil.ConvertToFahrenheit(settings.HeatSp);
                        httpArgs.Add(String.Format(SET_OID, OidHash[EPrlxOid.HeatSp], (int)(settings.HeatSp * 10.0)));
                    }
                    if (settings.CoolSp != -999.0)
                    {
                        if (_devrec.TempScale == ETemperatureScale.Centigrade)
                            settings.CoolSp = SrvUtil.ConvertToFahrenheit(settings.CoolSp);
                        httpArgs.Add(String.Format(SET_OID, OidHash[EPrlxOid.CoolSp], (int)(settings.CoolSp * 10.0)));
                    }

                    if (settings.HvacMode != EHvacMode.UNKNOWN)
                    {
                        int hvacMode = 0;
                        switch (settings.HvacMode)
                        {
                            case EHvacMode.OFF: hvacMode = 1; break;
                            case EHvacMode.HEAT: hvacMode = 2; break;
                            case EHvacMode.COOL: hvacMode = 3; break;
                            case EHvacMode.AUTO: hvacMode = 4; break;
                        }
                        httpArgs.Add(String.Format(SET_OID, OidHash[EPrlxOid.HvacMode], hvacMode));
                    }

                    if (settings.FanMode != EFanMode.UNKNOWN)
                    {
                        int fanMode = 0;
                        switch (settings.FanMode)
                        {
                            case EFanMode.AUTO: fanMode = 1; break;
                            case EFanMode.ON:   fanMode = 2; break;
                            case EFanMode.CIRCULATE: fanMode = 3; break;
                        }
                        httpArgs.Add(String.Format(SET_OID, OidHash[EPrlxOid.FanMode], fanMode));
                    }

                    // if we were supplied with any settings:
                    if (httpArgs.Count > 0)
                    {
                        String postData = String.Join(@"&", httpArgs.ToArray());
                        // The reply goes through HandleReceivedMessage, so any OID pairs it
                        // contains update the record just as a status reply does.
                        QueryThermostat(setSite, postData + "&submit=Submit", new HttpReadDoneDelegate(HandleReceivedMessage));
                    }
                } // if thermostatInstanceFound && initDone
            }

            #endregion
        }

#endregion
    }
}
