/*
 * Drives an alarm panel over a serial port. Each command is framed as ASCII text with a hex length
 * and a two's-complement checksum, written to the port, and then the caller waits up to the
 * response timeout for an OK reply. On the port thread, received bytes are cut into lines at each
 * line feed and posted in arrival order to MessageArrived, which validates each frame, updates the
 * shared partition and zone arrays, and pushes them to the server's alarm devices. Startup builds
 * the port driver, sets the panel clock with retries, creates the arrays, and then requests zone
 * partitions, zone states and arming states. The found flag gates queries, the midnight refresh
 * and commands.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.CommLib;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    #region Hardware Drivers and Classes
    #region ADEMCO Hardware Driver
    /// <summary>
    /// Requests run on the caller's thread and replies are parsed in MessageArrived as posted by
    /// the driver's dispatcher. The two sides meet only through _evRespRcvd and the partition and
    /// zone arrays.
    /// </summary>
    public sealed class AdemcoManager : AbstractAdapterDriver
    {
        /// <summary>
        /// Wraps the buffered serial port. It reads COMPort, BAUD and KeepPortOpen at construction,
        /// turns received bytes into messages at each line feed, and pairs every send with a wait
        /// on the manager's reply event.
        /// </summary>
        private class HardwareDrvr : BufferedComm
        {
            private AdemcoManager _mngr;
            private int _baud;

            /// <summary>
            /// InternalStartup attaches MessageArrived here and InternalShutdown removes it; each
            /// complete received line is posted to it.
            /// </summary>
            public AsynchMsgDelegate OnAsynchMessageReceived;

            public bool IsAvailable
            {
               // Only EPortStatus.Available counts, so any other status makes InternalInit report
               // the port and go Offline without talking to the panel.
               get { return (PortStatus(CommPortName) == EPortStatus.Available); }
            }

            public void ReportUnavailable()
            {
               SrvUtil.mServer.LogError(String.Format("{0}: Serial port [{1}] is not available!", _mngr.PluginName, CommPortName));
            }

            /// <summary>
            /// Held both by Send in WriteToDevice and by the receive handling in OnRxChar, so the
            /// two never run at the same time.
            /// </summary>
            private Object _syncLock = new Object();
            /// <summary>
            /// When false, which is the parameter default, each WriteToDevice closes the port after
            /// its reply wait, and CommSettings turns auto-reopen off.
            /// </summary>
            private Boolean _bKeepPortOpen = true;

            private readonly InOrderDispatcher _dispatcher = new InOrderDispatcher();

            /// <summary>
            /// The port name is upper-cased. An empty port name or a BAUD of 0, which is also the
            /// default when BAUD is absent, aborts construction with INVALID_PARAMETER, so
            /// InternalStartup fails before any handler is attached.
            /// </summary>
            public HardwareDrvr(AdemcoManager admManager) : base(admManager.DebugLevel)
            {
                _mngr = admManager;
                _baud = _mngr.GetParamInt("BAUD", 0);
                _bKeepPortOpen = _mngr.GetParamBool("KeepPortOpen", false);
                
                CommPortName = _mngr.GetParamStr("COMPort", String.Empty).ToUpper();
                if (CommPortName.Length == 0 || _baud == 0)
                    throw new AuServerException(AuServerError.INVALID_PARAMETER, String.Format("{0} - missing PORT and/or BAUD parameters.", _mngr.PluginName));
            }

            // NOTE - this function is called in the thread context of the serial port manager (not main thread)
            protected override void OnRxChar(Byte ch)
            {
               // The same lock guards both the stale-byte purge and the line extraction.
               lock (_syncLock)
               {
                  // Deal with the situations where spurious chars are received right after the port was opened
                  // or after the device was power cycled.
                  if ((ApiUtil.ElapsedMilliseconds - m_lastRxTick) > _mngr._iRespTimeout && AvailBytesCount > 0 && AvailBytesCount <= 3)
                  {
                     // A quiet gap longer than the response timeout followed by one to three
                     // buffered bytes is treated as noise, and the bytes are drained and logged
                     // instead of parsed. Example: with the default 2000 ms timeout, two stray
                     // bytes arriving 3 s after the last receive are discarded.
                     Byte[] garbage = GetReceivedBytes();
                     SrvUtil.mServer.LogError(String.Format("{0}: removing spurious data from receive buffer {1}", _mngr.PluginName, SrvUtil.ConvertByteArrayToString(garbage)));
                  }
                  else
                     if (ch == 0x0A)
                     {
                        // A line feed ends a message, and everything buffered so far becomes one
                        // message. MessageArrived expects it to end with CR LF, as its ACK test
                        // and checksum offsets show.
                        Byte[] bRespBuffer = GetReceivedBytes();

                        if (OnAsynchMessageReceived != null && bRespBuffer.Length > 0)
                        {
                           // The handler runs on a thread-pool thread so the serial receive thread
                           // is never blocked by parsing or server updates. Handler exceptions are
                           // swallowed so they cannot escape the callback.
                           DispatchMessage(bRespBuffer);
                        }
                     }
               }
            }

            // Messages are handled one at a time, in the order they were received.
            private void DispatchMessage(Byte[] data)
            {
               // Copying the delegate to a local keeps a concurrent unsubscribe from leaving a
               // null between the check and the call; the posted lambda captures both handler and
               // data.
               AsynchMsgDelegate handler = OnAsynchMessageReceived;
               if (handler != null)
                  _dispatcher.Post(() => handler(data));
            }

            public Boolean WriteToDevice(HardwareMessage msg)
            {
               // Sends with the message text shown in debug logging.
               return WriteToDevice(msg, true);
            }

            /// <summary>
            /// Opens the port if needed and sends under the driver lock, then blocks the calling
            /// thread for up to _iRespTimeout ms until MessageArrived signals an OK reply. The
            /// result is true only if that signal came in time. A CommPortException closes and
            /// reopens the port and returns false without waiting, and any other send exception
            /// also returns false. Unless KeepPortOpen is set, the outer finally closes the port on
            /// every return.
            /// </summary>
            public Boolean WriteToDevice(HardwareMessage msg, Boolean doLogMsg)
            {
               try
                {
                    Boolean bResult;
                    if (!Online)
                        Open();
                    //-----
                    Int32 savLog = DebugLevel;
                    // With doLogMsg false, the driver's DebugLevel is zeroed for the send and
                    // restored in finally, and the debug line below prints a mask instead of the
                    // text; SendCommand uses this for arming codes.
                    if (!doLogMsg)
                        DebugLevel = 0;
                    //-----
                    try
                    {
                        lock (_syncLock)
                            Send(msg.DataToSend);
                    }
                    catch (CommPortException)
                    {
                        // Reopening at once leaves the port ready for GenericRequest's next try.
                        Close();
                        Open();
                        return false;
                    }
                    catch (Exception) { return false; }
                    finally { DebugLevel = savLog; }
                    //-----
                    if (_mngr.DebugLevel >= 3)
                       SrvUtil.mServer.LogDebug(String.Format("{0} message sent (W): {1}", _mngr.PluginName, (doLogMsg) ? msg.StringToSend : "[*** MASKED FOR SECURITY REASONS ***]"));
                    //-----
                    bResult = _mngr._evRespRcvd.WaitOne(_mngr._iRespTimeout, false);
                    // The event is an AutoResetEvent, so a successful wait also resets it for the
                    // next request.
                    return bResult;
                }
               finally { if (!_bKeepPortOpen) Close(); }
            }

            /// <summary>
            /// Builds the port settings for the base class: no handshake, a read timeout equal to
            /// the response timeout, and auto-reopen following KeepPortOpen.
            /// </summary>
            protected override CommBaseSettings CommSettings()
            {
                CommBaseSettings setup = new CommBaseSettings();
                //-----
                setup.SetStandard(CommPortName, _baud, Handshake.None);
                setup.m_readTimeout = _mngr._iRespTimeout;
                setup.m_autoReopen = _bKeepPortOpen;
                //-----
                if (_mngr._bShowOpenMessage)
                {
                    // InitTheSystem sets the flag, so the Opened line is logged once per init run.
                    // Clearing it here keeps the reopens before each later write from repeating
                    // it.
                    SrvUtil.mServer.LogInfo(String.Format("Opened {0} [{1}]", _mngr.PluginName, setup.ToString()));
                    _mngr._bShowOpenMessage = false;
                }
                //-----
                return setup;
            }
        }
        #endregion

        // constants
        private enum EHaiEventType : byte
        { 
            /// <summary>
            /// Event codes carried as two hex digits in NQ notifications. AnalyzeEventNotification
            /// casts the parsed byte straight to this type, so codes without a member match none of
            /// its cases and change nothing.
            /// </summary>
            Perimeter_Alarm = 0x00,
            Entry_Exit_Alarm = 0x01,
            Interior_Follower_Alarm = 0x04,
            Fire_Alarm = 0x06,
            Audible_Panic_Alarm = 0x07,
            Silent_Panic_Alarm = 0x08,
            _24_Hr_Auxiliary = 0x09,
            Duress_Alarm = 0x0C,
            Other_Alarm_Restores = 0x0E,
            RF_Low_Battery = 0x0F,
            RF_Low_Battery_Restore = 0x10,
            Other_Trouble = 0x11,
            Other_Trouble_Restore = 0x12,
            Arm_Stay_Home = 0x15,
            Disarm = 0x16,
            Arm = 0x18,
            Low_Battery = 0x1A,
            Low_Battery_Restore = 0x1B,
            AC_Fail = 0x1C,
            AC_Restore = 0x1D,
            Alarm_Cancel = 0x20,
            Other_Bypass = 0x21,
            Other_Unbypass = 0x22,
            Day_Night_Alarm = 0x23,
            Day_Night_Restore = 0x24,
            Fail_To_Disarm = 0x27,
            Fail_To_Arm = 0x28,
            Faults = 0x2B,
            Fault_Restore = 0x2C
        }

        private enum ENameRequest : byte { ZONE = 0, AREA = 1 }
        
        private const String  _driverName = "ADEMCO";
        /// <summary>
        /// These counts size the zone and partition arrays and set how many characters the ZP, ZS
        /// and AS parsers read, one per entry.
        /// </summary>
        private const Int32   TOTAL_ZONES = 96;
        private const Int32   TOTAL_PARTITIONS = 8;
        /// <summary>
        /// Number of clock-set attempts InitTheSystem makes before giving up.
        /// </summary>
        private const Int32   SERIAL_XM_RETIRES = 5;
        private const Int32   SERIAL_XM_MSEC_ADD = 100;            // ms. - increment to add if an error occurs
        /// <summary>
        /// Default for the ResponseTimeout parameter, in ms.
        /// </summary>
        private const Int32   SERIAL_TIMEOUT = 2000;
        /// <summary>
        /// Pause in ms between GenericRequest tries.
        /// </summary>
        private const Int32   MIN_RX_TICKS = 500;

        //===================================== structures and descriptors
        private struct HardwareMessage
        {
            /// <summary>
            /// Holds the whole framed text: two hex length characters, the type, the data, a
            /// literal 00, two hex checksum characters, and CR LF. The length counts every
            /// character except CR LF. For "zp" it is 2 + 0 + 6 = 8, giving "08zp00" followed by
            /// the checksum of those six ASCII bytes.
            /// </summary>
            private String _message;

            public HardwareMessage(String msgtype) : this(msgtype, String.Empty) {}
            public HardwareMessage(String msgtype, String data)
            {
                // Example: "rw" with its ten clock digits gives 2 + 10 + 6 = 18.
                Byte bSize = (Byte) (msgtype.Length + data.Length + 6);
                _message = SrvUtil.ByteToHexString(bSize) + msgtype + data + "00";
                //-----
                Byte bChk =  (Byte) (SrvUtil.GetTwosComplementChecksum(Encoding.ASCII.GetBytes(_message)) & 0xFF);
                _message += SrvUtil.ByteToHexString(bChk) + (Char) 0x0D + (Char) 0x0A;
            }


            public String StringToSend { get { return _message; } }

            /// <summary>
            /// Re-encoded on each access.
            /// </summary>
            public Byte[] DataToSend { get { return Encoding.ASCII.GetBytes(_message); } }
        }



        // flags
        private Boolean _deviceFound = false;
        /// <summary>
        /// Serializes InternalInit, so startup and a re-init triggered by SendCommand cannot run
        /// the init sequence at the same time.
        /// </summary>
        private Object _syncLock = new Object();
        /// <summary>
        /// Shared with HardwareDrvr.CommSettings, which logs the port settings on an open while
        /// this is true.
        /// </summary>
        private Boolean _bShowOpenMessage = true;

        // events
        private AutoResetEvent _evRespRcvd = new AutoResetEvent(false);

        // variables
        private HardwareDrvr _commDrv = null;
        /// <summary>
        /// Reply wait and read timeout in ms. It is 0 until InternalSetParams runs, and a zero wait
        /// returns at once. Init raises it by 100 for each failed clock attempt.
        /// </summary>
        private Int32 _iRespTimeout = 0;
        /// <summary>
        /// Indexed 0 to 7 for partitions 1 to 8, and 0 to 95 for zones. Both arrays are created on
        /// a successful init, filled by MessageArrived, and handed to alarm devices through
        /// PrepStatus.
        /// </summary>
        private SPartitionInfo[] _partitions;
        private SZoneInfo[] _zones;


        //=================================================================================================
        //==================================== abstract implementation 
        //=================================================================================================
        private static Version _version = new Version(1, 3, 0);
        public override String PluginName { get { return _driverName; } }
        public override Version PluginVersion { get { return _version; } }

        public override void QueryDevice(AbstractDevice devrec)
        {
            // Answers only after a successful init; otherwise the device is left untouched.
            if (_deviceFound && _commDrv != null && devrec is IAlarmDevice)
                (devrec as IAlarmDevice).PrepStatus(_partitions, _zones);
        }

        protected override void InternalShutdown()
        {
           _deviceFound = false;
           if (_commDrv != null)
           {
              // Unsubscribing before Dispose stops further received lines from reaching
              // MessageArrived. The arrays are then dropped, so a later start rebuilds them.
              _commDrv.OnAsynchMessageReceived -= MessageArrived;
              _commDrv.Dispose();
              _commDrv = null;
           }

           _partitions = null;
           _zones = null;
        }

        protected override void InternalSetParams()
        {
            // Only the timeout is read here; HardwareDrvr's constructor reads the port parameters.
            _iRespTimeout = GetParamInt("ResponseTimeout", SERIAL_TIMEOUT);
        }

        protected override void InternalStartup()
        {
           // The handler must be attached before InternalInit, or the OK replies that its requests
           // wait for would never be signalled and every write would time out.
           _commDrv = new HardwareDrvr(this);
           _commDrv.OnAsynchMessageReceived += MessageArrived;
           //-----
           InternalInit();
        }

        private void InternalInit()
        {
           lock (_syncLock)
           {
              if (_commDrv == null)
                 throw new ApplicationException("Must set a device first.");

               // State moves to Initializing, then to Initialized only if the clock write was
               // acknowledged, otherwise to Offline.
               State = EAdapterState.Initializing;
               //-----
               if (_commDrv.IsAvailable)
               {
                   try
                   {
                       InitTheSystem();
                       State = _deviceFound ? EAdapterState.Initialized : EAdapterState.Offline;
                   }
                   catch (Exception e)
                   {
                       if (SrvUtil.mServer != null)
                       {
                           SrvUtil.mServer.LogException(String.Format("{0} Initialization Error!", _driverName), e);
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

        public override void MidnightEvent()
        {
            //-----
            if (_deviceFound && _commDrv != null)
            {
                // Once a day this resynchronises the panel clock and re-reads zone partitions,
                // zone states and arming states.
                SetSystemClock();
                GetSystemData();
            }
        }

        //=================================================================================================
        private void InitTheSystem()
        {
            // Enables the Opened log for the first port open of this run.
            _bShowOpenMessage = true;
            // Trace with the default timeout: the loop makes up to five clock attempts, with
            // iRetries at 4, 3, 2, 1 and 0 after each decrement. After each of the first four
            // failures the timeout grows by 100 ms and the port is closed, so the fifth attempt
            // waits 2400 ms. If that attempt also fails, an error is logged and the method returns
            // with _deviceFound still false.
            Int32 iRetries = SERIAL_XM_RETIRES;
            //-----
            while (iRetries-- > 0)
            {
                if (SetSystemClock())
                    break;
                //-----
                if (iRetries == 0)
                {
                    SrvUtil.mServer.LogError(String.Format("{0}: error communicating with the system!", _driverName));
                    return;
                }
                //-----
                _iRespTimeout += SERIAL_XM_MSEC_ADD;
                if (_commDrv != null)
                   _commDrv.Close();
            }
            //-----
            _deviceFound = true;
            // Only an acknowledged clock write marks the device found. The arrays must exist
            // before GetSystemData, because its replies are parsed into them.
            _bShowOpenMessage = false;
            //-----
            CreatePartitionsAndZones();
            //-----
            GetSystemData();
        }

        private void CreatePartitionsAndZones()
        {
           // set all partitions to state 'Unknown'
           _partitions = new SPartitionInfo[TOTAL_PARTITIONS];
           // Zone partition numbers keep their default of 0 until a ZP reply arrives.
           _zones = new SZoneInfo[TOTAL_ZONES];
           //-----
           for (Int32 i=0; i < TOTAL_PARTITIONS; i++)
           {
               _partitions[i].armLogicalStatus = EArmingStatus.Empty;
               _partitions[i].armUpState = EArmUpState.Empty;
               _partitions[i].armPhysicalState = EArmState.Empty;             // init to Unknown state
           }
           //-----
           for (Int32 i=0; i < TOTAL_ZONES; i++)
           {
              _zones[i].defn = EZoneDefinition.Empty;
              _zones[i].status = EZoneStatus.Empty;
           }
        }

        private Boolean SetSystemClock()
        {
            // The mmHHMMddyy format gives minute, 24-hour hour, month, day and two-digit year, ten
            // digits in all. An acknowledgement of this write is what InitTheSystem uses to detect
            // the panel.
            return GenericRequest("rw", DateTime.Now.ToString("mmHHMMddyy"));
        }

        private void GetSystemData()
        {
            // Each request waits only for its OK. The data replies (ZP, ZS, AS) are parsed
            // asynchronously by MessageArrived, and the return values here are not checked.
            GenericRequest("zp");
            GenericRequest("zs");
            GenericRequest("as");
        }

        private Boolean GenericRequest(String rq)
        {
            HardwareMessage emsg = new HardwareMessage(rq);
            return GenericRequest(emsg);
        }

        private Boolean GenericRequest(String rq, String data)
        {
            HardwareMessage emsg = new HardwareMessage(rq, data);
            return GenericRequest(emsg);
        }

        private Boolean GenericRequest(HardwareMessage emsg)
        {
            // Makes up to three writes, each already waiting for OK, with a 500 ms pause after
            // every failure. With the default timeout, an unresponsive panel costs about 3 × (2000
            // + 500) = 7500 ms per request. The loop also stops once shutdown clears _commDrv.
            Int32 iReqTries = 3;
            //-----
            while (_commDrv != null && iReqTries-- > 0)
            {
                if (_commDrv.WriteToDevice(emsg))
                    return true;
                //-----
                Thread.Sleep(MIN_RX_TICKS);
            }
            //-----
            return false;
        }

        //=================================================================================================
        private void MessageArrived(Byte[] data)
        {
          try
          {
              Boolean bMsgValid = false;
              Boolean bPropertyChanged = false;
              Boolean bDebugDisplay = true;
              //----- pre-parse and clean up received packet
              if (data[0] == 0x50 && data.Length > 8)  // this is a responder packet
              {
                 // A responder packet carries one extra leading byte; dropping it leaves the
                 // standard length-prefixed layout.
                 byte[] frame = new Byte[data.Length-1];
                 Buffer.BlockCopy(data, 1, frame, 0, frame.Length);
                 data = frame;
              }
            //-----
            if (data.Length == 2 && data[0] == 0x0D && data[1] == 0x0A)   // this is an ACK
                return;

            //-----
            Char cFirstChar, cSecondChar;
            // strFrame is what the parsers read: the two type characters plus data, without the
            // length prefix and without the last six bytes, which end with the checksum and CR LF.
            String strFrame;

            if (data.Length < 8)
           {
              SrvUtil.mServer.LogError(String.Format("{0} invalid/unknown data rcvd: {1}", _driverName, SrvUtil.ConvertByteArrayToString(data)));
              //-----
              cFirstChar = cSecondChar = (Char) 0x00;
              // The message is too short for a frame. The type characters are set to 0 so no case
              // below accepts them, and the text minus its last two bytes is logged again as
              // unknown when it is not empty.
              strFrame = Encoding.ASCII.GetString(data, 0, data.Length - 2);
           }
           else
           {
              // Example: a ten-byte reply with length field 08 passes the length test (10 − 2 =
              // 8), has its checksum recomputed over its first six bytes, and yields a
              // two-character strFrame such as OK. Non-hex length or checksum text throws, and the
              // outer catch logs it.
              Int32 iMsgLength = Convert.ToUInt16(Encoding.ASCII.GetString(data, 0, 2), 16);
              //-----
              Byte bCalcChecksum = (Byte) (SrvUtil.GetTwosComplementChecksum(data, 0, data.Length - 4) & 0xFF);
              Byte bMsgChecksum = Convert.ToByte(Encoding.ASCII.GetString(data, data.Length - 4, 2), 16);
              //-----
              if (iMsgLength != data.Length - 2 || bCalcChecksum != bMsgChecksum)
              {
                  SrvUtil.mServer.LogError(String.Format("{0} invalid data length or checksum of received message: {1}", _driverName, SrvUtil.ConvertByteArrayToString(data)));
                  return;
              }
              //-----
              cFirstChar = Convert.ToChar(data[2]);
              cSecondChar = Convert.ToChar(data[3]);
              strFrame = Encoding.ASCII.GetString(data, 2, data.Length - 8);
           }
          //-----
          switch (cFirstChar)
          {
              case 'B':
                 break;
                  
              case 'A':   // find out current alarm system status
                 bMsgValid = (cSecondChar == 'S');
                 break;

              case 'C':
                 bMsgValid = (cSecondChar == 'C');
                 // CC traffic is echoed to the debug log only at level 8 or above.
                 bDebugDisplay = DebugLevel >= 8;
                 break;

              case 'N':
                 bMsgValid = (cSecondChar == 'Q');
                 break;

              case 'O':
                 bMsgValid = (cSecondChar == 'K');
                 // This is the reply WriteToDevice waits on; setting the event here releases that
                 // wait.
                 if (bMsgValid)
                    // give notice for the other thread that this reply was received
                    _evRespRcvd.Set();
                 break;

              case 'Z':
                  bMsgValid = (cSecondChar == 'P' || cSecondChar == 'S');
                  break;
          }


          if (!bMsgValid && strFrame.Length > 0 && strFrame != "\r\n")
          { 
              SrvUtil.mServer.LogError(String.Format("{0} invalid/unknown message rcvd (R): {1}", _driverName, strFrame));
              return;
          }
          //-----
          if (DebugLevel >= 3)
          {
              if (bDebugDisplay)
                 SrvUtil.mServer.LogDebug(String.Format("{0} message rcvd (R): {1}", _driverName, strFrame));
          }
          //-----
          Int32 i, j = 2;
          // j = 2 skips the two type characters, so every parser reads data from strFrame[2].
          switch (cFirstChar)
          {
              case 'A':   // Alarm status
                 if (cSecondChar == 'S')
                 {
                    for (i = 0; i < TOTAL_PARTITIONS; i++, j++)
                    {
                       // Reads one character per partition: A means away, H stay and D disarmed,
                       // while N clears all three states. Any other character leaves the partition
                       // as it was. A frame shorter than ten characters throws, and the catch logs
                       // it.
                       switch (strFrame[j])
                       {
                           case 'A':
                               _partitions[i].armLogicalStatus = EArmingStatus.Armed_Away;
                               break;

                           case 'H':
                               _partitions[i].armLogicalStatus = EArmingStatus.Armed_Stay;
                               break;

                           case 'D':
                               _partitions[i].armLogicalStatus = EArmingStatus.Disarmed;
                               break;

                           case 'N':
                               _partitions[i].armLogicalStatus = EArmingStatus.Empty;
                               _partitions[i].armUpState = EArmUpState.Empty;
                               _partitions[i].armPhysicalState = EArmState.Empty;
                               break;
                           }
                       }
                       bPropertyChanged = true;
                    }

                    break;
                    //-----
                    case 'Z':   // Zone definition
                        if (cSecondChar == 'P')
                        {
                            // ZP carries 96 digits, one per zone, starting at strFrame[2].
                            for (Int32 iZone = 0; iZone < TOTAL_ZONES; )
                            {
                               // One ASCII digit per zone gives the zone's partition number, 1 to 8
                               // (0: none); AnalyzeEventNotification turns it into a _partitions
                               // index.
                               _zones[iZone].partition = (byte)(strFrame[j++] - 0x30);
                               iZone++;
                            }
                            bPropertyChanged = true;
                        }
                        else if (cSecondChar == 'S')
                        {
                            for (Int32 iZone = 0; iZone < TOTAL_ZONES;)
                            {
                               EZoneStatus zState = EZoneStatus.Empty;
                               byte bts = (byte)(strFrame[j++] - 0x30);
                               Boolean bMarmed = ((bts & 0x01) != 0);

                               // Each character minus '0' is a bit set checked in priority order:
                               // 0x04 is violated, 0x08 bypassed and 0x02 trouble, else normal.
                               // Example: '6' gives 6 = 0x04 | 0x02, so the zone is Violated; '2'
                               // gives Trouble.
                               if ((bts & 0x04) != 0)
                                  zState = (bMarmed) ? EZoneStatus.Violated : EZoneStatus.Violated;
                               else if ((bts & 0x08) != 0)
                                  zState = (bMarmed) ? EZoneStatus.Bypassed : EZoneStatus.Bypassed;
                               else if ((bts & 0x02) != 0)
                                  zState = (bMarmed) ? EZoneStatus.Trouble : EZoneStatus.Trouble;
                               else
                                  zState = (bMarmed) ? EZoneStatus.Normal : EZoneStatus.Normal;

                               _zones[iZone].status = zState;
                               iZone++;
                            }
                            bPropertyChanged = true;
                        }
                        break;
                //-----
                        case 'N':   // notifications from the server
                            // The changed flag comes from AnalyzeEventNotification, so events it
                            // ignores trigger no device update.
                            if (cSecondChar == 'Q')
                                bPropertyChanged = AnalyzeEventNotification(strFrame);
                            break;
            }
            //-----
            if (bPropertyChanged)
                UpdateServerDeviceStatus();
        }
        catch (Exception e)
        {
           // Any parse failure, such as a short or non-numeric field or arrays not yet created,
           // ends here and drops only this message.
           SrvUtil.mServer.LogException(String.Format("{0}: error parsing received message.", _driverName), e);
        }
        }

        private Boolean AnalyzeEventNotification(String strNQEvent)
        {
            Boolean bPropertyChanged = false;
            // strNQEvent starts with NQ. Characters 2–3 are the event code in hex, and characters
            // 4–5 are the target number in decimal. Example: NQ1803 is Arm (0x18) for partition 3,
            // stored at index 2.
            EHaiEventType byEventType = (EHaiEventType) Convert.ToByte(strNQEvent.Substring(2, 2), 16);
            Int32 iTargetNumber = Convert.ToInt32(strNQEvent.Substring(4, 2));

            // Event codes in neither group below, such as the battery and AC ones, return false
            // and change nothing.
            switch (byEventType)
            {
                case EHaiEventType.Arm_Stay_Home:
                case EHaiEventType.Disarm:
                case EHaiEventType.Arm:
                case EHaiEventType.Alarm_Cancel:
                    // Partition events accept targets 1 to 8 and convert them to a 0-based index;
                    // other targets change nothing.
                    if (1 <= iTargetNumber && iTargetNumber <= TOTAL_PARTITIONS)
                    {
                        bPropertyChanged = true;
                        //-----
                        iTargetNumber--;
                        switch (byEventType)
                        {
                            case EHaiEventType.Arm:                            // Arm
                               _partitions[iTargetNumber].armLogicalStatus = EArmingStatus.Armed_Away;
                               _partitions[iTargetNumber].armPhysicalState = EArmState.No_Alarm_Active;
                               _partitions[iTargetNumber].armUpState = EArmUpState.Armed_Fully;
                               break;

                            case EHaiEventType.Arm_Stay_Home:                  // Arm Stay
                               _partitions[iTargetNumber].armLogicalStatus = EArmingStatus.Armed_Stay;
                               _partitions[iTargetNumber].armPhysicalState = EArmState.No_Alarm_Active;
                               _partitions[iTargetNumber].armUpState = EArmUpState.Armed_Fully;
                               break;

                            case EHaiEventType.Alarm_Cancel:                   // or, Disarm
                            case EHaiEventType.Disarm:                         // or, Disarm
                               _partitions[iTargetNumber].armLogicalStatus = EArmingStatus.Disarmed;
                               if (byEventType == EHaiEventType.Alarm_Cancel) _partitions[iTargetNumber].armPhysicalState = EArmState.No_Alarm_Active;
                               _partitions[iTargetNumber].armUpState = EArmUpState.Ready_To_Arm;
                               break;

                            default:
                               bPropertyChanged = false;
                               break;
                        }
                    }
                    break;

                case EHaiEventType.Perimeter_Alarm:
                case EHaiEventType.Entry_Exit_Alarm:
                case EHaiEventType.Interior_Follower_Alarm:
                case EHaiEventType.Fire_Alarm:
                case EHaiEventType.Audible_Panic_Alarm:
                case EHaiEventType.Silent_Panic_Alarm:
                case EHaiEventType.Duress_Alarm:
                case EHaiEventType.Other_Alarm_Restores:
                case EHaiEventType.Other_Trouble:
                case EHaiEventType.Other_Trouble_Restore:
                case EHaiEventType.Other_Bypass:
                case EHaiEventType.Other_Unbypass:
                case EHaiEventType.Day_Night_Alarm:
                case EHaiEventType.Day_Night_Restore:
                case EHaiEventType.Faults:
                case EHaiEventType.Fault_Restore:
                   // Zone events use the target directly as a 0-based index, 0 to 95, then look up
                   // the owning partition. Example: NQ0612 is a fire alarm (0x06) on zone index
                   // 12; if ZP gave that zone the digit 3, partition index 2 becomes Fire_Alarm.
                   if (0 <= iTargetNumber && iTargetNumber < TOTAL_ZONES)
                   {
                      bPropertyChanged = true;
                      // The owning partition comes from the last "zp" reply and is 1-based;
                      // zones not yet reported (partition 0) count as partition 1.
                      Int32 iPartNumber = Math.Max(_zones[iTargetNumber].partition - 1, 0);
                      switch (byEventType)
                      {
                         case EHaiEventType.Audible_Panic_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Police_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Police_Alarm;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Day_Night_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Burglar_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Burglar_Interior_Night;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Duress_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Police_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Police_No_Indication;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Entry_Exit_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Burglar_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Burglar_Entry_Exit_1;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Fire_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Fire_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Fire_Alarm;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Interior_Follower_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Burglar_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Burglar_Interior_Follower;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Perimeter_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Burglar_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Burglar_Perimeter_Instant;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Silent_Panic_Alarm:
                            _partitions[iPartNumber].armPhysicalState = EArmState.Police_Alarm;
                            _zones[iTargetNumber].defn = EZoneDefinition.Police_No_Indication;
                            _zones[iTargetNumber].status = EZoneStatus.Violated;
                            break;

                         case EHaiEventType.Other_Alarm_Restores:
                         case EHaiEventType.Other_Trouble_Restore:
                         case EHaiEventType.Other_Unbypass:
                         case EHaiEventType.Day_Night_Restore:
                            // Restores reset only the zone; the partition's alarm state from an
                            // earlier alarm event is left as it was.
                            _zones[iTargetNumber].status = EZoneStatus.Normal;
                            bPropertyChanged = true;
                            break;

                         case EHaiEventType.Other_Bypass:
                            _zones[iTargetNumber].status = EZoneStatus.Bypassed;
                            break;

                         case EHaiEventType.Other_Trouble:
                         case EHaiEventType.Faults:
                            _zones[iTargetNumber].status = EZoneStatus.Trouble;
                            break;

                         case EHaiEventType.Fault_Restore:
                            _zones[iTargetNumber].status = EZoneStatus.Normal;
                            break;

                      } // switch
                   }
                   else
                      bPropertyChanged = false;
                break;

            } // switch

            //-----
            return bPropertyChanged;
        }

        private void UpdateServerDeviceStatus()
        {
          // Walks every device the server lists for this adapter and pushes the arrays to each
          // IAlarmDevice whose Adapter is ADEMCO. It runs inside the message handler after each
          // accepted change.
          IEnumerator<AbstractDevice> deviceIterator = SrvUtil.mServer.GetDevicesEnumerator(this);
          while (deviceIterator.MoveNext())
          {
             AbstractDevice dev = deviceIterator.Current;
             if (dev is IAlarmDevice && dev.Adapter == PluginName)
               (dev as IAlarmDevice).PrepStatus(_partitions, _zones);
          }
        }

        public override Boolean SendCommand(AbstractDevice devrec, String command, Int32 repeatCount)
        {
            // A failed or missing init is retried on each command, and a second failure aborts the
            // command.
            if (!_deviceFound)
            {
                // init again and try again to reestablish communications
                InternalInit();
                if (!_deviceFound)
                    return false;
            }
            //-----
            Boolean bIsRequest = true;
            String hMsg = String.Empty;

            // convert devrec command to alarm command (specific to ADEMCO)
            String[] tokens = command.Split(' ');
            // Only commands of the form "ARM <mode> <code>" are translated. ARM is matched
            // case-insensitively but the mode is case-sensitive, and any other command sends
            // nothing.
            if (tokens.Length == 3 && String.Compare(tokens[0], "ARM", true) == 0)
            {
               Char cmdArmType = '!';
               switch (tokens[1])
               {
                  case "OFF":
                     cmdArmType = 'd';
                     break;

                  case "AWAY":
                     cmdArmType = 'a';
                     break;

                  case "STAY":
                  case "STAYINST":
                  case "NIGHT":
                     cmdArmType = 'h';
                     break;
               }
               //-----
               if (cmdArmType != '!')
               {
                  // Example: "ARM AWAY 1234" becomes "aa001234". Codes longer than six characters
                  // are sent as they are, and an unknown mode keeps the '!' marker and sends
                  // nothing.
                  hMsg = "a" + cmdArmType + tokens[2].PadLeft(6, '0');
                  bIsRequest = false;
               }
            }
            else
                hMsg = String.Empty;

            //-----
            if (hMsg.Length > 0)
            {
                HardwareMessage ahMsg = new HardwareMessage(hMsg);
                // Passing false masks the code in the debug log; the call blocks until the panel's
                // OK or the response timeout.
                _commDrv.WriteToDevice(ahMsg, bIsRequest);
            }
            //-----
            return false;
        }

    }
    #endregion
}
