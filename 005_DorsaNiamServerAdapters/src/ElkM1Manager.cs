using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{
   /// <summary>
   /// The ELK M1 manager class.
   /// NOTE: Has one instance of the comm class. 
   /// </summary>
   public sealed class ElkM1Manager : AbstractAdapterDriver
   {
      /// <summary>
      /// Our literals
      /// </summary>
      private const string _driverName = "ELKM1";

      /// <summary>
      /// As required in all drivers, defined in the stock ESMv3 header file as 'DRIVER_XXX_PROTOCOL'
      /// </summary>
      private const string _driverProt = "ELKM1";

      /// <summary>
      /// These are what the spec claims can be supported.
      /// </summary>
      private const int TOTAL_ZONES = 208;
      private const int TOTAL_PARTITIONS = 8;

      private bool _deviceFound = false; // To determine whether show the commands of this manager

      private object _syncLock = new object();
      private bool _bShowOpenMessage = true;
      
      /// <summary>
      /// The class that abstracts the hardware.
      /// ELKM1 can be serial or TCP/IP.
      /// Implementing send only and bi-directional communications
      /// is a fairly complex process because we have multiple asynchronous
      /// processes that can send/receive messages from the ELK device.
      /// </summary>
      private HardwareDrvr _commDrv = null;

      /// <summary>
      /// Number of milliseconds to wait for a response from the device.
      /// Defaults to SERIAL_TIMEOUT.
      /// NOTE: rapid transaction testing resulted in 300 and 500 being the same.
      /// </summary>
      private int _iRespTimeout = 0;

      private AutoResetEvent _evRespRcvd = null;
      private SPartitionInfo[] _partitions = null;
      private SZoneInfo[] _zones = null;

      private const int SERIAL_XM_RETIRES = 3;
      private const int SERIAL_XM_MSEC_ADD = 50;  // If the first time fails to get a reply and is serial then we need to add more time
      private const int SERIAL_TIMEOUT = 850;
      private const int MIN_RX_TICKS = 250; // Minimum number of ticks to allow side to parse/act
      private const int NET_XM_RETIRES = 2; 

      private static Version _version = new Version(1, 7, 0);
      public override string PluginName { get { return _driverName; } }
      public override Version PluginVersion { get { return _version; } }

      /// <summary>
      /// Re-initialize and refresh the devices statuses when a new device is added.
      /// </summary>
      /// <param name="devrec">Reference to the new abstract device</param>
      public override void DeviceAdded(AbstractDevice devrec)
      {
         // Before a device is found, the status arrays do not exist. New devices are prepared only
         // once the panel has answered.
         if (_deviceFound && (_commDrv != null) && (devrec is IAlarmDevice))
         {
            ((IAlarmDevice)devrec).PrepStatus(_partitions, _zones);
         }
      }

      /// <summary>
      /// Stops receiver thread and then kills the driver.
      /// </summary>
      protected override void InternalShutdown()
      {
         _deviceFound = false;

         if (_commDrv != null)
         {
            // The handler is detached first, so that messages still being delivered do not reach a
            // driver being torn down.
            _commDrv.OnAsynchMessageReceived -= MessageArrived;
            _commDrv.Dispose();
            _commDrv = null;
         }

         SrvUtil.DisposeWaitHandle<AutoResetEvent>(ref _evRespRcvd);

         _partitions = null;
         _zones = null;
      }

      /// <summary>
      /// Retrieves the device's settings from the XML configuration file.
      /// </summary>
      protected override void InternalSetParams()
      {
         _iRespTimeout = GetParamInt("ResponseTimeout", SERIAL_TIMEOUT);
      }

      /// <summary>
      /// Initialize the device, create base data structures...
      /// Read configuration setting that differs from address and type...
      /// Get the current system state so the system knows <right now> what's happening...
      /// Old code sent all messages, real-time... new code
      /// only sends on demand or on change from the system since if the system is bi-directional the data is sent.
      /// Installs a 'listener' to the system to receiver status updates...
      /// </summary>
      protected override void InternalStartup()
      {
         // Startup runs under the lock because SendCommand may call it again while the driver is
         // not found.
         lock (_syncLock)
         {
            _evRespRcvd = new AutoResetEvent(false);
            _commDrv = new HardwareDrvr(this);
            // The message handler is attached before the first write, so that replies to the
            // startup messages are not lost.
            _commDrv.OnAsynchMessageReceived += MessageArrived;

            if (_commDrv == null)
               throw new ApplicationException("Must set a device first.");

            State = EAdapterState.Initializing;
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
                     SrvUtil.mServer.LogException(string.Format("{0} Initialization Error!", _driverName), e);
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

      /// <summary>
      /// Midnight event. Prepare for new day: timestamps and date set. 
      /// Update zone and status names.
      /// </summary>
      public override void MidnightEvent()
      {
         if (_deviceFound && (_commDrv != null))
         {
            SetSystemClock();
            GetSystemData();
         }
      }

      /// <summary>
      /// Sets the system clock, retrying and reopening the connection on failure.
      /// If the system still doesn't respond, logs an error. Otherwise fetches the system data.
      /// </summary>
      private void InitTheSystem()
      {
         _bShowOpenMessage = true;
         _commDrv.WriteToDevice(new HardwareMessage("dm", "12000010mServer Connected to ELK-M1 ... "));
         int nRetries = _commDrv.IsSerial ? SERIAL_XM_RETIRES : NET_XM_RETIRES;

         // Serial links get 3 attempts and TCP links 2. Only a successful clock set lets the
         // driver mark the device as found.
         while (nRetries-- > 0)
         {
            if (SetSystemClock())
               break;

            if (nRetries == 0)
            {
               SrvUtil.mServer.LogError(string.Format("{0}: error communicating with the system!", _driverName));
               _commDrv.Close();
               return;
            }

            // A slower serial panel gets extra time on each retry: 850 ms, then 900, then 950.
            if (_commDrv.IsSerial)
               _iRespTimeout += SERIAL_XM_MSEC_ADD;

            if (_commDrv != null)
            {
               // The port or socket is bounced before the retry. A TCP reopen also starts a fresh
               // receiver thread.
               _commDrv.Close();
               _commDrv.Open();
            }
         }

         _deviceFound = true;
         CreatePartitionsAndZones();
         GetSystemData();
      }

      private void CreatePartitionsAndZones()
      {
         // These are arrays of structs, so every entry exists at once. Each one starts at NOT_USED
         // until the panel reports it.
         _partitions = new SPartitionInfo[TOTAL_PARTITIONS];
         _zones = new SZoneInfo[TOTAL_ZONES];

         for (int i = 0; i < TOTAL_PARTITIONS; i++)
         {
            _partitions[i].armLogicalStatus = EArmingStatus.Empty;
            _partitions[i].armUpState = EArmUpState.Empty;
            _partitions[i].armPhysicalState = EArmState.Empty;
         }

         for (int i = 0; i < TOTAL_ZONES; i++)
         {
            _zones[i].defn = EZoneDefinition.Empty;
            _zones[i].status = EZoneStatus.Empty;
         }
      }

      /// <summary>
      /// Sets the system's clock and date.
      /// </summary>
      private bool SetSystemClock()
      {
         System.DateTime now = DateTime.Now;
         string systemTime = now.ToString("ssmmHH.ddMMyy");
         // Replaces the '.' separator with the weekday digit, where Sunday becomes '1' and
         // Saturday '7'. The result is six time digits, one weekday digit, then six date digits.
         systemTime = systemTime.Replace('.', System.Convert.ToString((int)now.DayOfWeek + 1)[0]);
         return GenericRequest("rw", systemTime);
      }

      /// <summary>
      /// Send all the messages necessary to initialize the local database.
      /// NOTE: This is the most front-loaded processing and is repeated once a day.
      /// </summary>
      private void GetSystemData()
      {
         // The order matters. Definitions are requested first so the zone name loop below can skip
         // disabled zones.
         GenericRequest("zd"); // Zone definitions,
         GenericRequest("zp"); // Zone partitions,
         GenericRequest("zs");  // Zone statuses,
         GenericRequest("as"); // Area status

         // Builds "sd", then a 2-digit name type, then a 3-digit 1-based index. For example, area
         // 1 is "sd01001" and zone 12 is "sd00012".
         const string _nameFormat = "sd{0:0#}{1:00#}";
         for (int i = 0; i < TOTAL_PARTITIONS; i++)
         {
            GenericRequest(String.Format(_nameFormat, (byte)ENameRequest.AREA, i + 1));
            // Paces the name requests so each reply can be received and parsed before the next
            // request is written.
            Thread.Sleep(MIN_RX_TICKS);
         }

         for (int i = 0; i < TOTAL_ZONES; i++)
         {
            if (_zones != null)
            {
               // Skips zones whose definition from the earlier "zd" request marks them disabled.
               // Zones whose definition has not arrived yet keep Empty and are still queried.
               if (_zones[i].defn != EZoneDefinition.Disabled)
               {
                  GenericRequest(String.Format(_nameFormat, (byte)ENameRequest.ZONE, i + 1));
                  Thread.Sleep(MIN_RX_TICKS);
               }
            }
         }
      }

      /// <summary>
      /// Sends a request to the system. Message letter codes are in the ELKM1 protocol document.
      /// </summary>
      /// <param name="rq">The string containing the protocol letter code</param>
      /// <returns>Whether it was successful or not</returns>
      private bool GenericRequest(string rq)
      {
         return GenericRequest(new HardwareMessage(rq));
      }

      /// <summary>
      /// Sends a request to the system with additional data. Message letter codes are in the ELKM1 protocol document.
      /// </summary>
      /// <param name="rq">The string containing the protocol letter code</param>
      /// <param name="data">Additional data to send to the request</param>
      /// <returns>Whether it was successful or not</returns>
      private bool GenericRequest(string rq, string data)
      {
         return GenericRequest(new HardwareMessage(rq, data));
      }

      private bool GenericRequest(HardwareMessage emsg)
      {
         // Up to three writes, with a 250 ms pause after each one that gets no reply.
         int nRetries = NET_XM_RETIRES + 1;
         while ((_commDrv != null) && (nRetries-- > 0))
         {
            // NOTE: Keeping fingers crossed that the RX and TX are mutually exclusive...but it appears TX will block RX
            if (_commDrv.WriteToDevice(emsg))
               return true;
            else
               Thread.Sleep(MIN_RX_TICKS);
         }

         return false;
      }

      /// <summary>
      /// Processes incoming messages or events.
      /// </summary>
      /// <param name="data">The complete message...inclusive of length and checksum</param>
      private void MessageArrived(byte[] data)
      {
         // Any received line signals the waiting writer, even one that later fails validation or
         // is unknown. WriteToDevice treats this as "the panel answered".
         if (_evRespRcvd != null)
            _evRespRcvd.Set();

         // Parse Length, Cmd Code, Command.
         UInt16 cmdLength = Convert.ToUInt16(Encoding.ASCII.GetString(data, 0, 2), 16);

         // Calculate Message Checksum
         byte tstSum = (byte)(SrvUtil.GetTwosComplementChecksum(data, 0, data.Length - 4) & 0xFFFF);
         byte cmdSum = (Convert.ToByte(Encoding.ASCII.GetString(data, data.Length - 4, 2), 16));
         // Either mismatch drops the whole line. The response event has already been set, so the
         // sender still counts the line as a reply.
         if ((cmdLength != data.Length - 4) || (tstSum != cmdSum))
         {
            SrvUtil.mServer.LogError(
               string.Format("{0} invalid data length or checksum of received message: {1}", _driverName, SrvUtil.ConvertByteArrayToString(data)));
            return;
         }

         // Keep on mind that in ELKv5 protocol some messages (PC,EM,CC,CR,TC,TR,LD,LW) have got two levels of commands
         bool validCmd = false;
         bool showDebug = true;
         char cmdCodeMsgType = Convert.ToChar(data[2]);
         char cmdCodeSubType = Convert.ToChar(data[3]);
         // Skips the two length characters and leaves out the "00", checksum and CR LF at the end
         // (8 characters in all). The result starts with the two-letter code, so data fields begin
         // at index 2.
         string cmdText = Encoding.ASCII.GetString(data, 2, data.Length - 8);

         // (from ElkM1 Message Protocol 4.9)
         switch (cmdCodeMsgType)
         {
            case 'A':
               // Area Control Messages
               validCmd = cmdCodeSubType == 'R' || cmdCodeSubType == 'S' || cmdCodeSubType == 'T';
               showDebug = cmdCodeSubType != 'T';
               break;
            case 'C':
               // Keypad Message
               validCmd = cmdCodeSubType == 'C' || cmdCodeSubType == 'R' || cmdCodeSubType == 'S';
               showDebug = cmdCodeSubType != 'C';
               break;
            case 'E':
               // Remote Programming Messages
               validCmd = cmdCodeSubType == 'M';
               break;
            case 'I':
               // Alarm Summary Messages
               validCmd = cmdCodeSubType == 'C' || cmdCodeSubType == 'E';
               showDebug = cmdCodeSubType != 'C';
               break;
            case 'K':
               // Keypad Messages
               validCmd = cmdCodeSubType == 'A' || cmdCodeSubType == 'C' || cmdCodeSubType == 'F';
               showDebug = cmdCodeSubType != 'C';
               break;
            case 'L':
               // Lighting Control Messages
               validCmd = cmdCodeSubType == 'D' || cmdCodeSubType == 'W';
               showDebug = false;
               break;
            case 'P':
               // Panic Control Messages
               validCmd = cmdCodeSubType == 'C' || cmdCodeSubType == 'S';
               break;
            case 'R':
               // Thermostat Messages
               validCmd = cmdCodeSubType == 'E' || cmdCodeSubType == 'R';
               break;
            case 'S':
               // Settings Messages
               validCmd = cmdCodeSubType == 'D' || cmdCodeSubType == 'T';
               break;
            case 'T':
               // Time Messages
               validCmd = cmdCodeSubType == 'C' || cmdCodeSubType == 'R';
               break;
            case 'U':
               // User Settings Messages
               validCmd = cmdCodeSubType == 'A';
               break;
            case 'X':
               // X10 Messages
               validCmd = cmdCodeSubType == 'K';
               showDebug = false;
               break;
            case 'Z':
               // Zone Status Messages
               validCmd = cmdCodeSubType == 'B' || cmdCodeSubType == 'C' || cmdCodeSubType == 'D' || cmdCodeSubType == 'P' || cmdCodeSubType == 'S';
               break;
            default:
               break;
         }

         if (validCmd == false)
         {
            SrvUtil.mServer.LogError(string.Format("{0} invalid/unknown message rcvd (R): {1}", _driverName, cmdText));
            return;
         }

         if ((DebugLevel >= 3) && (showDebug))
            SrvUtil.mServer.LogDebug(string.Format("{0} message rcvd (R): {1}", _driverName, cmdText));

         switch (cmdCodeMsgType)
         {
            case 'A':
               if (cmdCodeSubType == 'S')      // Alarm Status Messages
               {
                  // An area status report needs 2 code characters plus three blocks of 8
                  // characters, one per area. Shorter text is ignored so the fixed offsets below
                  // cannot run past the end.
                  if (cmdText.Length < 2 + TOTAL_PARTITIONS * 3) break;
                  // k walks the first block. The up-state and physical-state blocks sit at fixed
                  // offsets of 8 and 16 from it.
                  for (int i = 0, k = 2; i < TOTAL_PARTITIONS; i++, k++)
                  {
                     // Each status character is stored raw as the enum value, so the enum members
                     // must be defined by their ASCII characters.
                     _partitions[i].armLogicalStatus = (EArmingStatus)cmdText[k];
                     _partitions[i].armUpState = (EArmUpState)cmdText[k + 8];
                     _partitions[i].armPhysicalState = (EArmState)cmdText[k + 16];
                  }

                  // Some alarm device changed its partition(s) status. Update.
                  // This driver handles one instance of serial port thus one alarm system instance. 
                  // I.e. all alarm devices it manages need to be updated. This heavily depends from 
                  // relation driver-to-port-to-device naming convention.
                  UpdateServerDeviceStatus();

               }
               break;

            case 'S':

               if (cmdCodeSubType == 'D')      //Show Descriptions
               {
                  // Get the data off the command section of the received message
                  if (cmdText.Length < 23) break;
                  // Layout after the code: 2 digits for the name type, 3 digits for the 1-based
                  // index, then a 16-character name. This needs at least 23 characters.
                  byte nameReqType = Convert.ToByte(cmdText.Substring(2, 2));
                  // Converted to 0-based. An index of 0 gives -1, and the check below rejects it.
                  int nameReqIndex = Convert.ToInt32(cmdText.Substring(4, 3)) - 1;
                  if (nameReqIndex < 0) break;
                  string nameReqName = cmdText.Substring(7, 16).Trim();

                  switch ((ENameRequest)nameReqType)
                  {
                     case ENameRequest.AREA:
                        if (nameReqIndex >= TOTAL_PARTITIONS) break;
                        _partitions[nameReqIndex].name = nameReqName;
                        UpdateServerDeviceStatus(nameReqIndex + 1);
                        break;

                     case ENameRequest.ZONE:
                        if (nameReqIndex >= TOTAL_ZONES) break;
                        _zones[nameReqIndex].name = nameReqName;
                        // Refreshes the device bound to the zone's partition number. That number
                        // comes from the "zp" report and stays 0 until that report arrives.
                        UpdateServerDeviceStatus((int)_zones[nameReqIndex].partition);
                        break;

                     default:
                        break;
                  }

               }
               break;

            case 'Z':   //Zone Data Messages
               ExtractZoneRelatedData(cmdCodeSubType, cmdText);
               break;

            default: // Unknown message
               break;
         }
      }

      private void ExtractZoneRelatedData(char cmdSubType, string cmdData)
      {
         int dataIndex = 2;
         int zoneNumber = -1;

         try
         {
            switch (cmdSubType)
            {
               case 'B':   // Zone Analog Status Change Messages
                  zoneNumber = Convert.ToInt32(cmdData.Substring(2, 3)) - 1;
                  if (zoneNumber >= 0 && zoneNumber < TOTAL_ZONES)
                  {
                     // The current status character is read back as one hex digit so its bits can
                     // be changed. The bits 0x0C hold the analog flag, and the low two bits are
                     // kept. For example, status '1' with flag '1' becomes 0x0D, which is stored
                     // as 'D'. With flag '0' it becomes 0x01.
                     byte currentZoneAnalog = Convert.ToByte(Convert.ToChar((int)_zones[zoneNumber].status).ToString(), 16);
                     if (cmdData[5] == '1')
                        currentZoneAnalog |= 0x0C;
                     else
                        currentZoneAnalog &= 0x03;
                     // "X" gives one uppercase hex digit here because the value never exceeds
                     // 0x0F.
                     _zones[zoneNumber].status = (EZoneStatus)currentZoneAnalog.ToString("X")[0];
                  }
                  break;
               case 'C':   // Single Zone Status Change Message
                  zoneNumber = Convert.ToInt32(cmdData.Substring(2, 3)) - 1;
                  if (zoneNumber >= 0 && zoneNumber < TOTAL_ZONES)
                  {
                     _zones[zoneNumber].status = (EZoneStatus)cmdData[5];
                  }
                  break;
               case 'P':   // Zone Partition Report
                  for (int i = 0; i < TOTAL_ZONES; i++)
                     _zones[i].partition = (byte)(cmdData[dataIndex++] - '0');
                  break;
               case 'S':   // Zone Status Report
                  for (int i = 0; i < TOTAL_ZONES; i++)
                     _zones[i].status = (EZoneStatus)cmdData[dataIndex++];
                  break;
               case 'D':   // Zone Definition Report
                  for (int i = 0; i < TOTAL_ZONES; i++)
                     _zones[i].defn = (EZoneDefinition)cmdData[dataIndex++];
                  break;
               default:
                  return;
            }

            // Some alarm device changed some zone status. Update.
            // This driver handles one instance of serial port thus one alarm system instance. 
            // I.e. all alarm devices it manages need to be updated. This heavily depends from 
            // relation driver-to-port-to-device naming convention.
            if (zoneNumber >= 0 && zoneNumber < TOTAL_ZONES)
               UpdateServerDeviceStatus((int)_zones[zoneNumber].partition);
            else
               UpdateServerDeviceStatus();
         }
         catch (Exception e)
         {
            SrvUtil.mServer.LogException(
               string.Format("{0} error in ExtractZoneRelatedData().", _driverName),
               e);
         }
      }

      /// <summary>
      /// Update current Partition status on all devices in server that host this status.
      /// </summary>
      private void UpdateServerDeviceStatus(int partNum)
      {
         AbstractDevice device = SrvUtil.mServer.GetDeviceByAddresAndProtocol(
            this, partNum.ToString(), Protocol);

         if ((device != null) 
            && (device is IAlarmDevice) 
            && (device.Adapter == PluginName))
         {
            ((IAlarmDevice)device).PrepStatus(_partitions, _zones);
         }
      }

      /// <summary>
      /// Update current Partition status on all devices in server that host this status.
      /// </summary>
      private void UpdateServerDeviceStatus()
      {
         IEnumerator<AbstractDevice> enumerator = 
            SrvUtil.mServer.GetDevicesEnumerator(this);

         while (enumerator.MoveNext())
         {
            AbstractDevice device = enumerator.Current;
            if ((device is IAlarmDevice) 
               && (device.Adapter == PluginName))
            {
               ((IAlarmDevice)device).PrepStatus(_partitions, _zones);
            }
         }
      }

      /// <summary>
      /// Implementation of ElkM1 message generator. Good for control commands as in xAP in 
      /// our case.
      /// </summary>
      public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
      {
         // Try to start again and if we still can't find the device then give up
         if (!_deviceFound)
         {
            // A failed or lost connection is retried on the next command, but only while the
            // server is running.
            if (SrvUtil.mServer.IsRunning)
               InternalStartup();

            if (!_deviceFound)
               return false;
         }

         bool checkForAck = true;
         string elkMsg = string.Empty;
         if (devrec.DProtocol == PluginName)
         {
            // Parse command
            string[] xapCmd = command.Split(new char[] { ' ' });
            // Make ARM command
            if ((xapCmd.Length == 3) && (string.Compare(xapCmd[0], "ARM", true) == 0))
            {
               // Decode keywords
               short arming = -1;
               switch (xapCmd[1])
               {
                  case "OFF":
                     arming = 0;
                     break;
                  case "AWAY":
                     arming = 1;
                     break;
                  case "STAY":
                     arming = 2;
                     break;
                  case "STAYINST":
                     arming = 3;
                     break;
                  case "NIGHT":
                     arming = 4;
                     break;
                  case "NIGHTINST":
                     arming = 5;
                     break;
                  case "VACATION":
                     arming = 6;
                     break;
                  default:
                     break;
               }

               if (arming >= 0)
               {
                  // The arming message is "a", then the level digit, the area address, and the
                  // user code padded to 6 digits. For example, level 1, area 1 and code 1234 give
                  // "a11001234".
                  elkMsg = "a" + arming + devrec.Address + xapCmd[2].PadLeft(6, '0');
                  // WriteToDevice treats this flag as doLogMsg. Passing false keeps the user code
                  // out of the debug logs.
                  checkForAck = false;
               }
            }
            else if (string.Compare("RunTask", xapCmd[0], true) == 0) //Run task
            {
               elkMsg = "tn" + xapCmd[1].PadLeft(3, '0');
            }
            else if (string.Compare("KeypadFn", xapCmd[0], true) == 0) // Press Function Key
            {
               elkMsg = "kf" + xapCmd[1].PadLeft(2, '0') + xapCmd[2];
            }
            else if (string.Compare("ControlOutput", xapCmd[0], true) == 0) // Control Output
            {
               elkMsg = "cn" + xapCmd[1].PadLeft(3, '0') + xapCmd[2].PadLeft(5, '0');
            }
            else
            {
               // Shows the first 16 characters of the rejected command on the keypad display,
               // padded so the text length stays fixed.
               elkMsg = "dm12100008Unknown Command:" + command.Substring(0, Math.Min(16, command.Length)).PadRight(16, ' ');
            }
         }

         if (elkMsg.Length > 0)
         {
            HardwareMessage emsg = new HardwareMessage(elkMsg);
            return _commDrv.WriteToDevice(emsg, checkForAck);
         }

         return false;
      }


      #region Private Structs/enums
      /// <summary>
      /// Commands used for generic name requests.. used in name request "Sd<request_type><index>".
      /// </summary>
      private enum ENameRequest : byte
      {
         ZONE = 0,
         AREA,
         USER,
         KEYPAD,
         OUTPUT,
         TASK,
         TELEPHONE,
         LIGHT,
         ALARM_DURATION,
         CUSTOM_SETTINGS,
         COUNTERS,
         THERMOSTAT,
         FKEY1,
         FKEY2,
         FKEY3,
         FKEY4,
         FKEY5,
         FKEY6
      }

      private struct HardwareMessage
      {
         private string _message;

         public HardwareMessage(string msgtype) : this(msgtype, string.Empty)
         { }

         public HardwareMessage(string msgtype, string data)
         {
            // The length prefix counts every character after itself up to the checksum, and it
            // includes the checksum but not the CR. The "00" is a fixed two-character field. For
            // example, "zs" gives length 2+0+4=6, so the text becomes "06zs00" followed by the
            // checksum and '\r'.
            _message = SrvUtil.ByteToHexString((byte)(msgtype.Length + data.Length + 4)) + msgtype + data + "00";
            // The checksum covers the length field, the type, the data and the "00". A received
            // message is checked over the same span in MessageArrived.
            byte checksum = (byte)(SrvUtil.GetTwosComplementChecksum(System.Text.Encoding.ASCII.GetBytes(_message)) & 0xFFFF);
            _message += SrvUtil.ByteToHexString(checksum) + '\r';
         }

         public string StringToSend
         {
            get { return _message; }
         }

         public byte[] DataToSend
         {
            get { return System.Text.Encoding.ASCII.GetBytes(_message); }
         }
      }
      #endregion


      // This class handles everything for device
      private class HardwareDrvr : BufferedComm
      {
         private const int BUFLEN = 512;
         private ElkM1Manager _mngr;
         private int _baud;
         public AsynchMsgDelegate OnAsynchMessageReceived;

         #region Fields for LAN/WAN Operation
         private int _ipPort;
         private string _ipAddress;
         private TcpClient _socket = null;
         private Thread _receiverThread;
         private bool _isSockOnline = false;
         private byte[] _tcpDataIn;
         private int _iNumRead = 0;
         #endregion

         public bool IsSerial { get { return _isSerial; } }

         public bool IsOnline
         {
            get
            {
               if (_isSerial)
                  return Online;
               else
                  return _isSockOnline;
            }
         }

         public bool IsAvailable
         {
            get
            {
               if (_isSerial)
                  return PortStatus(CommPortName) == EPortStatus.Available;
               else
                  return _socket != null;
            }
         }

         public void ReportUnavailable()
         {
            if (_isSerial)
               SrvUtil.mServer.LogError(string.Format(
               "{0}: Serial port [{1}] is not available!",
               _mngr.PluginName, CommPortName));
            else
               SrvUtil.mServer.LogError(string.Format(
               "{0}: No connection to TCP port [{1}] and IP [{2}]!",
               _mngr.PluginName, _ipPort, _ipAddress));
         }

         private object _syncLock = new object();
         private bool _bKeepPortOpen = true;
         private bool _isSerial = true;   // Shared CommPortName with Buffered Comm class--base class.

         private readonly InOrderDispatcher _dispatcher = new InOrderDispatcher();

         public HardwareDrvr(ElkM1Manager elkManager) : base(elkManager.DebugLevel)
         {
            _mngr = elkManager;

            string sConnectUsing = _mngr.GetParamStr("ConnectUsing", string.Empty);

            if (string.Compare(sConnectUsing, "SERIAL", true) == 0)
            {
               _isSerial = true;

               _baud = _mngr.GetParamInt("BAUD", 0);
               _bKeepPortOpen = _mngr.GetParamBool("KeepPortOpen", false);
               CommPortName = _mngr.GetParamStr("COMPort", string.Empty).ToUpper();

               if ((CommPortName.Length == 0)
                  || (_baud == 0))
                  throw new AuServerException(AuServerError.MISSING_PARAMETER,
                  string.Format("{0} - missing PORT and/or BAUD parameters.", _mngr.PluginName));

            }
            else if (string.Compare(sConnectUsing, "ETHERNET", true) == 0)
            {
               _isSerial = false;
               try
               {
                  _ipPort = _mngr.GetParamInt("IPPort", 2101);
                  _ipAddress = _mngr.GetParamStr("IPAddress", string.Empty);
                  if (_ipAddress.Length == 0)
                     throw new Exception();

               }
               catch
               {
                  throw new AuServerException(AuServerError.INVALID_PARAMETER,
                  string.Format("{0}: invalid PORT number or IP address. Check mServer XML configuration file.", _mngr.PluginName));
               }

               _isSerial = false;
               _socket = new TcpClient();
               _socket.ReceiveBufferSize = BUFLEN;
               // Send and receive timeouts follow the manager's response timeout, so parameters
               // must be read before the driver is built.
               _socket.ReceiveTimeout = _socket.SendTimeout = _mngr._iRespTimeout;
               if (Open())
               {
                  if (DebugLevel >= 2)
                     SrvUtil.mServer.LogDebug(string.Format("{0} alarm system found at port={1}, IP={2}",
                        _mngr.PluginName, _ipPort, _ipAddress));
               }
            }
            else
               throw new AuServerException(AuServerError.INVALID_PARAMETER,
                  string.Format("{0}: invalid or missing 'ConnectUsing' parameter. Check mServer XML configuration file.", _mngr.PluginName));
         }

         public override void Dispose()
         {
            base.Dispose();
            if (_socket != null)
            {
               Close();
               _socket = null;
            }
         }

         protected override void OnRxChar(byte ch)
         {
            lock (_syncLock)
            {
               // A line feed ends a panel message. Only then are the buffered bytes handed out as
               // one message.
               if (ch == '\x0A')
               {
                  // Data construction in message received event is not thread-safe so data for subscribers must be
                  // collected here inside lock. Instance of received data for each subscriber is a must and subscribers
                  // should handle their own copy of data.
                  byte[] chgata = GetReceivedBytes();
                  // Each message is delivered on a thread-pool thread. Handler errors are
                  // swallowed so a failing handler cannot stop reception.
                  if (OnAsynchMessageReceived != null)
                     DispatchMessage(chgata);
               }
            }
         }

         private void OnTcpRxMsg(byte[] data)
         {
            if (OnAsynchMessageReceived != null)
            {
               // Records the receive time that Send uses to pace the next write.
               Interlocked.Exchange(ref m_lastRxTick, ApiUtil.ElapsedMilliseconds);
               DispatchMessage(data);
            }
         }

         // Messages are handled one at a time, in the order they were received.
         private void DispatchMessage(byte[] data)
         {
            AsynchMsgDelegate handler = OnAsynchMessageReceived;
            if (handler != null)
               _dispatcher.Post(() => handler(data));
         }
         public bool WriteToDevice(HardwareMessage msg)
         {
            return WriteToDevice(msg, true);
         }

         public bool WriteToDevice(HardwareMessage msg, bool doLogMsg)
         {
            try
            {
               if ((IsSerial && !Online) || (!IsSerial && !_isSockOnline))
                  Open();

               // The base class logs by its own DebugLevel, so it is set to 0 for a masked message
               // and restored in finally.
               int sDebug = DebugLevel;
               if (!doLogMsg)
                  DebugLevel = 0;

               try { Send(msg.DataToSend); }
               catch (CommPortException)
               {
                  // A serial port fault is handled by bouncing the port. The caller sees a failure
                  // and may retry.
                  Close();
                  Open();
                  return false;
               }
               catch (Exception) { return false; }
               finally { DebugLevel = sDebug; }

               if (_mngr.DebugLevel >= 3)
               {
                  SrvUtil.mServer.LogDebug(string.Format(
                     "{0} message sent (W): {1}", _mngr.PluginName,
                     doLogMsg ? msg.StringToSend : "[*** MASKED FOR SECURITY REASONS ***]"));
               }
               // Returns true only if some line arrives within the response timeout. The reply is
               // not matched to the request.
               AutoResetEvent evResp = _mngr._evRespRcvd;
               if (evResp == null)
                  return false;
               return evResp.WaitOne(_mngr._iRespTimeout, false);
            }
            finally
            {
               // When KeepPortOpen is off, the serial port is opened and closed around every
               // write.
               if (IsSerial && !_bKeepPortOpen)
                  Close();
            }
         }

         protected override void Send(byte[] tosend)
         {
            if (_isSerial)
               base.Send(tosend);
            else
            {
               if (DebugLevel >= 9)
                  SrvUtil.mServer.LogDebug(string.Format("{0}:{1} =W=> {2}", _ipAddress, _ipPort, SrvUtil.ConvertByteArrayToString(tosend)));

               // Delays a TCP write until at least MIN_RX_TICKS ms have passed since the last
               // received message. The panel gets that time to finish its previous reply.
               int iSleepTicks = ElkM1Manager.MIN_RX_TICKS - (int)(ApiUtil.ElapsedMilliseconds - this.m_lastRxTick);

               if (iSleepTicks > 0)
                  Thread.Sleep(iSleepTicks);

               _writeToSockNoWait(tosend);
            }
         }


         /// <summary>
         /// Main receive thread used for bidirictional TCP/IP port. The received data is placed in a buffer
         /// and parsed to an array to be used by the parser loop in the ElkManager class.
         /// The method is synchronized between the receiver thread and Send method thus a response to a 
         /// message sent is received before next command is sent to the system. Next, all data is copied to
         /// an array to prevent possibility of overwritting the buffer by parallel use of the commands.
         /// </summary>
         private void ReceiverLoop()
         {
            try
            {
               if (_mngr.DebugLevel >= 7)
                  SrvUtil.mServer.LogDebug(_mngr.PluginName + " : entering receiver thread.");

               NetworkStream netStrm = _socket.GetStream();
               if ((netStrm != null) && netStrm.CanRead)
               {
                  bool exitLoop = false;
                  while (!exitLoop && SrvUtil.mServer.IsRunning)
                  {
                     try
                     {
                        // Polls every 100 ms. Close interrupts this sleep to end the loop.
                        while (!netStrm.DataAvailable)
                           Thread.Sleep(100);

                        int iStartHere = _iNumRead;
                        // Appends to whatever partial message is left over from the last read. The
                        // buffer holds at most BUFLEN bytes.
                        _iNumRead += netStrm.Read(_tcpDataIn, _iNumRead, BUFLEN - _iNumRead);

                        if ((_iNumRead > iStartHere) && (base.DebugLevel >= 9))
                        {
                           SrvUtil.mServer.LogDebug(string.Format("{0}:{1} <=R= {2}", _ipAddress, _ipPort,
                              SrvUtil.ConvertByteArrayToString(_tcpDataIn, iStartHere, _iNumRead)));
                        }

                        if (_iNumRead > 0)
                        {
                           int iPos;

                           // Splits off every complete line ending in LF, including the LF. The
                           // rest of the buffer is shifted to the front so the next read appends
                           // after it.
                           while ((iPos = Array.IndexOf<byte>(_tcpDataIn, (byte)'\x0A', 0, _iNumRead)) > 0)
                           {
                              iPos++;
                              byte[] br = new byte[iPos];

                              Buffer.BlockCopy(this._tcpDataIn, 0, br, 0, iPos);
                              Buffer.BlockCopy(this._tcpDataIn, iPos, this._tcpDataIn, 0, this._iNumRead - iPos);
                              this._iNumRead -= iPos;

                              OnTcpRxMsg(br);
                           }
                        }
                     }
                     catch (ThreadInterruptedException) { exitLoop = true; }
                     catch (IOException) { }
                     catch (ThreadAbortException)
                     {
                        // Cancels the abort requested by Close so the thread ends through the
                        // normal exit path.
                        Thread.ResetAbort();
                        exitLoop = true;
                     }
                     catch (Exception e)
                     {
                        exitLoop = true;
                        SrvUtil.mServer.LogException(e);
                        throw;
                     }
                  }
               }
               else
                  SrvUtil.mServer.LogError(_mngr.PluginName + ": can't read from the socket.");
            }
            catch (ObjectDisposedException) { _disconnected(); }
            catch (InvalidOperationException) { _disconnected(); }
            catch (IOException) { _disconnected(); }
            finally
            {
               if (_mngr.DebugLevel >= 7)
                  SrvUtil.mServer.LogDebug(_mngr.PluginName + ": exiting receiver thread");
            }
         }

         /// <summary>
         /// Writes byte buffer to the socket without waiting for a response or even if conencted and a write is possible!
         /// </summary>
         /// <param name="sendBytes">array to send to current IP end-point</param>
         /// <returns>'true' if sent, 'false' if not.</returns>
         private bool _writeToSockNoWait(byte[] sendBytes)
         {
            try
            {
               NetworkStream netStrm = _socket.GetStream();
               if ((netStrm != null) && netStrm.CanWrite)
               {
                  netStrm.Write(sendBytes, 0, sendBytes.Length);
                  Interlocked.Exchange(ref m_lastTxTick, ApiUtil.ElapsedMilliseconds);
                  return true;
               }
            }
            catch (ObjectDisposedException) { _disconnected(); }
            catch (InvalidOperationException) { _disconnected(); }
            catch (IOException) { _disconnected(); }

            return false;
         }

         private void _disconnected()
         {
            _iNumRead = 0;
            // Clears the found flag and drops the comm driver, which calls Close on this same
            // instance.
            _mngr.InternalShutdown();
         }


         /// <summary>
         /// This method provides untilizes the CommSettings calss to encapsulate all input parameters in the constructor
         /// of the this class. If the settings property is not defined then the default CommSettings class 
         /// instance is used along with the passed parent debuglevel.
         /// </summary>
         /// <returns></returns>
         protected override CommBaseSettings CommSettings()
         {
            CommBaseSettings cs = new CommBaseSettings();
            cs.SetStandard(CommPortName, _baud, Handshake.None);
            cs.m_readTimeout = _mngr._iRespTimeout;
            // The base class reopens the port by itself only when the port is meant to stay open.
            cs.m_autoReopen = _bKeepPortOpen;

            // I tried to just open and close in send routine but it appears the device can't swon't work without bouncing the port!
            if (_mngr._bShowOpenMessage)
            {
               SrvUtil.mServer.LogInfo(string.Format("Opened {0} [{1}]", _mngr.PluginName, cs.ToString()));
               _mngr._bShowOpenMessage = false;
            }

            return cs;
         }

         /// <summary>
         /// This method ensures that the port from the base comm class is opened and sets the OnRxChar event for the receiver.
         /// </summary>
         /// <returns>'true' if port was opened, 'false' otherwise.</returns>
         public override bool Open()
         {
            if (_isSerial)
               return base.Open();
            else
            {
               try
               {
                  // Connecting also resets the receive buffer and starts a new background receiver
                  // thread for this connection.
                  if (!_isSockOnline)
                  {
                     _socket.Close();
                     _socket = new TcpClient();
                     _socket.ReceiveBufferSize = BUFLEN;
                     _socket.ReceiveTimeout = _socket.SendTimeout = _mngr._iRespTimeout;
                     _socket.Connect(IPAddress.Parse(_ipAddress), _ipPort);
                     _isSockOnline = true;
                     _iNumRead = 0;
                     _tcpDataIn = new byte[BUFLEN];
                     _receiverThread = new Thread(ReceiverLoop);
                     _receiverThread.Name = _mngr.PluginName + "_SockRcv";
                     _receiverThread.IsBackground = true;
                     _receiverThread.Start();
                  }
                  return true;
               }
               catch (Exception e)
               {
                  SrvUtil.mServer.LogException(e);
                  ReportUnavailable();
                  _isSockOnline = false;
                  // After a failed connect the socket is dropped, so IsAvailable reports false
                  // from then on.
                  _socket = null;
                  return false;
               }
            }
         }

         /// <summary>
         /// This method ensures that the port from the base comm class is closed, receiver thread is stopped 
         /// and then the port is closed.
         /// </summary>
         public override void Close()
         {
            if (_isSerial)
               base.Close();
            else
            {
               lock (_syncLock)
               {
                  if (_isSockOnline)
                  {
                     _receiverThread.Interrupt();
                     // Join on Receiving thread working loop ended. If timed out break, thus abort, in background thread closing sockets...
                     if (!_receiverThread.Join(100) && _receiverThread.IsAlive)
                     {
                        _receiverThread.Abort();
                        Thread.Sleep(0);
                     }

                     _receiverThread = null;
                     try { _socket.Close(); }
                     catch { }
                     finally { _isSockOnline = false; _iNumRead = 0; }
                  }
               }
            }

         }
      }
   }
}
