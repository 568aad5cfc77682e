/*
 * Drives a lighting controller over a serial port by sending ASCII text commands and mapping its
 * status reports back onto server devices. Each reply ends with '>'. InternalStartup creates
 * HardwareDrvr and the reply event, then InternalInit polls the controller with NOECHO, VER and
 * then HOUSE. Once the controller is found, a RakoDevice extension is attached to each device of
 * this adapter. SendCommand turns ON, OFF, DIM and BRIGHT into a 0–100 level, and RakoDevice sends
 * ROOM, CHANNEL, then OFF or LEVEL through WriteToDevice, which allows one write at a time and
 * blocks until a reply or the timeout. Incoming text goes through the dispatcher to
 * MessageArrived, which signals the reply event and parses '<room:channel:status' reports.
 */
namespace DorsaNia.mServer.Adapters
{
    #region USING DIRECTIVES

    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;
    using System.Text;

    using DorsaNia.mHome.Api;
    using DorsaNia.mServer.Api;
    using DorsaNia.mServer.CommLib;

    #endregion

    /// <summary>
    /// All hardware access goes through the single HardwareDrvr in _commDrv, which is null before
    /// startup, after shutdown and when startup parameters are missing; most entry points check it
    /// before use.
    /// </summary>
    public sealed class RakoManager : AbstractAdapterDriver
    {
        #region PRIVATE ENUMS
        // ReSharper disable UnusedMember.Local
        private enum EEpromAddress : byte
        {
            Scene1Preset = 1,
            Scene2Preset = 2,
            Scene3Preset = 3,
            Scene4Preset = 4,
            StartModeAfterPwrFail = 9,
            IgnoreProgMode = 22,
            IgnoreGrpCmds = 23,
            IgnoreHouseCmd = 24,
            UseProfile = 26,
            SceneFadeRate = 34,
            SceneFadeDecayRate = 36,
            ManualFadeRateMax = 40,
            ManualFadeRateAccel = 48,
            ManualFadeRateStart = 50
        };
        private enum EAppCmdsInst : byte
        {
            OFF = 0,
            LIGHT_UP = 1,
            LIGHT_DN = 2,
            PSWITCH1 = 3,
            PSWITCH2 = 4,
            PSWITCH3 = 5,
            PSWITCH4 = 6,
            PROG_MODE = 7,
            IDENT = 8,
            LOW_BATTERY = 10,
            EEPROM_WRITE = 11,
            LEVEL_SET = 12,
            STORE = 13,
            STOP = 15
        };
        private enum EAppCmdsProg : byte
        {
            LIGHT_UP = 1,
            LIGHT_DN = 2,
            STORE_AND_IDENT = 3,
            CHANNEL_UP = 4,
            CHANNEL_DN = 5,
            IDENT = 8,
            LOW_BATTERY = 10,
            EEPROM_WRITE = 11,
            LEVEL_SET = 12,
            STORE = 13,
            EXIT = 14,
            STOP = 15
        };
        /// <summary>
        /// Maps of commands
        /// </summary>
        private enum EDictCommand
        {
            /// <summary>
            /// The member's name, not its number, is the text sent on the wire, because
            /// HardwareMessage concatenates the enum and the enum converts to its name; e.g. ROOM
            /// with data "3" sends "ROOM 3" plus a carriage return, so renaming a member changes
            /// the protocol.
            /// </summary>
            DUMMY_CODE = 0,
            OK,
            /// <summary>
            /// Short and long spellings both exist; the code here sends HOUSE, ROOM, CHANNEL, OFF,
            /// LEVEL, NOECHO and VER.
            /// </summary>
            HO, HOUSE,
            RO, ROOM,
            CH, CHANNEL,
            SC, SCENE,
            OFF,
            LEVEL,
            STORE,
            RESET,
            VER,
            STATUS,
            COMMAND,
            ADD, ADDRESS,
            DAT, DATA,
            NOECHO,
            ECHO,
            SET
        }
        // ReSharper restore UnusedMember.Local
        #endregion

        #region WIRE PROTOCOL - HARDWARE STRUCTURE

        struct HardwareMessage
        {
            readonly EDictCommand _cmd;
            readonly string _data;
            /// <summary>
            /// Caches the composed text; since this is a struct, the cache lives only in the copy
            /// whose getter ran, and copies passed by value compose it again.
            /// </summary>
            string _stringToSend;

            public HardwareMessage(EDictCommand msgCmd)
                : this(msgCmd, string.Empty)
            {
            }

            /// <summary>
            /// data must not be null, because StringToSend reads its Length.
            /// </summary>
            public HardwareMessage(EDictCommand msgCmd, string data)
            {
                _cmd = msgCmd;
                _data = data;
                _stringToSend = string.Empty;
            }

            public EDictCommand Command { get { return _cmd; } }
            public string Data { get { return _data; } }
            public string StringToSend
            {
                get
                {
                    // An empty cache means the text is not composed yet; e.g. LEVEL with "128"
                    // becomes "LEVEL 128", while VER with empty data becomes just "VER".
                    if (_stringToSend.Length == 0)
                    {
                        if (_data.Length > 0)
                            _stringToSend = String.Concat(_cmd, " ", _data);
                        else
                            _stringToSend = String.Concat(_cmd);
                    }
                    return _stringToSend;
                }
            }

            public byte[] DataToSend
            {
                // A carriage return terminates each command, and ASCII encoding replaces any
                // non-ASCII character in the data with '?'.
                get { return Encoding.ASCII.GetBytes(StringToSend + "\r"); }
            }
        }

        #endregion

        #region HARDWARE DRIVER
        /// <summary>
        /// Wraps BufferedComm for one serial port configured from the COMPort, BAUD and
        /// KeepPortOpen parameters, serialises writes, and turns each '&gt;'-terminated block of
        /// received bytes into either an asynchronous message or a direct signal of the manager's
        /// reply event.
        /// </summary>
        private class HardwareDrvr : BufferedComm
        {
            private readonly RakoManager _mngr;
            public AsynchMsgDelegate OnAsynchMessageReceived;

            private readonly object _syncLock = new object();

            private readonly InOrderDispatcher _dispatcher = new InOrderDispatcher();

            public bool IsAvailable
            { get { return (PortStatus(CommPortName) == EPortStatus.Available); } }

            public void ReportUnavailable()
            {
                SrvUtil.mServer.LogError(String.Format("{0}: Serial port [{1}] is not available!", _mngr.PluginName, CommPortName));
            }

            /// <summary>
            /// Write gate: it is set under _syncLock before a send and cleared with PulseAll after
            /// the reply wait, so a second caller waits for the whole request and reply cycle, not
            /// just the send.
            /// </summary>
            private bool _busy;

            private int _baud;
            private bool _bKeepPortOpen = true;

            internal HardwareDrvr(RakoManager rakoManager)
                : base(rakoManager.DebugLevel)
            {
                _mngr = rakoManager;
                _baud = _mngr.GetParamInt("BAUD", 0);
                _bKeepPortOpen = _mngr.GetParamBool("KeepPortOpen", false);

                string comPort = _mngr.GetParamStr("COMPort", string.Empty).ToUpper();
                CommPortName = comPort;

                // An empty port name or a zero baud rate (the default when BAUD is absent) counts
                // as missing; the throw leaves InternalStartup before _commDrv is assigned, so it
                // stays null.
                if (CommPortName.Length == 0 || _baud == 0)
                    throw new AuServerException(AuServerError.MISSING_PARAMETER,
                                            String.Format("{0}: missing PORT and/or BAUD parameters", _mngr.PluginName));
            }

            protected override void OnRxChar(byte ch)
            {
                lock (_syncLock)
                {
                    // '>' is the controller's prompt ending a reply, so everything buffered up to
                    // it is handed on as one message.
                    if (ch == '>') // got a message
                    {
                        byte[] buffer = GetReceivedBytes();

                        // Without a handler, for example before InternalStartup wires
                        // MessageArrived, the reply is only signalled so a waiting WriteToDevice
                        // can return; the same lock is held by WriteToDevice while sending, so
                        // reply handling waits until Send returns.
                        if (OnAsynchMessageReceived != null)
                        {
                            // The handler runs on a pool thread so the receive path is not blocked
                            // by parsing and logging. Any handler exception is swallowed so it
                            // cannot escape onto that thread.
                            DispatchMessage(buffer);
                        }
                        else
                            _mngr._evRespRcvd.Set();
                    }
                }
            }

            // Messages are handled one at a time, in the order they were received.
            private void DispatchMessage(byte[] data)
            {
                // The delegate is copied so an unsubscribe between the check and the call cannot
                // leave a null to invoke.
                AsynchMsgDelegate handler = OnAsynchMessageReceived;
                if (handler != null)
                    _dispatcher.Post(() => handler(data));
            }

            internal bool WriteToDevice(HardwareMessage msg)
            {
                return WriteToDevice(msg, true);
            }

            /// <summary>
            /// Returns true only when some reply arrives within _iRespTimeout, and false on a send
            /// error or timeout; with doLogMsg false, DebugLevel is zeroed for the send and the
            /// debug log shows a mask instead of the text.
            /// </summary>
            internal bool WriteToDevice(HardwareMessage msg, bool doLogMsg)
            {
                bool bRslt;
                lock (_syncLock)
                {
                    while (_busy) Monitor.Wait(_syncLock);
                    _busy = true;
                }
                try
                {
                    // The port opens lazily, so the first write after any Close reopens it; with
                    // KeepPortOpen false, the finally block closes it again after every message.
                    if (!Online)
                        Open();

                    int debugLevel = DebugLevel;
                    // DebugLevel is driver-wide state, so the saved value is restored in the
                    // finally below even when Send throws.
                    if (!doLogMsg)
                        DebugLevel = 0;
                    try
                    {
                        try
                        {
                            lock (_syncLock)
                            {
                                // Resetting under the lock that OnRxChar takes clears a stale
                                // signal from an earlier reply, and the reply to this message can
                                // only be signalled after Send returns, so it is not lost.
                                _mngr._evRespRcvd.Reset();
                                Send(msg.DataToSend);
                            }
                        }
                        catch (CommPortException)
                        {
                            // After a port error the port is closed and, if it should stay open,
                            // reopened at once; the return still runs the outer finally, which
                            // releases _busy.
                            Close();
                            if (_bKeepPortOpen)
                                Open();
                            return false;
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        DebugLevel = debugLevel;
                    }

                    if (_mngr.DebugLevel >= 3)
                        SrvUtil.mServer.LogDebug(String.Concat(_mngr.PluginName, " message sent (W): [",
                                    (doLogMsg ? msg.StringToSend : "*** MASKED FOR SECURITY REASONS ***"), "]"));

                    // The AutoResetEvent clears itself on a successful wait, so one reply
                    // satisfies only one write.
                    bRslt = _mngr._evRespRcvd.WaitOne(_mngr._iRespTimeout, false);
                }
                finally
                {
                    if (!_bKeepPortOpen)
                        Close();
                    lock (_syncLock)
                    {
                        _busy = false;
                        Monitor.PulseAll(_syncLock);
                    }
                }

                return bRslt;
            }

            protected override CommBaseSettings CommSettings()
            {
                CommBaseSettings cs = new CommBaseSettings();
                // Request-to-send hardware handshake; the read timeout takes the current
                // _iRespTimeout, which InitTheSystem raises after failed polls.
                cs.SetStandard(CommPortName, _baud, Handshake.RequestToSend);
                cs.m_readTimeout = _mngr._iRespTimeout;
                cs.m_autoReopen = _bKeepPortOpen;
                // The settings are logged once per initialisation, because InitTheSystem sets the
                // flag and the first call here clears it.
                if (_mngr._bShowOpenMessage)
                {
					SrvUtil.mServer.LogInfo(String.Concat("Opened ", _mngr.PluginName, " [", cs.ToString(), "]"));
                    _mngr._bShowOpenMessage = false;
                }

                return cs;
            }
        }
        #endregion

        #region RAKO DEVICE
        /// <summary>
        /// Per-device extension holding the room and channel parsed from the address, e.g. "3:2"
        /// gives room 3 and channel 2, and sending level changes for that pair.
        /// </summary>
        private class RakoDevice : IDeviceExtension
        {
            private const int TotalRegisters = 14;
            readonly AbstractDevice _devrec;
            private readonly int _room;
            private readonly int _channel;

            public RakoDevice(AbstractDevice devrec)
            {
                _devrec = devrec;
                // An address without a colon throws IndexOutOfRangeException and a non-numeric
                // part throws FormatException, both inside DeviceAdded or GetSystemData.
                string[] splt = devrec.Address.Split(':');
                _room = Int32.Parse(splt[0]);
                _channel = Int32.Parse(splt[1]);
            }

            /// <summary>
            /// Serialises AsynchInit runs for this device so overlapping initialisations do not
            /// interleave their messages.
            /// </summary>
            private readonly object _syncLock = new object();

            /// <summary>
            /// The work is queued to the thread pool, so Init returns before any traffic; nothing
            /// is queued while the manager has no driver.
            /// </summary>
            public void Init(RakoManager mngr)
            {
                if (mngr._commDrv != null)
                    ThreadPool.QueueUserWorkItem(AsynchInit, mngr);
            }

            /// <summary>
            /// state must be the RakoManager that Init queued; exceptions are logged here because
            /// they would otherwise be unhandled on a pool thread.
            /// </summary>
            public void AsynchInit(object state)
            {
                RakoManager mngr = state as RakoManager;
                try
                {
                    lock (_syncLock)
                    {
                        GetAllRegisters(mngr);
                        QueryStatus(mngr);
                    }
                }
                catch (Exception ex)
                {
                    SrvUtil.mServer.LogException(String.Format("{0}: error initializing the device.", _driverName), ex);
                }
            }

            private bool GetAllRegisters(RakoManager mngr)
            {
                return true;
            }

            public bool QueryStatus(RakoManager mngr)
            {
                return true;
            }

            /// <summary>
            /// Levels at or below zero send OFF; others are clamped to 100 and scaled to 0–255, so
            /// 1 gives Math.Round(2.55) = 3, 50 gives Math.Round(127.5) = 128 (midpoints round to
            /// even), and 100 gives 255.
            /// </summary>
            public bool SetSwitchLevel(RakoManager mngr, int level)
            {
                if (mngr._commDrv != null)
                {
                    // The manager lock keeps this call's ROOM, CHANNEL and level messages
                    // together, so another device cannot change the selected room and channel
                    // between them.
                    lock (mngr._syncLock)
                    if (SetRoomAndChannel(mngr))
                    {
                        HardwareMessage msg;
                        if (level <= 0)
                            msg = new HardwareMessage(EDictCommand.OFF);
                        else
                        {
                            if (level > 100) level = 100;
                            string val = Convert.ToString((byte)(Math.Round((255.00 * level) / 100.00)));
                            msg = new HardwareMessage(EDictCommand.LEVEL, val);
                        }

                        if (mngr._commDrv.WriteToDevice(msg))
                        {
                            // The level is stored only after the controller replied; a
                            // non-positive value is stored as given, e.g. OFF from SendCommand
                            // stores -1.
                            _devrec.Level = level;
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Both writes must be answered; if ROOM gets no reply, CHANNEL is not sent.
            /// </summary>
            private bool SetRoomAndChannel(RakoManager mngr)
            {
                HardwareMessage msg = new HardwareMessage(EDictCommand.ROOM, _room.ToString());
                if (mngr._commDrv.WriteToDevice(msg))
                {
                    msg = new HardwareMessage(EDictCommand.CHANNEL, _channel.ToString());
                    if (mngr._commDrv.WriteToDevice(msg))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        #endregion

        #region PRIVATE CONSTANTS
        private const string _driverName = "RAV232";
        private static Version _version = new Version(1, 3, 0);

        /// <summary>
        /// Attempt count shared by the initial poll loop and GenericRequest; SERIAL_XM_MSEC_ADD is
        /// the timeout increase per failed poll, and SERIAL_TIMEOUT is the default ResponseTimeout
        /// in milliseconds.
        /// </summary>
        private const int SERIAL_XM_RETIRES     = 3;
        private const int SERIAL_XM_MSEC_ADD    = 100;
        private const int SERIAL_TIMEOUT        = 950;

        /// <summary>
        /// Pause in milliseconds after each failed GenericRequest write.
        /// </summary>
        private const int MIN_RX_TICKS          = 250;

        #endregion

        #region PRIVATE MEMBERS

        private readonly object _syncLock = new object();
        /// <summary>
        /// Becomes true only after HOUSE is answered; while it is false, SendCommand reruns
        /// initialisation and DeviceAdded and MidnightEvent do nothing.
        /// </summary>
        private bool _deviceFound;
        private HardwareDrvr _commDrv;
        private int _iRespTimeout;
        /// <summary>
        /// Signalled by OnRxChar or MessageArrived when a reply ends; WriteToDevice resets it
        /// before sending and waits on it afterwards.
        /// </summary>
        private AutoResetEvent _evRespRcvd;
        /// <summary>
        /// Set by a status 7 report and cleared by status 14 or by InternalSetParams; while set,
        /// UpdateServerDeviceStatus drops other reports.
        /// </summary>
        private bool _isProgMode;
        private byte _houseCode;
        private bool _bShowOpenMessage = true;
        #endregion


        #region IMPLEMENTATION

        #region Overrides of AbstractAdapterDriver

        public override string PluginName
        {
            get { return _driverName; }
        }

        public override Version PluginVersion
        {
            get { return _version; }
        }

        /// <summary>
        /// Devices added before the controller is found get their extensions later from
        /// GetSystemData.
        /// </summary>
        public override void DeviceAdded(AbstractDevice devrec)
        {
            if (_deviceFound && _commDrv != null)
                if (devrec.DriverExtension == null)   // in the case of RAKO RAV232 we don't read eeprom any way... Query is enough.
                {
                    devrec.DriverExtension = new RakoDevice(devrec);
                    ((RakoDevice)devrec.DriverExtension).Init(this);
                }
        }

        public override void DeviceRemoved(AbstractDevice devrec)
        {
            devrec.DriverExtension = null;
        }

        /// <summary>Hook method to shutdown a derived driver.</summary>
        /// <remarks>Override this method to create your own driver shutdown.</remarks>
        /// <seealso cref="InternalStartup"/>
        protected override void InternalShutdown()
        {
            // The handler is detached before the port is disposed, and only then is the reply
            // event released.
            _deviceFound = false;
            if (_commDrv != null)
            {
                _commDrv.OnAsynchMessageReceived -= MessageArrived;
                _commDrv.Dispose();
                _commDrv = null;
                SrvUtil.DisposeWaitHandle(ref _evRespRcvd);
            }
        }

        /// <summary>Hook method to assign and verify driver specific parameters.</summary>
        /// <remarks>Called after the plugin is successfully activated and any time a event record parameters are changed. Override this method to set and verify your own parameters. The arguments for this method are global static objects.</remarks>
        protected override void InternalSetParams()
        {
            // Rereading the parameter undoes any increase InitTheSystem added to the response
            // timeout.
            _iRespTimeout = GetParamInt("ResponseTimeout", SERIAL_TIMEOUT);
            int houseCode = GetParamInt("HouseCode", 0);
            // Values outside 0–255 fall back to 1, while a missing HouseCode yields the default 0,
            // which is in range and used as it is.
            if (houseCode < 0 || houseCode > 255)
            {
                _houseCode = 1;
                SrvUtil.mServer.LogError(String.Format("{0} house coed value out of range or doesn't exist. Reset to default house code 1.", _driverName));
            }
            else
                _houseCode = (byte)houseCode;
            _isProgMode = false;
        }

        /// <summary>Hook method to initialize and startup a derived driver.</summary>
        /// <remarks>Called after the plugin is successfully activated. Override this method to create your own driver startup.</remarks>
        /// <seealso cref="InternalShutdown"/>
        protected override void InternalStartup()
        {
            // If this constructor throws for missing parameters, no handler, event or
            // initialisation follows.
            _commDrv = new HardwareDrvr(this);
            _commDrv.OnAsynchMessageReceived += MessageArrived;
            _evRespRcvd = new AutoResetEvent(false);

            InternalInit();
        }

        private void InternalInit()
        {
            lock (_syncLock)
            {
                if (_commDrv == null)
                    throw new ApplicationException("Must set a device first.");

                // State goes to Initializing, then to Initialized only when HOUSE was answered,
                // and otherwise to Offline.
                State = EAdapterState.Initializing;
                if (_commDrv.IsAvailable)
                {
                    try
                    {
                        InitTheSystem();
                        State = _deviceFound ? EAdapterState.Initialized : EAdapterState.Offline;
                    }
                    catch (Exception ex)
                    {
                        // When the server object is null, the exception is swallowed and State
                        // stays Initializing.
                        if (SrvUtil.mServer != null)
                        {
                            SrvUtil.mServer.LogException(String.Format("{0} Initialization Error!", _driverName), ex);
                            State = EAdapterState.Offline;
                        }
                    }
                }
                else
                {
                    _commDrv.ReportUnavailable();
                    State = EAdapterState.Offline;
                }
            }
        }

        /// <summary>Override method called (once) every day (after midnight).</summary>
        /// <remarks>StartupTime is updated and global Modules Enum is called between this method and a constructor.
        /// Method for updating timer based functionality.</remarks>
        public override void MidnightEvent()
        {
            if (_deviceFound && _commDrv != null)
                GetSystemData();
        }

        private void InitTheSystem()
        {
            _bShowOpenMessage = true;
            // Up to three polls run: after each of the first two failures the timeout grows by 100
            // ms and the port closes, so polls use 950, 1050 and 1150 ms with the default, and
            // each poll makes its own GenericRequest retries.
            int attmpts = SERIAL_XM_RETIRES;

            while (attmpts-- > 0)
            {
                if (PollRako())
                    break;

                // After the last failed poll the method returns without setting the device-found
                // flag, so the adapter goes offline and later commands retry initialisation.
                if (attmpts == 0)
                {
                    SrvUtil.mServer.LogError(String.Concat(_driverName, ": error communicating with the system!"));
                    return;
                }
                _iRespTimeout += SERIAL_XM_MSEC_ADD;
                if (_commDrv != null)
                    _commDrv.Close();
            }

            // HOUSE selects the configured house code, and only its reply marks the controller
            // found and attaches device extensions.
            if (GenericRequest(EDictCommand.HOUSE, _houseCode.ToString()))
            {
                _deviceFound = true;
                GetSystemData();
            }
        }

        private bool PollRako()
        {
            // VER is sent only if NOECHO was answered; each goes through GenericRequest with up to
            // three writes, so one poll can send up to six messages.
            return (_commDrv != null && GenericRequest(EDictCommand.NOECHO) && GenericRequest(EDictCommand.VER));
        }

        private void GetSystemData()
        {
            // Walks the devices the server lists for this adapter, creating each extension on
            // first sight and otherwise re-querying status.
            IEnumerator<AbstractDevice> devices = SrvUtil.mServer.GetDevicesEnumerator(this);
            while (devices.MoveNext())
            {
                AbstractDevice devrec = devices.Current;
                if (devrec.Adapter == PluginName)
                {
                    if (devrec.DriverExtension == null)
                    {
                        devrec.DriverExtension = new RakoDevice(devrec);
                        ((RakoDevice)devrec.DriverExtension).Init(this);
                    }
                    else
                        ((RakoDevice)devrec.DriverExtension).QueryStatus(this);
                }
            }
        }

        /// <summary>COMMAND is a generic patterns; see COMMANDS for details</summary>
        private bool GenericRequest(EDictCommand rq)
        {
            return GenericRequest(rq, string.Empty);
        }

        /// <summary>COMMAND is a generic patterns; see COMMANDS for details</summary>
        private bool GenericRequest(EDictCommand rq, string data)
        {
            // Up to three writes, each failure followed by a 250 ms pause, so three timeouts at
            // 950 ms take about 3 × 950 + 3 × 250 = 3600 ms before false is returned.
            if (_commDrv != null)
            {
                int attmpts = SERIAL_XM_RETIRES;
                HardwareMessage msg = new HardwareMessage(rq, data);
                do
                {
                    if (_commDrv.WriteToDevice(msg))
                        return true;
                    Thread.Sleep(MIN_RX_TICKS);
                } while (--attmpts > 0);
            }
            return false;
        }

        private void MessageArrived(byte[] data)
        {
            // Runs on the dispatcher, one message at a time, in arrival order.
            string message = Encoding.ASCII.GetString(data, 0, data.Length);
            // make sure we have a non-empty buffer
            if (message.Length == 0) return;

            try
            {
                if (DebugLevel >= 3)
                {
                    string showInMsg = message.Replace('\r','.').Replace('\n','.');
                    SrvUtil.mServer.LogDebug(String.Concat(_driverName, " message rcvd (R): [", showInMsg, "]"));
                }
                
                // The acknowledgement tail is cut off to leave only the payload, e.g.
                // "<3:2:7\r\nOK\r\n>" leaves "<3:2:7".
                int indx = message.IndexOf("\r\nOK\r\n>");
                if (indx >= 0)
                    message = message.Substring(0, indx);

                // Every received message, report or plain acknowledgement, releases a waiting
                // write; the catch signals too, in case the failure came before this point.
                _evRespRcvd.Set();

                // Only text starting with '<' is a status report; the marker is stripped before
                // parsing.
                if (message.Length > 0 && message[0] == '<') 
                    UpdateServerDeviceStatus(message.Substring(1));
            }
            catch (Exception ex)
            {
                SrvUtil.mServer.LogException(String.Format("{0} invalid message rcvd (R): {1}", _driverName, message), ex);
                _evRespRcvd.Set();
            }
        }

        private void UpdateServerDeviceStatus(string extMsg)
        {
            // While the lighting system is in programming mode every report is ignored, except
            // the one that ends programming mode. The flag is also cleared when
            // parameters are set again.

            // parse received message
            string[] spl = extMsg.Split(":\r\n".ToCharArray());
            // Split on ':', CR and LF, e.g. "3:2:7" gives room 3, channel 2 and status 7; fewer
            // than three numeric parts throws, and MessageArrived logs it.
            int room      = Int32.Parse(spl[0]);
            int channel   = Int32.Parse(spl[1]);
            int newStatus = Int32.Parse(spl[2]);

            // When status 14 arrives in programming mode, the flag is cleared here and the device
            // loop below still runs.
            if (_isProgMode)
            {
                if (newStatus != 14) return; // ignor all statuses while in prog mode.
                _isProgMode = false;
            }

            // search and update statuses of alike objects
            IEnumerator<AbstractDevice> devices = SrvUtil.mServer.GetDevicesEnumerator(this);
            while (devices.MoveNext())
            {
                AbstractDevice dev = devices.Current;
                if (dev.Adapter == PluginName)
                {
                    // The colon appended in the room-wide match stops room 1 from matching room
                    // 10: "1:" matches "1:4" but not "10:4".
                    bool update;
                    // Channel 0 means the whole room, and in that case every device of this
                    // adapter in that room is updated.
                    if (channel == 0)
                        update = dev.Address.StartsWith(string.Format("{0}:", room));
                    else
                    {
                        string proper = string.Format("{0}:{1}", room, channel);
                        update = (dev.Address == proper);
                    }
                    if (update)
                    {
                        // Uses the reported channel, so for a room-wide report (channel 0) the
                        // power-on case looks for an address ending in ":0".
                        string rakoAddr = string.Format("{0}:{1}", room, channel);
                        switch (newStatus)
                        {
                            case 12: //StartupWarning:
                                break;
                            case 13: //ShutdownWarning:
                                break;
                            case 0: //Shutdown:
                                // -1 is the same level SendCommand stores for OFF.
                                dev.Level = -1;
                                break;
                            case 15: //POR:
                                // A separate enumerator re-queries each device at the reported
                                // address without disturbing the outer walk; a matched device
                                // without an extension makes the call throw, and MessageArrived
                                // logs it.
                                IEnumerator<AbstractDevice> others = SrvUtil.mServer.GetDevicesEnumerator(this);
                                while (others.MoveNext())
                                {
                                    AbstractDevice d = others.Current;
                                    if (d.Adapter == PluginName && d.Address == rakoAddr)
                                        ((RakoDevice)d.DriverExtension).QueryStatus(this);
                                }
                                break;
                            case 7: //ProgrammingMode:
                                // The manager-wide flag changes once per matched device; a report
                                // that matches no device leaves it untouched.
                                _isProgMode = true;
                                break;
                            case 14: //Run:
                                _isProgMode = false;
                                break;
                        }
                    }
                }
            }
        }


        /// <summary>Hook method to drive the device specific protocol.</summary>
        /// <remarks>Pass "ON level" to switch a dimmable device on at the given level.</remarks>
        /// <param name="devrec">The reciver device address.</param>
        /// <param name="command">The command being issued to the receiver device specified.</param>
        /// <param name="repeatCount">Number of the the commmand is repeated</param>
        /// <returns>Always [False].</returns>
        public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
        {
            // After a failed start, the first command reruns the whole initialisation, including
            // all polls, before giving up.
            if (!_deviceFound)
            {
                InternalInit();
                if (!_deviceFound) return false;
            }

            string[] spl = command.Split(' ');

            int dimTo = -1;

            // "ON 40" on a dimmable device becomes command ON with target 40, and a non-numeric
            // target leaves dimTo at -1; on a non-dimmable device "ON 40" stays whole and falls to
            // the default branch.
            if (devrec.DeviceModule.IsDimmable && command.StartsWith("ON ") && command != "ON")
            {
                string[] split = command.Split(' ');
                try
                {
                    command = split[0];
                    dimTo = Int32.Parse(split[1]);
                }
                catch
                {
                }
            }

            int dimBy = devrec.DimBy;
            int level = devrec.Level;
            bool doDim = true;

            switch (command)
            {
                case "ON":
                    if (devrec.DeviceModule.IsDimmable && devrec.DeviceModule.SupportsPresetOn)
                    {
                        // Targets outside 0–100 fall back to GetNextOnLevel; devices that are not
                        // both dimmable and preset-capable get 100.
                        if (dimTo >= 0 && dimTo <= 100)
                            level = dimTo;
                        else
                            level = devrec.GetNextOnLevel();
                    }
                    else
                        level = 100;
                    break;
                case "OFF":
                    // -1 reaches SetSwitchLevel as OFF and is then stored as the device level.
                    level = -1;
                    break;
                case "DIM":
                    if (devrec.DeviceModule.IsDimmable)
                    {
                        // E.g. level 30 with dimBy 10 gives 20, while level 8 or level 10 gives 0,
                        // which SetSwitchLevel sends as OFF.
                        if (level > dimBy)
                            level -= dimBy;             // decrease by dimBy amount 
                        else
                            level = 0;                           // or OFF if at the MIN level.
                    }
                    else
                        doDim = false;
                    break;
                case "BRIGHT":
                    if (devrec.DeviceModule.IsDimmable)
                    {
                        // E.g. level 85 with dimBy 10 gives 95, while 95 gives 100.
                        if (level + dimBy < 100)
                            level += dimBy;             // brighten by dimBy amount 
                        else
                            level = 100;                         // or full ON at MAX level.
                    }
                    else
                        doDim = false;
                    break;
                default:
                    SrvUtil.mServer.LogWarning(string.Format("{0} error - device ID {1}, - invalid command [{2}]", PluginName, devrec.Name, command));
                    doDim = false;
                    break;
            }

            // DriverExtension is cast directly, so the device needs the extension that DeviceAdded
            // or GetSystemData attach once the controller is found.
            if (doDim)
            { ((RakoDevice)devrec.DriverExtension).SetSwitchLevel(this, level); }

            return false;
        }
        #endregion

        #endregion
    }
}
