using System;
using System.Collections.Generic;
using System.Threading;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// INSTEON adapter on the AbstractAdapterDriver API: a PLM reached through the EZBridge LAN
    /// module (PowerLincNet, aparams IPAddress and IPPort). Sprinkler modules become EZRainDevice.
    /// Received INSTEON messages are 12 bytes (26 extended): 0x02, id, event, 3 source, 3
    /// destination, flags in 9, cmd1 in 10, cmd2 in 11, then the 14 extended data bytes.
    /// Devices are enrolled through the PLM's linking mode, from Begin to the matching Abort.
    /// </summary>
    public sealed class InsteonManager : AbstractAdapterDriver
    {
        private const string _driverName = "2414E";
        private static Version _version = new Version(1, 0, /*BUILD:*/ 0);

        private const byte DIRECT_MSG = 0x0f;
        private const byte ACK_FLAG = 0x20;
        private const byte PLM_ACK = 0x06;
        private const int SERIAL_TIMEOUT = 1000;  // wait for the PLM's echo of a command
        private const int ACK_EVENT_SLEEP = 2750; // wait for the remote device's ACK message
        private const int REMOTE_RQ_DELAY = 210;  // minimum gap between remote memory requests

        private IPlxDeviceDriver _hwDriver;
        private object _sendLock = new object();
        private AutoResetEvent _evEcho = new AutoResetEvent(false);
        private AutoResetEvent _evAck = new AutoResetEvent(false);
        private byte[] _echo;
        private InsteonAddress _ackFrom;
        private byte _ackCmd1;
        private byte[] _ackData;
        private bool _busyEnroll = false;
        private bool _busyUnenroll = false;
        private List<string> _linkedAddresses = new List<string>();

        public override string PluginName
        {
            get { return _driverName; }
        }

        public override Version PluginVersion
        {
            get { return _version; }
        }

        /// <summary>
        /// A missing address or a bridge that does not answer takes the adapter offline.
        /// </summary>
        protected override void InternalStartup()
        {
            State = EAdapterState.Initializing;
            string ipAddr = GetParamStr("IPAddress", string.Empty);
            int ipPort = GetParamInt("IPPort", 0);
            _hwDriver = new PowerLincNet(this, ipAddr, ipPort);
            _hwDriver.OnPacketReceived += new PacketReceivedDelegate(ProcessPlxReceivedPacket);
            if (ipAddr.Length == 0 || !_hwDriver.Connect())
            {
                SrvUtil.mServer.LogError(string.Format("{0}: EZBridge [{1}:{2}] is not connected.", PluginName, ipAddr, ipPort));
                State = EAdapterState.Offline;
                return;
            }
            State = EAdapterState.Initialized;

            IEnumerator<AbstractDevice> devs = SrvUtil.mServer.GetDevicesEnumerator(this);
            while (devs.MoveNext())
            {
                QueryDevice(devs.Current);
            }
        }

        protected override void InternalShutdown()
        {
            if (_hwDriver != null)
            {
                _hwDriver.Dispose();
                _hwDriver = null;
            }
        }

        public override AbstractDevice CreateDeviceForModule(IKnownModule devModule)
        {
            if (devModule.ModuleClass == EModuleClass.SPRINKLER)
                return new EZRainDevice(this, devModule);
            return null;
        }

        /// <summary>
        /// A sprinkler turns its status reports on and reads its valves and timers; any other
        /// device is asked for its level.
        /// </summary>
        public override void QueryDevice(AbstractDevice devrec)
        {
            if (State != EAdapterState.Initialized)
                return;
            if (devrec is EZRainDevice)
            {
                ((EZRainDevice)devrec).Initialize();
                ((EZRainDevice)devrec).QueryStatus();
                return;
            }
            byte[] dataFromRemote;
            if (SendInsteonMsgWaitAck(new InsteonAddress(devrec.Address), (byte)EInsteonCmds.STATUS_RQ, 0, out dataFromRemote))
                devrec.Level = (int)Math.Round(dataFromRemote[11] * 100.0 / 255.0);
        }

        /// <summary>
        /// Sprinklers take the EZRain commands; other devices "ON [level]", "OFF", "DIM n" and
        /// "BRIGHT n", sent as a direct ON (level scaled to 0..255 in cmd2) or OFF.
        /// </summary>
        public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
        {
            if (State != EAdapterState.Initialized)
                return false;
            command = command.ToUpper();
            if (devrec is EZRainDevice)
                return ((EZRainDevice)devrec).ProcessEZRainCommand(command);

            string[] parms = command.Split(' ');
            int delta = (parms.Length > 1) ? int.Parse(parms[1]) : devrec.DimBy;
            byte cmd1 = (byte)EInsteonCmds.TURN_ON;
            int onLevel;
            switch (parms[0])
            {
                case "ON":
                    onLevel = (parms.Length > 1) ? delta : devrec.GetNextOnLevel();
                    break;
                case "OFF":
                    cmd1 = (byte)EInsteonCmds.TURN_OFF;
                    onLevel = 0;
                    break;
                case "DIM":
                    onLevel = Math.Max(devrec.Level, 0) - delta;
                    break;
                case "BRIGHT":
                    onLevel = Math.Max(devrec.Level, 0) + delta;
                    break;
                default:
                    SrvUtil.mServer.LogError(string.Format("{0}: invalid direct command: {1}", PluginName, command));
                    return false;
            }
            onLevel = Math.Max(0, Math.Min(100, onLevel));

            byte[] dataFromRemote;
            if (!SendInsteonMsgWaitAck(new InsteonAddress(devrec.Address), cmd1, (byte)Math.Round(onLevel * 255.0 / 100.0), out dataFromRemote))
                return false;
            devrec.Level = (cmd1 == (byte)EInsteonCmds.TURN_OFF) ? -1 : (int)Math.Round(dataFromRemote[11] * 100.0 / 255.0);
            return true;
        }

        /// <summary>
        /// Sends a direct message (0x02 0x62, address, flags, cmd1, cmd2) and waits for the PLM's
        /// echo, which must end in ACK, then for the device's reply: from the same address, with
        /// the ACK flag, echoing cmd1 (any cmd1 for a status request).
        /// </summary>
        internal bool SendInsteonMsgWaitAck(InsteonAddress thisDevice, byte cmd1, byte cmd2, out byte[] dataFromRemote)
        {
            dataFromRemote = null;
            lock (_sendLock)
            {
                _ackFrom = thisDevice;
                _ackCmd1 = cmd1;
                _ackData = null;
                _evAck.Reset();
                try
                {
                    byte[] msg = new byte[] { 0x02, (byte)EPlmFunctions.SEND_INSTEON,
                        thisDevice.IdH, thisDevice.IdM, thisDevice.IdL, DIRECT_MSG, cmd1, cmd2 };
                    if (!WritePlmWaitEcho(msg))
                        return false;
                    if (!_evAck.WaitOne(ACK_EVENT_SLEEP, false))
                        return false;
                    dataFromRemote = _ackData;
                    return true;
                }
                finally
                {
                    _ackFrom = null;
                }
            }
        }

        /// <summary>
        /// Sends a PLM command and waits for its echo, which must end in ACK.
        /// </summary>
        private bool WritePlmWaitEcho(byte[] msg)
        {
            lock (_sendLock)
            {
                _echo = null;
                _evEcho.Reset();
                if (DebugLevel >= 5)
                    SrvUtil.mServer.LogDebug(string.Format("{0} sending: {1}", PluginName, SrvUtil.ConvertByteArrayToString(msg)));
                return _hwDriver.Write(msg) && _evEcho.WaitOne(SERIAL_TIMEOUT, false) && _echo[_echo.Length - 1] == PLM_ACK;
            }
        }

        public override bool CanEnroll
        {
            get { return true; }
        }

        /// <summary>
        /// The addresses of the devices linked through enrollment, joined by commas.
        /// </summary>
        public override string DevicesAddressList
        {
            get { lock (_linkedAddresses) return string.Join(",", _linkedAddresses.ToArray()); }
        }

        public override void BeginDeviceEnrollment()
        {
            DoAddOrRemove(true);
        }

        public override void AbortDeviceEnrollment()
        {
            QuitRollment(_busyEnroll);
        }

        public override void BeginDeviceUnenrollment()
        {
            DoAddOrRemove(false);
        }

        public override void AbortDeviceUnenrollment()
        {
            QuitRollment(_busyUnenroll);
        }

        /// <summary>
        /// The PLM takes start-linking with code 0x01 to link or 0xFF to unlink (group 1); the
        /// rollment is busy once it acknowledges.
        /// </summary>
        private void DoAddOrRemove(bool isAdding)
        {
            if (State != EAdapterState.Initialized || (isAdding ? _busyEnroll : _busyUnenroll))
                return;
            if (WritePlmWaitEcho(new byte[] { 0x02, (byte)EPlmFunctions.START_LINKING, (byte)(isAdding ? 0x01 : 0xFF), 0x01 }))
                lock (_linkedAddresses)
                {
                    _busyEnroll = isAdding;
                    _busyUnenroll = !isAdding;
                }
        }

        private void QuitRollment(bool busy)
        {
            if (busy && State == EAdapterState.Initialized && WritePlmWaitEcho(new byte[] { 0x02, (byte)EPlmFunctions.CANCEL_LINKING }))
                lock (_linkedAddresses)
                    _busyEnroll = _busyUnenroll = false;
        }

        /// <summary>
        /// A link completed while linking: the device's address joins the list (or leaves it when
        /// unlinking), and the clients are told the list.
        /// </summary>
        private void NotifyRollmentDone(InsteonAddress addr)
        {
            AuServerEventReason reason;
            lock (_linkedAddresses)
            {
                if (!_busyEnroll && !_busyUnenroll)
                    return;
                _linkedAddresses.Remove(addr.Address);
                if (_busyEnroll)
                    _linkedAddresses.Add(addr.Address);
                reason = _busyEnroll ? AuServerEventReason.MESSAGE_ENROLL : AuServerEventReason.MESSAGE_UNENROLL;
            }
            SrvUtil.mServer.NotifyClients(reason, DevicesAddressList);
        }

        /// <summary>
        /// Peeks one byte of device memory (SET_MSB_ADDR with the high byte, then PEEK_EE with the
        /// low one; the value comes back in cmd2). In query mode it returns the value; otherwise it
        /// pokes memVal only when it differs. Remote requests are kept REMOTE_RQ_DELAY apart.
        /// </summary>
        internal bool QueryRemoteVal(InsteonAddress mainDevice, ushort memLoc, bool justQuery, ref byte memVal)
        {
            long startStamp = ApiUtil.ElapsedMilliseconds;
            byte[] ackData;
            if (!SendInsteonMsgWaitAck(mainDevice, (byte)EInsteonCmds.SET_MSB_ADDR, (byte)(memLoc >> 8), out ackData)
                || !SendInsteonMsgWaitAck(mainDevice, (byte)EInsteonCmds.PEEK_EE, (byte)(memLoc & 0xFF), out ackData))
                return false;
            if (justQuery)
                memVal = ackData[11];
            else if (ackData[11] != memVal && !SendInsteonMsgWaitAck(mainDevice, (byte)EInsteonCmds.POKE_EE, memVal, out ackData))
                return false;
            if (ApiUtil.ElapsedMilliseconds - startStamp < REMOTE_RQ_DELAY)
                Thread.Sleep(REMOTE_RQ_DELAY);
            return true;
        }

        /// <summary>
        /// Splits what the PowerLinc hands on into frames (0x02, id, ...): the echo of a sent
        /// message or linking command (the last byte ACK 0x06 or NAK 0x15) wakes the sender; a
        /// completed link ends in NotifyRollmentDone; a received INSTEON message either answers
        /// the waiting sender or reports a device's state.
        /// Other frames are skipped by their length; an unknown id drops the rest.
        /// </summary>
        private void ProcessPlxReceivedPacket(byte[] data)
        {
            int idx = 0;
            while (data.Length - idx >= 2)
            {
                if (data[idx] != 0x02)
                {
                    idx++;
                    continue;
                }
                int len = GetFrameLength(data, idx);
                if (len < 0 || idx + len > data.Length)
                    return;
                byte[] frame = new byte[len];
                Buffer.BlockCopy(data, idx, frame, 0, len);
                idx += len;
                if (DebugLevel >= 5)
                    SrvUtil.mServer.LogDebug(string.Format("{0} received: {1}", PluginName, SrvUtil.ConvertByteArrayToString(frame)));

                if (frame[1] == (byte)EPlmFunctions.SEND_INSTEON || frame[1] == (byte)EPlmFunctions.START_LINKING
                    || frame[1] == (byte)EPlmFunctions.CANCEL_LINKING)
                {
                    _echo = frame;
                    _evEcho.Set();
                }
                else if (frame[1] == (byte)EPlmFunctions.LNK_COMPLETE)
                {
                    NotifyRollmentDone(new InsteonAddress(frame[4], frame[5], frame[6]));
                }
                else if (len >= 12)
                {
                    InsteonMessageReceived(frame);
                }
            }
        }

        /// <summary>
        /// The frame length by id, or -1 for an unknown id.
        /// </summary>
        private static int GetFrameLength(byte[] buf, int idx)
        {
            int avail = buf.Length - idx;
            switch (buf[idx + 1])
            {
                case (byte)EPlmFunctions.RCV_STD_INST:
                case (byte)EPlmFunctions.RCV_EXT_INST:
                    // a 5 in the event byte is a 3-byte short form; flag bit 0x10 marks extended
                    if (avail >= 3 && buf[idx + 2] == 5)
                        return 3;
                    return (avail >= 12 && (buf[idx + 9] & 0x10) != 0) ? 26 : 12;
                case (byte)EPlmFunctions.SEND_INSTEON:
                    return (avail >= 6 && (buf[idx + 5] & 0x10) != 0) ? 23 : 9;
                case (byte)EPlmFunctions.RCV_X10:
                    return 4;
                case (byte)EPlmFunctions.BTN_EVENT:
                    return 3;
                case (byte)EPlmFunctions.USR_RESET:
                    return 2;
                case (byte)EPlmFunctions.GET_VERSION:
                    return 9;
                case (byte)EPlmFunctions.SEND_X10:
                case (byte)EPlmFunctions.START_LINKING:
                    return 5;
                case (byte)EPlmFunctions.CANCEL_LINKING:
                    return 3;
                case (byte)EPlmFunctions.LNK_COMPLETE:
                    return 10;
                default:
                    return -1;
            }
        }

        private void InsteonMessageReceived(byte[] msg)
        {
            InsteonAddress srcAddr = new InsteonAddress(msg[3], msg[4], msg[5]);
            InsteonAddress waitFrom = _ackFrom;
            if (waitFrom != null && srcAddr.Equals(waitFrom) && (msg[9] & ACK_FLAG) != 0
                && (msg[10] == _ackCmd1 || _ackCmd1 == (byte)EInsteonCmds.STATUS_RQ))
            {
                _ackData = msg;
                _evAck.Set();
                return;
            }

            IEnumerator<AbstractDevice> devs = SrvUtil.mServer.GetDevicesEnumerator(this);
            while (devs.MoveNext())
            {
                EZRainDevice ezr = devs.Current as EZRainDevice;
                if (ezr == null || string.Compare(ezr.Address, srcAddr.Address, true) != 0)
                    continue;
                if (msg[10] == (byte)EInsteonCmds.CURRENT_STATUS)           // sprinkler status
                    ezr.EzrStatus = msg[11];
                else if (msg[10] == (byte)EInsteonCmds.EZRAIN_PROGINF_RESP) // sprinkler timers
                    ezr.SetValveTimers(msg);
            }
        }
    }
}
