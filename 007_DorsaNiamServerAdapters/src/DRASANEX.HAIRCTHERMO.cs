/*
 * Drives HAI RC thermostats on a serial port as a server adapter. It reads each thermostat's 74
 * registers into a per-device copy, pushes mode, fan, setpoint and temperature values into the
 * device record, and writes settings and the clock back as register writes. HardwareDrvr sends one
 * framed request at a time and blocks until OnRxChar has collected a complete reply frame or the
 * response timeout has passed. Each frame is queued on an in-order dispatcher to the static
 * MessageArrived, which checks the checksum and hands the frame to the matching HaiRcDevice.
 * Startup creates the driver, subscribes that handler and initializes the thermostats; a timer
 * then polls found thermostats and re-initializes the others.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{
    public sealed class HaiRcsThermoManager : AbstractAdapterDriver
    {
        /// <summary>
        /// Serializes InternalInit, which runs from InternalStartup and again from SendCommand
        /// while initialization has not yet succeeded.
        /// </summary>
        private object _syncLock = new object();
        private const string _driverName = "HAIRC";
        private const int MAX_ADDRESS = 127;
        private const int SERIAL_XM_RETIRES = 3;
        /// <summary>
        /// Default for the ResponseTimeout parameter, in milliseconds. It bounds how long
        /// WriteToDevice waits for a reply and is also the port read timeout.
        /// </summary>
        private const int HAI_TIMEOUT = 1250;
        private const int MIN_RX_TICKS = 500;
        private const int REGISTER_WRITE_DELAY = 30;

        //polling minimum 0 sec, max 1 hour
        private const int MIN_POLL_SEC = 0;
        /// <summary>
        /// Used both when PollingSeconds is not set and when it falls outside 0..3600. A value of 0
        /// is kept and turns periodic polling off.
        /// </summary>
        private const int DEF_POLL_SEC = 10;
        private const int MAX_POLL_SEC = 3600;
        /// <summary>
        /// Set only after InternalInit has initialized the thermostats and started polling, and
        /// cleared first at shutdown. DeviceAdded, MidnightEvent and SendCommand check it before
        /// using the port.
        /// </summary>
        private bool _deviceFound;
        /// <summary>
        /// MessageArrived logs each received frame only when the manager's debug level is at least
        /// this value.
        /// </summary>
        private const int DEFAULT_DBGLVL = 5;
        /// <summary>
        /// Cleared by the first CommSettings call, so the port settings are logged once even when
        /// the port is reopened for every exchange.
        /// </summary>
        private bool _bShowOpenMessage = true;

        /// <summary>
        /// These values go into the low nibble of a sent frame's second byte, next to the data
        /// length in the high nibble.
        /// </summary>
        private enum EAppOrigCmds : byte    //commands initiated on this end
        {
            POLL = 0x00,
            SET_REGS = 0x01,
            POLL_GRP1 = 0x02,
            POLL_GRP2 = 0x03
        }

        /// <summary>
        /// Read from the low nibble of a received frame's second byte. AnalyzeMessage acts only on
        /// GET_REGS and GET_GRP1; ACK, NAK and GET_GRP2 frames change nothing.
        /// </summary>
        private enum EHaiOrigCmds : byte     //commands initiated on the TSTAT's end
        {
            ACK = 0x00,
            NAK = 0x01,
            GET_REGS = 0x02,
            GET_GRP1 = 0x03,
            GET_GRP2 = 0x04,
        }

        private static Version _version = new Version(1, 3, 0);

        /// <summary>
        /// Handler for one complete received frame. The device is the thermostat whose exchange was
        /// in progress when the frame arrived, or null if no exchange was running.
        /// </summary>
        private delegate void HaiAsynchMsgDelegate(HaiRcDevice device, byte[] data);

        /// <summary>
        /// One outgoing frame: target address, opcode and optional data. The wire bytes are built
        /// on first read of DataToSend.
        /// </summary>
        private struct HardwareMessage
        {
            private byte _address;
            private EAppOrigCmds _msgType;
            private byte[] _data;
            private byte[] _dataToSend;

            public HardwareMessage(byte address, EAppOrigCmds msgType) : this(address, msgType, null) { }
            /// <summary>
            /// The 15-byte limit comes from the data length having only the 4-bit high nibble of
            /// the second byte.
            /// </summary>
            public HardwareMessage(byte address, EAppOrigCmds msgType, byte[] data)
            {
                if ((data != null) && (data.Length > 15))
                {
                    throw new ArgumentException(String.Format("{0}: message data can't be more than 15 bytes", _driverName));
                }
                _address = address;
                _msgType = msgType;
                _data = data;
                _dataToSend = null;
            }

            /// <summary>
            /// The frame is built once and cached. For example, POLL to address 5 with data {0x38,
            /// 0x0E} gives 05 20 38 0E and a checksum, since (2 &lt;&lt; 4) | 0x00 = 0x20. A
            /// data-less POLL_GRP1 gives 05 02 and a checksum.
            /// </summary>
            public byte[] DataToSend
            {
                get
                {
                    if (_dataToSend == null)
                    {
                        if ((_data == null) || (_data.Length == 0))
                        {
                            _dataToSend = new byte[3];  //address, opcode/datalen, checksum
                            _dataToSend[1] = (byte)_msgType;
                        }
                        else
                        {
                            _dataToSend = new byte[(_data.Length + 3)]; //address, opcode/datalen, N bytes of data, checksum
                            _dataToSend[1] = (byte)((_data.Length << 4) | (byte)_msgType);
                            Buffer.BlockCopy(_data, 0, _dataToSend, 2, _data.Length);
                        }
                        _dataToSend[0] = _address;
                        // The checksum covers every byte before it, the address included.
                        // MessageArrived checks received frames the same way.
                        _dataToSend[_dataToSend.LongLength - 1] = SrvUtil.GetSimpleChecksum(_dataToSend, 0, _dataToSend.Length - 1);
                    }
                    return _dataToSend;
                }
            }

            /// <summary>
            /// This prints the cached frame, so the bytes appear only if DataToSend was read
            /// earlier on this same value, as WriteToDevice does before logging.
            /// </summary>
            public override string ToString()
            {
                return String.Format(String.Format(
                    "{0} message sent (W): {1} {2}", _driverName,
                    _msgType.ToString(),
                    SrvUtil.ConvertByteArrayToString(_dataToSend)));
            }
        }

        /*Hardware driver class*/
        private class HardwareDrvr : BufferedComm
        {
            private HaiRcsThermoManager _mngr;
            /// <summary>
            /// True while an exchange (send plus wait for the reply) is running. WriteToDevice sets
            /// and clears it under _syncLock, so requests from polling, initialization and commands
            /// take turns.
            /// </summary>
            private bool _busy;
            public bool IsAvailable { get { return (PortStatus(CommPortName) == EPortStatus.Available); } }
            /// <summary>
            /// Guards _busy, _device and the receive counters, which the sending threads and the
            /// receive callback share.
            /// </summary>
            private object _syncLock = new object();
            /// <summary>
            /// When false, the port is closed after each exchange and opened again before the next.
            /// When true, it stays open and the comm layer's auto-reopen is on.
            /// </summary>
            private bool _bKeepPortOpen = true;
            private int _baud;
            /// <summary>
            /// The thermostat awaiting a reply. It is passed with each completed frame so the
            /// handler does not have to look it up by address.
            /// </summary>
            private HaiRcDevice _device;
            public HaiAsynchMsgDelegate OnAsynchMessageReceived;

            /// <summary>
            /// Runs received-frame handlers one after another in arrival order, off the receive
            /// path. GetAllRegisters also posts to it so its work runs after the handlers already
            /// queued.
            /// </summary>
            internal readonly InOrderDispatcher _dispatcher = new InOrderDispatcher();

            public void ReportUnavailable()
            {
                SrvUtil.mServer.LogError(String.Format("{0}: Serial port [{1}] is not available!",
                                                 _mngr.PluginName, CommPortName));
            }

            /// <summary>
            /// Takes BAUD, KeepPortOpen and COMPort (upper-cased) from the manager's parameters.
            /// Construction fails with MISSING_PARAMETER when the port name is empty or the baud is
            /// 0, which is what an unset parameter yields here.
            /// </summary>
            public HardwareDrvr(HaiRcsThermoManager haiManager) : base(haiManager.DebugLevel)
            {
                _mngr = haiManager;
                _baud = _mngr.GetParamInt("BAUD", 0);
                _bKeepPortOpen = _mngr.GetParamBool("KeepPortOpen", false);
                CommPortName = _mngr.GetParamStr("COMPort", String.Empty).ToUpper();

                if (CommPortName.Length == 0 || _baud == 0)
                {
                    throw new AuServerException(AuServerError.MISSING_PARAMETER,
                                                String.Format("{0}: missing PORT and/or BAUD parameters", _mngr.PluginName));
                }
            }

            /// <summary>
            /// _rcvNum counts bytes received since the last send, and _expectedNum is the frame
            /// length taken from the second byte. WriteToDevice resets both before each send.
            /// </summary>
            private int _rcvNum = 0;
            private int _expectedNum = 0;
            /// <summary>
            /// Assembles a frame byte by byte. _expectedNum stays 0 until the length byte arrives,
            /// and the frame is taken when the buffered count equals that length.
            /// </summary>
            protected override void OnRxChar(byte ch)
            {
                byte[] data;
                HaiRcDevice device;

                lock (_syncLock)
                {
                    _rcvNum++;  //keeps count of bytes received from ReadDataAvailable()
                    if (_rcvNum == 2)   //this should be length byte
                    {
                        // The frame length is address, header and checksum plus the data length in
                        // the header's high nibble. For example, header 0x32 gives 3 + 3 = 6
                        // bytes, and a 14-register GET_REGS reply has nibble 15 and 18 bytes.
                        _expectedNum = 3 + (ch >> 4);
                    }

                    if (AvailBytesCount == _expectedNum)	//in case some extra messages follow afterwards
                    {
                        device = _device;
                        data = GetReceivedBytes();
                        if (OnAsynchMessageReceived != null)
                        {
                            //make it asynchronous event to unlock the serial port
                            DispatchMessage(device, data);
                        }
                        // This wakes the waiting WriteToDevice only after the frame's handler has
                        // been queued. So when a wait succeeds, the reply's processing is already
                        // ahead of anything the sender posts next.
                        _mngr._evRespRcvd.Set();
                    }
                }
            }

            // Messages are handled one at a time, in the order they were received.
            private void DispatchMessage(HaiRcDevice device, byte[] data)
            {
                // Copying the delegate to a local keeps the post from calling null if shutdown
                // unsubscribes between the check and the post.
                HaiAsynchMsgDelegate handler = OnAsynchMessageReceived;
                if (handler != null)
                    _dispatcher.Post(() => handler(device, data));
            }

            /// <summary>
            /// With the default level 5, the sent frame is logged when the manager's debug level is
            /// 5 or more. QueryStatus passes 8 to keep periodic polls out of the log at lower
            /// levels.
            /// </summary>
            public bool WriteToDevice(HaiRcDevice device, HardwareMessage haim)  { return WriteToDevice(device, haim, 5); }
            /// <summary>
            /// Sends one frame and blocks until a full reply frame arrives or _iRespTimeout passes,
            /// returning true only in the first case. The reply's checksum and content are checked
            /// later by the handler, so true means only that a frame of the announced length came
            /// back.
            /// </summary>
            public bool WriteToDevice(HaiRcDevice device, HardwareMessage haim, int logLevel)
            {
                bool result;
                try
                {
                    if (!Online) Open();
                    int temp_dbgLvl = DebugLevel;
                    try
                    {
                        lock (_syncLock)	//makes sure the user-initiated command sending can't overlap with polling
                        {
                            //wait for logger to release the port; the wait lets go of the lock meanwhile
                            while (_busy)
                            {
                                // Monitor.Wait releases _syncLock while waiting and takes it back
                                // after 15 ms, so the loop rechecks _busy at that interval until
                                // the running exchange clears it.
                                Monitor.Wait(_syncLock, 15);
                            }
                            _busy = true;
                            _rcvNum = 0;
                            _expectedNum = 0;
                            _device = device;
                            _mngr._evRespRcvd.Reset();  //a reply that came after an earlier exchange's timeout is not this one's
                            Send(haim.DataToSend);
                        }
                    }
                    catch (CommPortException)
                    {
                        // On a port error the port is closed, and in keep-open mode opened again
                        // at once. The outer finally still clears _busy and _device.
                        Close();
                        if (_bKeepPortOpen) Open();
                        return false;
                    }
                    catch (Exception) { return false; }
                    finally { DebugLevel = temp_dbgLvl; } //restore comm lib debug level

                    if (_mngr.DebugLevel >= logLevel)
                    {
                        SrvUtil.mServer.LogDebug(haim.ToString());
                    }

                    // The wait happens outside the lock, so OnRxChar, which takes _syncLock, can
                    // deliver the reply. The auto-reset event lets one frame release one wait.
                    result = _mngr._evRespRcvd.WaitOne(_mngr._iRespTimeout, false);
                }
                finally
                {
                    // Once _device is cleared, frames arriving later reach the handler with a null
                    // device and are routed by their address.
                    if (!_bKeepPortOpen) Close();
                    lock (_syncLock)	//makes sure the user-initiated command sending can't overlap with polling
                    {
                        _busy = false;
                        _device = null;
                    }
                }
                return result;
            }

            /// <summary>
            /// Uses RTS handshaking with DTR on, sets the read timeout to the response timeout, and
            /// has auto-reopen follow KeepPortOpen.
            /// </summary>
            protected override CommBaseSettings CommSettings()
            {
                CommBaseSettings cfg = new CommBaseSettings();
                cfg.SetStandard(CommPortName, _baud, Handshake.RequestToSend);
                cfg.m_readTimeout = _mngr._iRespTimeout;
                cfg.m_autoReopen = _bKeepPortOpen;
                cfg.m_dataTerminalReady = true;
                if (_mngr._bShowOpenMessage)
                {
                    SrvUtil.mServer.LogInfo(String.Format("Opened {0} [{1}]", _driverName, cfg.ToString()));
                    _mngr._bShowOpenMessage = false;
                }

                return cfg;
            }
        }

        /*
         * HAI Omni thermostats - new firmware since 2.63a
         * previous messages ended with 0x1B, the new messages have checksum after the length byte,
         * furthermore, messages sent to HAIRC have the checksum in the end
         * It is recommended to ignore the message's address received with HAIRC but it's checksum
         * must be still be calcualted
         * sending message to
         * 73-7 30 01 B6 19/05/2010 1:14:30 PM 19/05/2010 1:14:30 PM  RX: 06-2 30 00 35 1B
         * 73-7 50 08 00 08 BA 96 01 02 01 03 23 96 FF 40 D2 00 12 FB C9 19/05/2010 1:14:30 PM 19/05/2010 1:14:30 PM  RX: 06-2 50 01 1F 1B
         * message lengthes
         * when sending:
         * Address[1], Opcode&Datalen[1], Data[0-15], Checksum[1]
         * Total message length is 3-18 bytes
         * when receiving
         * Address[1], Opcode&Datalen[1], Data[0-15], Checksum[1]
         * Total message length is STARTING from 3
         *
         * There are 74 internal registers total (0-73)
         * There are two commands to read calculated value groups as well.
         * GRP_1: 1-temp scale, 58-63, 64
         * GRP_2: 2-operating mode&flags, 9-11, 68-69
        */
        private enum EHaiRegisters
        {
            /// <summary>
            /// Each value is an index into HaiRcDevice._registers, which holds the thermostat's 74
            /// registers, 0 to 0x49.
            /// </summary>
            ADDRESS = 0x00,
            COMM_MODE = 0x01,
            SYS_OPTS = 0x02,
            /// <summary>
            /// When bit 0 is set, TempScale reports Celsius; every temperature conversion depends
            /// on this.
            /// </summary>
            DISPLAY_OPTIONS = 0x03,
            CALIBRATE_OFS = 0x04,
            SP_COOL = 0x05,
            SP_HEAT = 0x06,
            RESERVED_1 = 0x07,
            RESERVED_2 = 0x08,
            COOL_ANTICIPATE = 0x09,
            HEAT_ANTICIPATE = 0x0A,
            COOL_CYCLE_TIME = 0x0B,
            HEAT_CYCLE_TIME = 0x0C,
            AUX_HEAT_DIFF = 0x0D,
            CLOCL_ADJUST = 0x0E,
            FLT_DAY_REMAIN = 0x0F,
            SYS_RT_THISWK = 0x10,
            SYS_RT_LASTWK = 0x11,
            RT_SETBACK_MID = 0x12,
            RT_SETBACK_HI = 0x13,
            RT_SETBACK_CRIT = 0x14,
            WKLY_MORN_TIME = 0x15,
            WKLY_MORN_SP_COOL = 0x16,
            WKLY_MORN_SP_HEAT = 0x17,
            WKLY_DAY_TIME = 0x18,
            WKLY_DAY_SP_COOL = 0x19,
            WKLY_DAY_SP_HEAT = 0x1A,
            WKLY_EVE_TIME = 0x1B,
            WKLY_EVE_SP_COOL = 0x1C,
            WKLY_EVE_SP_HEAT = 0x1D,
            WKLY_NITE_TIME = 0x1E,
            WKLY_NITE_SP_COOL = 0x1F,
            WKLY_NITE_SP_HEAT = 0x20,
            SAT_MORN_TIME = 0x21,
            SAT_MORN_SP_COOL = 0x22,
            SAT_MORN_SP_HEAT = 0x23,
            SAT_DAY_TIME = 0x24,
            SAT_DAY_SP_COOL = 0x25,
            SAT_DAY_SP_HEAT = 0x26,
            SAT_EVE_TIME = 0x27,
            SAT_EVE_SP_COOL = 0x28,
            SAT_EVE_SP_HEAT = 0x29,
            SAT_NITE_TIME = 0x2A,
            SAT_NITE_SP_COOL = 0x2B,
            SAT_NITE_SP_HEAT = 0x2C,
            SUN_MORN_TIME = 0x2D,
            SUN_MORN_SP_COOL = 0x2E,
            SUN_MORN_SP_HEAT = 0x2F,
            SUN_DAY_TIME = 0x30,
            SUN_DAY_SP_COOL = 0x31,
            SUN_DAY_SP_HEAT = 0x32,
            SUN_EVE_TIME = 0x33,
            SUN_EVE_SP_COOL = 0x34,
            SUN_EVE_SP_HEAT = 0x35,
            SUN_NITE_TIME = 0x36,
            SUN_NITE_SP_COOL = 0x37,
            SUN_NITE_SP_HEAT = 0x38,
            RESERVED_3 = 0x39,
            CURRENT_WEEK_DAY = 0x3A,
            /// <summary>
            /// SetAll writes four registers from here (cool, heat, mode, fan), and a GET_GRP1 reply
            /// is copied in starting here.
            /// </summary>
            CURRENT_SP_COOL = 0x3B,
            CURRENT_SP_HEAT = 0x3C,
            /// <summary>
            /// The values are 0 off, 1 heat, 2 cool and 3 auto, in both SetAll and
            /// UpdateDeviceValues.
            /// </summary>
            CURRENT_SYS_MODE = 0x3D,
            CURRENT_FAN_STATUS = 0x3E,
            /// <summary>
            /// 0xff is reported as HOLD; any other value is reported as NORMAL.
            /// </summary>
            CURRENT_HOLD_STATUS = 0x3F,
            /// <summary>
            /// A GET_REGS reply whose range covers this register or CURRENT_SP_COOL refreshes the
            /// device record.
            /// </summary>
            CURRENT_TEMP = 0x40,
            /// <summary>
            /// SetClock writes the seconds, minutes and hour registers starting here.
            /// </summary>
            CURRENT_TIME_SECOND = 0x41,
            CURRENT_TIME_MINUTE = 0x42,
            CURRENT_TIME_HOUR = 0x43,
            OUTSIDE_TEMP = 0x44,
            RESERVED_4 = 0x45,
            RT_PRICING_MODE = 0x46,
            SYS_MODE = 0x47,
            OUTPUT_STATUS = 0x48,
            THERMOSTAT_MODEL = 0x49
        }

        /// <summary>
        /// A per-thermostat extension attached to the device record. It keeps a copy of the
        /// thermostat's registers, turns replies into record updates and turns requested settings
        /// into register writes.
        /// </summary>
        private class HaiRcDevice : IDeviceExtension
        {
            private const int TOTAL_REGISTERS = 74;
            /// <summary>
            /// A GET_REGS reply's data is the start register plus the values, and its length must
            /// fit in 4 bits (at most 15). So one read returns at most 14 registers.
            /// </summary>
            private const int MAX_REG_PER_CALL = 14;
            /// <summary>
            /// This static field is shared by all instances. InternalStartup sets it so the static
            /// MessageArrived can reach the manager's debug level and plugin name.
            /// </summary>
            internal static HaiRcsThermoManager _mngr;
            /// <summary>
            /// Null until GetAllRegisters runs; TempScale and the conversions read from it.
            /// </summary>
            private byte[] _registers;
            private IThermostat _devrec;
            private byte _address;   //obtain it using more logic afterwards as it may be changed at the other end
            /// <summary>
            /// _initDone turns true only after the full read and its handlers have finished.
            /// _thermostatFound turns true once every read request got a reply.
            /// </summary>
            private bool _initDone;
            private bool _thermostatFound;
            /// <summary>
            /// Serializes Init on this device with the register copies made when GET_REGS and
            /// GET_GRP1 replies are handled.
            /// </summary>
            private object _syncLock = new object();

            public bool InstanceFound { get { return _thermostatFound; } }

            public HaiRcDevice(IThermostat devrec)
            {
                _devrec = devrec;
                // Convert.ToByte throws when the address cannot become a value from 0 to 255, so
                // building an extension for such a record fails.
                _address = Convert.ToByte(((AbstractDevice)devrec).Address);
            }

            /*Set initial values of the registers*/
            public void Init(HaiRcsThermoManager mngr)
            {
                // _initDone stays false if reading registers fails, which blocks SetAll and
                // QueryStatus for this device; SetClock waits for the thermostat to be found.
                _initDone = false;
                lock (_syncLock)
                {
                    try
                    {
                        // The thermostat counts as found only when the driver exists and every
                        // register chunk was answered; only then is its clock set.
                        if ((mngr._commDrv != null) && GetAllRegisters(mngr))
                        {
                            _thermostatFound = true;
                            SetClock(mngr);
                        }
                    }
                    catch (Exception ex)
                    {
                        SrvUtil.mServer.LogException(String.Format("{0}: error initializing the thermostat.", _driverName), ex);
                    }
                }
            }

            /* Count a total number of registers by */
            /* calcualting how many times we should be */
            /* calling function, remainder of bytes */
            /* being read in last run*/
            private bool GetAllRegisters(HaiRcsThermoManager mngr)
            {
                // param is reused for every chunk. This works because WriteToDevice builds the
                // frame from it before the next iteration changes it.
                byte[] param = new byte[2];
                byte posInReg = 0;
                // A fresh array means a rerun starts from zeros, and registers not yet answered
                // read as 0 until their reply is copied.
                _registers = new byte[TOTAL_REGISTERS];

                // Example: counter runs 74, 60, 46, 32, 18, 4, giving six requests of 14, 14, 14,
                // 14, 14 and 4 registers starting at 0, 14, 28, 42, 56 and 70.
                for (int counter = _registers.Length; counter > 0; counter -= MAX_REG_PER_CALL)
                {
                    var bytesToRead = (byte)Math.Min(MAX_REG_PER_CALL, counter);  //get remainder if zero to last (third argument)
                    param[0] = posInReg;
                    param[1] = bytesToRead;
                    HardwareMessage haim = new HardwareMessage(_address, EAppOrigCmds.POLL, param);
                    if (!mngr._commDrv.WriteToDevice(this, haim))
                    {
                        // A chunk with no reply stops the read at that point. _initDone stays
                        // false and Init leaves _thermostatFound unset, so a silent thermostat
                        // costs one response timeout.
                        return false;   //fail, exit here
                    }
                    posInReg += bytesToRead;
                }
                // Values are pushed to the server, and SetAll may write them back, only once all
                // chunks have answered and their handlers (queued behind this device's lock) have
                // copied them, since conversion needs the display options register for the
                // temperature scale.
                mngr._commDrv._dispatcher.Post(() => { _initDone = true; UpdateDeviceValues(); });
                return true;    //happy end, we are done
            }

            /// <summary>
            /// Writes the current local time into the three clock registers. SET_REGS data is the
            /// first register number followed by the values.
            /// </summary>
            private bool SetClock(HaiRcsThermoManager mngr)
            {
                if (_thermostatFound && (mngr._commDrv != null))
                {
                    DateTime time = DateTime.Now;
                    byte[] param = new byte[4];
                    param[0] = 0x41;
                    param[1] = (byte)time.Second;
                    param[2] = (byte)time.Minute;
                    param[3] = (byte)time.Hour;
                    HardwareMessage haim = new HardwareMessage(_address, EAppOrigCmds.SET_REGS, param);
                    return mngr._commDrv.WriteToDevice(this, haim);
                }
                return false;
            }

            /// <summary>
            /// Writes setpoints, mode and fan in one SET_REGS of four registers starting at
            /// CURRENT_SP_COOL. A field left unspecified keeps the value currently held in the
            /// register copy, and once the write is answered a group poll refreshes the record.
            /// </summary>
            public void SetAll(HaiRcsThermoManager mngr, IThermostatSettings settings)
            {
                if (_thermostatFound && _initDone && (mngr._commDrv != null))
                {
                    byte[] param = new byte[5];
                    param[0] = 0x3B;
                    // -999 marks a setpoint to leave unchanged. RealToOmniTemp throws
                    // ArgumentException for out-of-range values, and SendCommand logs it.
                    param[1] = (settings.CoolSp == -999d) ? _registers[(int)EHaiRegisters.CURRENT_SP_COOL] : RealToOmniTemp(settings.CoolSp);
                    param[2] = (settings.HeatSp == -999d) ? _registers[(int)EHaiRegisters.CURRENT_SP_HEAT] : RealToOmniTemp(settings.HeatSp);
                    switch (settings.HvacMode)
                    {
                        case EHvacMode.AUTO:
                            param[3] = 0x03;
                            break;
                        case EHvacMode.COOL:
                            param[3] = 0x02;
                            break;
                        case EHvacMode.HEAT:
                            param[3] = 0x01;
                            break;
                        case EHvacMode.OFF:
                            param[3] = 0x00;
                            break;
                        default:
                            // Any mode without a mapping writes back the current mode register, so
                            // the mode stays as it is.
                            param[3] = _registers[(int)EHaiRegisters.CURRENT_SYS_MODE];
                            break;
                    }
                    switch (settings.FanMode)
                    {
                        case EFanMode.ON:
                            param[4] = 0x01;
                            break;
                        case EFanMode.AUTO:
                            param[4] = 0x00;
                            break;
                        default:
                            // Any fan mode without a mapping writes back the current fan register
                            // unchanged.
                            param[4] = _registers[(int)EHaiRegisters.CURRENT_FAN_STATUS];
                            break;
                    }
                    HardwareMessage haim = new HardwareMessage(_address, EAppOrigCmds.SET_REGS, param);
                    if (mngr._commDrv.WriteToDevice(this, haim))
                    {
                        QueryStatus(mngr);
                    }
                }
            }

            /// <summary>
            /// Requests group 1 with no data. The reply is applied asynchronously by the GET_GRP1
            /// branch, and the return value says only whether a frame came back.
            /// </summary>
            public bool QueryStatus(HaiRcsThermoManager mngr)
            {
                if (_thermostatFound && _initDone && (mngr._commDrv != null))
                {
                    HardwareMessage hm = new HardwareMessage(_address, EAppOrigCmds.POLL_GRP1);
                    return mngr._commDrv.WriteToDevice(this, hm, 8);
                }
                return false;
            }

            //convert 8-bit value to int
            public double OmniToRealTemp(byte temp)
            {
                // The result is rounded to whole degrees using Math.Round's default
                // round-half-to-even, so a Celsius raw value of 121 (20.5) reports 20.
                double conversion;
                if (ETemperatureScale.Fahrenheit == TempScale)
                {
                    conversion = 0.9d;
                }
                else
                {
                    conversion = 0.5d;
                }

                // Raw values are steps above -40: half degrees in Celsius, that is 0.9 degree in
                // Fahrenheit; e.g. 200 gives 0.9 * 200 - 40 = 140 F, or 0.5 * 200 - 40 = 60 C.
                return Math.Round((conversion * temp) - 40.0d, 0);
            }

            //convert 8-bit value from int temp
            public byte RealToOmniTemp(double temp)
            {
                double coversion;
                if (ETemperatureScale.Fahrenheit == TempScale)
                {
                    coversion = 1.1111111111111111111111111111111d;
                }
                else
                {
                    coversion = 2.0d;
                }
                // This is the inverse of OmniToRealTemp; e.g. 72 F gives 1.111 * (72 + 40) = 124,
                // and 20 C gives 2 * 60 = 120.
                int result = (int)Math.Round(coversion * (temp + 40.0d), 0);
                // Roughly -40 to 189 in Fahrenheit, or -40 to 87 in Celsius, fits in a byte.
                // Anything outside that throws rather than wrapping around.
                if ((result < 0) || (result > 0xff))
                {
                    throw new ArgumentException(String.Format("{0}: invalid temperature value passed [{1}]", _driverName, temp));
                }
                return (byte)result;
            }

            /// <summary>
            /// This reads the register copy, so while the display options register still holds 0
            /// after allocation, it reports Fahrenheit.
            /// </summary>
            public ETemperatureScale TempScale
            {
                get
                {
                    return  (_registers[(int)EHaiRegisters.DISPLAY_OPTIONS] & 0x01) != 0 ?
                                ETemperatureScale.Centigrade :
                                ETemperatureScale.Fahrenheit;
                }
            }

            //analyze messages being received on the serial port
            private void AnalyzeMessage(byte[] data)
            {
                byte address = (byte)(data[0] & 0x7f);  //clear 8th bit if set

                if (address == 0x00) // We do not care about PROGRAM messages send to address 0
                    return;

                // Frames for another address are dropped here, even when this device was passed in
                // as the exchange's target.
                if (_address == address)
                {
                    int dataLen = data[1] >> 4;
                    EHaiOrigCmds msgType = (EHaiOrigCmds)(data[1] & 0xf);
                    switch (msgType)
                    {
                        case EHaiOrigCmds.ACK:
                            //asked to poll or set registers, read response
                            //if poll, two data bytes follow: pos,count bytes
                            //else just simple ACK
                            break;
                        case EHaiOrigCmds.NAK:
                            //some error interpreting poll messages
                            break;
                        case EHaiOrigCmds.GET_REGS:
                            lock (_syncLock)
                            {
                                try
                                {
                                    // Copies dataLen - 1 values, starting at data[3], into the
                                    // registers beginning at the start register given in data[2];
                                    // for example, start 56 with 14 values fills registers 56 to
                                    // 69. A range past register 73 makes BlockCopy throw, which is
                                    // logged and the copy skipped.
                                    Buffer.BlockCopy(data, 3, _registers, data[2], dataLen - 1);
                                }
                                catch (ArgumentException ae)
                                {
                                    SrvUtil.mServer.LogException(String.Format("[GET_REGS] Values caused exception: data.Length={0}, srcOffset=2, _registers.Length={1}, dstOffset={2}, dataLen={3}", data.Length, _registers.Length, data[2], dataLen), ae);
                                }
                            }
                            if (_initDone)
                            {
                                int regStart = data[2];
                                // Example: start 56 in an 18-byte frame gives regEnd 56 + 13 = 69,
                                // which covers both 0x3B and 0x40, so the record is refreshed.
                                // Before _initDone, the push waits for the post queued by
                                // GetAllRegisters.
                                int regEnd = data[2] + data.Length - 5;   //- address - msg hdr - {reg pos, count}x2 - checksum = -5
                                if ((regStart <= (int)EHaiRegisters.CURRENT_SP_COOL && (int)EHaiRegisters.CURRENT_SP_COOL <= regEnd) ||
                                    (regStart <= (int)EHaiRegisters.CURRENT_TEMP && (int)EHaiRegisters.CURRENT_TEMP <= regEnd))
                                {
                                    UpdateDeviceValues();
                                }
                            }
                            break;
                        case EHaiOrigCmds.GET_GRP1:
                            {
                                lock (_syncLock)
                                {
                                    // The reply is compared first; the copy and the record push
                                    // happen only if some value changed, so periodic polls that
                                    // bring nothing new leave the record alone.
                                    bool mustUpdate = false;
                                    const int srcStart = 2;
                                    const int dstStart = (int)EHaiRegisters.CURRENT_SP_COOL;
                                    var dI = dstStart;
                                    for (var sI = srcStart; sI < srcStart + dataLen; sI++, dI++)
                                    {
                                        if (data[sI] != _registers[dI])
                                        {
                                            mustUpdate = true;
                                            break;
                                        }
                                    }

                                    if (mustUpdate)
                                    {
                                        try
                                        {
                                            Buffer.BlockCopy(data, srcStart, _registers, dstStart, dataLen);
                                            UpdateDeviceValues();
                                        }
                                        catch (ArgumentException ae)
                                        {
                                            SrvUtil.mServer.LogException(String.Format("[GET_GRP1]Values caused exception: data.Length={0}, srcOffset=2, _registers.Length={1}, dstOffset={2}, dataLen={3}", data.Length, _registers.Length, dstStart, dataLen), ae);
                                        }
                                    }
                                }
                                break;
                            }
                    }
                }
            }

            /// <summary>
            /// A mode or fan register value outside the mapped ones leaves that record field as it
            /// was. Temperatures are converted using the current TempScale.
            /// </summary>
            private void UpdateDeviceValues()
            {
                switch (_registers[(int)EHaiRegisters.CURRENT_SYS_MODE])
                {
                    case 0: _devrec.HvacMode = EHvacMode.OFF; break;
                    case 1: _devrec.HvacMode = EHvacMode.HEAT; break;
                    case 2: _devrec.HvacMode = EHvacMode.COOL; break;
                    case 3: _devrec.HvacMode = EHvacMode.AUTO; break;
                }
                switch (_registers[(int)EHaiRegisters.CURRENT_FAN_STATUS])
                {
                    case 0: _devrec.FanMode = EFanMode.AUTO; break;
                    case 1: _devrec.FanMode = EFanMode.ON; break;
                }
                _devrec.CoolSpTemp = OmniToRealTemp(_registers[(int)EHaiRegisters.CURRENT_SP_COOL]);
                _devrec.HeatSpTemp = OmniToRealTemp(_registers[(int)EHaiRegisters.CURRENT_SP_HEAT]);
                _devrec.CurrentTemp = OmniToRealTemp(_registers[(int)EHaiRegisters.CURRENT_TEMP]);
                _devrec.SpStatus = (_registers[(int)EHaiRegisters.CURRENT_HOLD_STATUS] == 0xff) ?
                                   EHvacSetPointStatus.HOLD : EHvacSetPointStatus.NORMAL;
            }

            /// <summary>
            /// Runs on the dispatcher for each complete frame. It drops frames whose checksum fails
            /// and, when no exchange was waiting, finds the thermostat by the frame's address.
            /// </summary>
            public static void MessageArrived(HaiRcDevice haiDev, byte[] data)
            {
                byte checksum = SrvUtil.GetSimpleChecksum(data, 0, data.Length - 1);
                byte storedSum = data[data.Length - 1];
                if (checksum != storedSum)
                {
                    SrvUtil.mServer.LogError(String.Format("{0}: invalid checksum of received message {1}", _driverName, SrvUtil.ConvertByteArrayToString(data)));
                    return;
                }

                if (_mngr.DebugLevel >= DEFAULT_DBGLVL)
                {
                    SrvUtil.mServer.LogDebug(String.Format("{0} message received: {1}", _mngr.PluginName, SrvUtil.ConvertByteArrayToString(data)));
                }

                if (haiDev == null)
                {
                    int addr = data[0] & 0x7f; // Strip off any high bit that might be set indicating a rain sensor.
                    if (addr == 0) // No associated thermostat with this message.
                    {
                        return;
                    }

                    string address = addr.ToString();
                    // If the found device has no extension yet, haiDev stays null and the frame is
                    // dropped.
                    AbstractDevice device = SrvUtil.mServer.GetDeviceByAddres(_mngr, address);
                    haiDev = (HaiRcDevice)device.DriverExtension;
                }

                if (haiDev != null)
                {
                    haiDev.AnalyzeMessage(data);
                }
            }

        }

        private int _iRespTimeout;
        /// <summary>
        /// Shared by OnRxChar, which sets it when a frame completes, and WriteToDevice, which
        /// resets it before sending and then waits on it.
        /// </summary>
        private AutoResetEvent _evRespRcvd = new AutoResetEvent(false);
        private HardwareDrvr _commDrv;
        /// <summary>
        /// Seconds between poll rounds, from 0 to 3600; 0 means no timer is created.
        /// </summary>
        private int _pollingSeconds;
        private Timer _pollingTimer;

        #region AbstractAdapterDriver Members

        public override string PluginName { get { return (_driverName); } }

        public override Version PluginVersion { get { return (_version); } }

        /*called by server when device obtains its record in database*/
        /*here we implement it as adding the thermostat to the driver*/
        public override void DeviceAdded(AbstractDevice devrec)
        {
            // This runs only after a successful InternalInit. A new thermostat record gets an
            // extension, and its registers are read at once on the calling thread.
            if ((_deviceFound) && (_commDrv != null) && (devrec is IThermostat) && (devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT))
            {
                if ((devrec.DriverExtension == null) || !(devrec.DriverExtension is HaiRcDevice))
                {
                    devrec.DriverExtension = new HaiRcDevice((IThermostat)devrec);
                    ((HaiRcDevice)devrec.DriverExtension).Init(this);
                }
            }
        }

        /*called by server when device is removed from the level */
        /*implement it as removing the thermostat from the driver*/
        public override void DeviceRemoved(AbstractDevice devrec)
        {
            // Only detaches the extension; no serial traffic is sent.
            if ((devrec is IThermostat) && (devrec.DriverExtension != null) && (devrec.DriverExtension is HaiRcDevice))
            {
                devrec.DriverExtension = null;  //removes the reference to the extension by the device
            }
        }

        protected override void InternalShutdown()
        {
            // Cleared first so that DeviceAdded and MidnightEvent skip the port while the timer
            // and the driver are torn down.
            _deviceFound = false;
            if (_pollingTimer != null)
            {
                if (DebugLevel >= 7)
                {
                    SrvUtil.mServer.LogDebug("Stopping HAIRC polling thread");
                }
                _pollingTimer.Dispose();
                _pollingTimer = null;
            }
            if (_commDrv != null)
            {
                // Unsubscribing before Dispose keeps late frames from reaching the device handler.
                _commDrv.OnAsynchMessageReceived -= HaiRcDevice.MessageArrived;
                _commDrv.Dispose();
                _commDrv = null;
            }
        }

        protected override void InternalSetParams()
        {
            // Example: PollingSeconds 5000 is outside 0..3600, so 10 is used and a warning is
            // logged.
            _iRespTimeout = GetParamInt("ResponseTimeout", HAI_TIMEOUT);
            _pollingSeconds = GetParamInt("PollingSeconds", DEF_POLL_SEC);
            if ((_pollingSeconds < MIN_POLL_SEC) || (_pollingSeconds > MAX_POLL_SEC))
            {
                _pollingSeconds = DEF_POLL_SEC;
                SrvUtil.mServer.LogWarning(String.Format("{0} Polling value out of range. Reset to default polling ({1} seconds).", _driverName, DEF_POLL_SEC));
            }
        }

        protected override void InternalStartup()
        {
            // Set before the driver exists so the static handler can reach this manager as soon as
            // frames arrive.
            HaiRcDevice._mngr = this;
            _commDrv = new HardwareDrvr(this);
            _commDrv.OnAsynchMessageReceived += HaiRcDevice.MessageArrived;
            InternalInit();
        }

        /// <summary>
        /// Checks that the port is available, then reads the thermostats and starts polling. State
        /// moves from Initializing to Initialized, or to Offline on failure.
        /// </summary>
        private void InternalInit()
        {
            lock (_syncLock)
            {
                if (_commDrv == null)
                {
                    throw new ApplicationException("Must set a device first.");
                }
                State = EAdapterState.Initializing;
                if (_commDrv.IsAvailable)
                {
                    try
                    {
                        InitHaiDevices();
                        StartPollingTimer();
                        _deviceFound = true;
                        State = EAdapterState.Initialized;
                    }
                    catch (Exception ex)
                    {
                        // When no server object is set, the exception is swallowed and State stays
                        // Initializing.
                        if (SrvUtil.mServer != null) 
                        {
                            SrvUtil.mServer.LogException(String.Format("{0} Initialization Error!", _driverName), ex);
                            State = EAdapterState.Offline;
                        }
                    }
                }
                else
                {   //port is not available
                    _commDrv.ReportUnavailable();
                    State = EAdapterState.Offline;
                }
            }//lock
        }

        /// <summary>
        /// InitHaiDevices initializes only thermostats lacking a HaiRcDevice extension. Thermostats
        /// already set up are neither re-read nor have their clocks set here.
        /// </summary>
        public override void MidnightEvent()
        {
            if (_deviceFound && (_commDrv != null))
            {
                InitHaiDevices();
            }
        }

        /// <summary>
        /// Walks the server's devices for this adapter and keeps thermostats whose Adapter matches
        /// PluginName. Each is read in turn over the port, on the calling thread.
        /// </summary>
        private void InitHaiDevices()
        {
            IEnumerator<AbstractDevice> devs = SrvUtil.mServer.GetDevicesEnumerator(this);
            while (devs.MoveNext())
            {
                AbstractDevice dev = devs.Current;
                if ((dev is IThermostat) &&
                    (dev.Adapter == PluginName) &&
                    (dev.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT))
                {
                    if ((dev.DriverExtension == null) || !(dev.DriverExtension is HaiRcDevice))
                    {
                        dev.DriverExtension = new HaiRcDevice((IThermostat)dev);
                        ((HaiRcDevice)dev.DriverExtension).Init(this);
                    }
                }
            }
        }

        /// <summary>
        /// A value of 0 disables polling. Due time and period are both the interval, so the first
        /// poll comes one interval after start; a second call retimes the existing timer.
        /// </summary>
        private void StartPollingTimer()
        {
            try
            {
                if (_pollingSeconds > 0)
                {
                    if (_pollingTimer == null)
                    {
                        _pollingTimer = new Timer(PollingTimerTick, null, _pollingSeconds * 1000, _pollingSeconds * 1000);
                        if (DebugLevel >= 7)
                        {
                            SrvUtil.mServer.LogDebug("Starting HAIRC polling thread");
                        }
                    }
                    else
                    {
                        _pollingTimer.Change(_pollingSeconds * 1000, _pollingSeconds * 1000);
                    }
                }
            }
            catch (Exception ex)
            {
                SrvUtil.mServer.LogException(String.Format("{0}: error while querying thermostat(s).", PluginName), ex);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each tick. If a round lasts longer than the interval,
        /// ticks overlap, and WriteToDevice's busy wait keeps their exchanges one at a time on the
        /// port.
        /// </summary>
        private void PollingTimerTick(Object state)
        {
            IEnumerator<AbstractDevice> devs = SrvUtil.mServer.GetDevicesEnumerator(this);
            while (devs.MoveNext())
            {
                AbstractDevice dev = devs.Current;
                if ((dev is IThermostat) &&
                    (dev.Adapter == PluginName) &&
                    (dev.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT))
                {
                    // A thermostat not found yet (created here, or silent at its Init) is
                    // initialized again; a found one is polled.
                    if ((dev.DriverExtension == null) || !(dev.DriverExtension is HaiRcDevice))
                    {
                        dev.DriverExtension = new HaiRcDevice((IThermostat)dev);
                    }
                    if (((HaiRcDevice)dev.DriverExtension).InstanceFound)
                        ((HaiRcDevice)dev.DriverExtension).QueryStatus(this);
                    else
                        ((HaiRcDevice)dev.DriverExtension).Init(this);
                }
            }
        }

        /// <summary>
        /// Retries initialization if it has not yet succeeded, then applies the parsed settings
        /// through SetAll. Errors are logged rather than thrown, and the result is false on every
        /// path.
        /// </summary>
        public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
        {
            if (!_deviceFound)
            {
                InternalInit();
                if (!_deviceFound) return (false);
            }

            if ((devrec is IThermostat) &&
                (devrec.DriverExtension is HaiRcDevice) &&
                (devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT))
            {
                try
                {
                    IThermostatSettings tss = SrvUtil.GetThermostatSettings(command);
                    if (tss != null)
                    {
                        ((HaiRcDevice)devrec.DriverExtension).SetAll(this, tss);
                    }
                    else
                    {
                        SrvUtil.mServer.LogError(String.Format("{0}: error parsing automation command [{1}]", _driverName, command));
                    }
                }
                catch (Exception ex)
                {
                    SrvUtil.mServer.LogException(String.Format("{0}: command processing error.", _driverName), ex);
                }
            }
            return (false);
        }

        #endregion
    }
}
