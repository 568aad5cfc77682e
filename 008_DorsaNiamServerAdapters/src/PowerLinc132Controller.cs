/*
 * Drives a PowerLinc 1132 in one of two ways: through the serial BufferedComm base, or through one
 * static USB driver shared by every instance. Outgoing X10 commands are split into an address
 * packet and a function packet. SendCommandComponents sends each packet only after a request is
 * acknowledged without the busy bit. Incoming USB packets arrive at ProcessPlxReceivedPacket,
 * which raises the address, command or extended callbacks, or stores an acknowledge in
 * _lastReceived and signals _evSendAck to release the waiting sender. In serial mode most
 * overrides defer to the base class, and processTheCommand sends nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorsaNia.mServer.CommLib;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    class PowerLinc132Controller : X10Controller
    {
        /// <summary>
        /// Static, so it is created by the first USB-mode Open and shared by all instances until
        /// Dispose clears it.
        /// </summary>
        private static IPlxDeviceDriver _hwDriver = null;
        /// <summary>
        /// Collects 6-byte chunks of an extended message across packets. _extendedLen is the fill
        /// count; it is reset when a message completes or when handling a packet throws.
        /// </summary>
        private static byte[]   _extendedData = new byte[256];
        private static int      _extendedLen = 0;

        private const   int     INIRQ_RETRIES = 10;
        private const   int     WAIT_RESP = 250;

        /// <summary>
        /// Set by the receive handler when an acknowledge arrives. SendCommandComponents resets it
        /// before each request and then waits on it.
        /// </summary>
        private ManualResetEvent _evSendAck;
        /// <summary>
        /// Holds the last acknowledge packet. It is assigned before the event is Set, so the sender
        /// reads it only after being woken.
        /// </summary>
        private byte[] _lastReceived;

        /// <summary>
        /// Indexed by the numeric value of X10Constants.X10Functions, so the entries must stay in
        /// the enum's order.
        /// </summary>
        private static byte[] fnCommand = new byte[]
        {
            99, 107, 111, 103, 104, 98, 0, 100, 108,
            77, 78, 79, 80, 67, 68, 65, 66, 69, 70, 71, 72, 75, 76, 73, 74,   /* X10_PDIM0 - X10_PDIM15 */
            77, 78, 79, 80, 67, 68, 65, 66, 69, 70, 71, 72, 75, 76, 73, 74,   /* X10_PDIM0_1 - X10_PDIM15_1 */
            109, 101,
            0, 0, 0, 0, 0 
        };

        public PowerLinc132Controller(AbstractAdapterDriver manager)
            : base(manager)
        {
            _isSerial = true;
            _evSendAck = new ManualResetEvent(false);
        }
		
		/// <summary>
		/// Because this is true, SendCommand lets the parser rewrite dimming commands to EXTCODE
		/// for dimmable X10EXT devices.
		/// </summary>
		public override bool SupportsX10Ext
		{
			get { return true; }
		}

        /// <summary>
        /// Serial mode uses the base port. Otherwise the USB driver is created on first use, and
        /// its packet handler is bound to the instance that created it. Later calls only reconnect
        /// when the driver is disconnected.
        /// </summary>
        public override bool Open()
        {
            if (IsSerial)
            {
                return base.Open();
            }

            if (_hwDriver == null)
            {
                _hwDriver = new PowerLincUSB(Manager, PowerLincUSB.EInsteonProductID.USB_1132);
                _hwDriver.OnPacketReceived += new PacketReceivedDelegate(ProcessPlxReceivedPacket);
                
            }

            if (!_hwDriver.IsConnected)
            {
                return _hwDriver.Connect();
            }

            return _hwDriver.IsConnected;
        }

        public override void Close()
        {
            if (IsSerial)
            {
                base.Close();
            }
            else
            {
                if (_hwDriver != null) _hwDriver.Disconnect();
            }
        }

        /// <summary>
        /// Disposing any instance disposes the shared USB driver and nulls it, so the next Open
        /// creates a new one.
        /// </summary>
        public override void Dispose()
        {
            if (_hwDriver != null)
            {
                _hwDriver.Dispose();
                _hwDriver = null;
            }

            SrvUtil.DisposeWaitHandle<ManualResetEvent>(ref _evSendAck);
            base.Dispose();
        }

        /// <summary>
        /// USB mode has no serial post-open step, so this reports success.
        /// </summary>
        protected override bool AfterOpen()
        {
            return !IsSerial || base.AfterOpen();
        }

        protected override void BeforeClose(bool error)
        {
            if (IsSerial)
            {
                base.BeforeClose(error);
            }
        }

        public override void Flush()
        {
            if (IsSerial)
            {
                base.Flush();
            }
        }

        protected override void ResetController()
        {
            if (IsSerial)
            {
                base.ResetController();
            }
        }

        /// <summary>
        /// In USB mode these writes are dropped; USB traffic goes through _hwDriver.Write in
        /// SendCommandComponents.
        /// </summary>
        protected override void Send(byte[] tosend)
        {
            if (IsSerial)
            {
                base.Send(tosend);
            }
        }

        protected override void Send(byte tosend)
        {
            if (IsSerial)
            {
                base.Send(tosend);
            }
        }

        public override EPortStatus PortStatus(string s)
        {
            if (IsSerial)
            {
                return base.PortStatus(s);
            }

            return _hwDriver.PortStatus();
        }

         /// <summary>
         /// Builds the USB command as two 3-byte components: an address (0x00, house code, unit
         /// letter) and a function. Returns false without sending in serial mode, and for extended
         /// code or extended data.
         /// </summary>
         protected override bool processTheCommand(X10CommandStruct cmdStruct)
         {
             if (IsSerial) return false;

             List<byte[]> byteList = new List<byte[]>(3);

             if (cmdStruct.IsExtCode)
             {
                 return false;
             }

             if (cmdStruct.IsExtData)
             {
                 return false;
             }

             byte[] data = new byte[3];
             data[0] = 0x00;
             data[1] = (byte)cmdStruct.HC;
             // Unit index 0 becomes 'A' (65) and 15 becomes 'P'.
             data[2] = (byte)(cmdStruct.unitIdx + 65);

             byteList.Add(data);

             data = new byte[3];
             data[0] = 0x00;

             // Preset-dim functions put their own table byte in the second slot. The third slot
             // gets the table byte for PDIM_1 when the value is at or below PDIM15, and the one
             // for PDIM_2 otherwise.
             if (X10Constants.X10Functions.PDIM_1 <= cmdStruct.function && cmdStruct.function <= X10Constants.X10Functions.PDIM0_1 + 15)
             {
                 data[1] = fnCommand[(short)cmdStruct.function];
                 
                 if ((short)cmdStruct.function <= (short)X10Constants.X10Functions.PDIM15)
                 {
                     data[2] = fnCommand[(short)X10Constants.X10Functions.PDIM_1];
                 }
                 else
                 {
                     data[2] = fnCommand[(short)X10Constants.X10Functions.PDIM_2];
                 }
             }
             else
             {
                 // Other functions repeat the house code and add the table byte for the function.
                 data[1] = (byte)cmdStruct.HC;
                 data[2] = fnCommand[(int)cmdStruct.function];
             }

             byteList.Add(data);

             return SendCommandComponents(byteList);
         }


        /// <summary>
        /// For each component, writes the two-byte request and waits up to WAIT_RESP ms for an
        /// acknowledge. It goes on only if the busy bit (0x4 in byte 2) is clear; a timeout leaves
        /// bFailed true. Each component gets up to INIRQ_RETRIES tries. If every try fails the
        /// method returns false, and components already written stay sent. Each sent component is
        /// followed by a WAIT_RESP pause, and the caller's list is cleared on success.
        /// </summary>
        private bool SendCommandComponents(List<byte[]> alist)
        {
            // An empty list counts as failure.
            if (alist.Count == 0) return false;

            bool bFailed;

            byte[] data = new byte[2];
            data[0] = 0x28;
            data[1] = 0x08;

            foreach (byte[] xData in alist)
            {
                int rqRetries = INIRQ_RETRIES;
                bFailed = true;

                do
                {
                    // Reset before writing so that an earlier acknowledge cannot satisfy this
                    // wait.
                    _evSendAck.Reset();

                    _hwDriver.Write(data);

                    if (_evSendAck.WaitOne(WAIT_RESP, false))
                    {
                        // ACK received, check the BUSY bit status...
                        bFailed = (_lastReceived[2] & 0x4) != 0x0;
                        // From the second try on, an acknowledged attempt also pauses WAIT_RESP
                        // ms, giving a busy device extra time before the next request.
                        if (rqRetries < INIRQ_RETRIES) Thread.Sleep(WAIT_RESP);
                    }

                    // If not busy, go on with the command
                    if (!bFailed) break;

                } while (--rqRetries > 0); // Repeat if fail and not exact retry count

                // If failed, abort command and quit...
                if (bFailed) return false;

                _hwDriver.Write(xData);
                Thread.Sleep(WAIT_RESP);
            }

            alist.Clear();
            return true;
        }


         /// <summary>
         /// Runs on the USB driver's packet callback. A byte 1 of 0x40 or 0x41 marks an extended
         /// chunk. Otherwise byte 4 in 'A'..'P' marks an address and in 0x61..0x70 a function, and
         /// a byte 1 of 0x80 is an acknowledge. Any exception resets the extended buffer,
         /// discarding a partial message.
         /// </summary>
         private void ProcessPlxReceivedPacket(byte[] data)
         {
             try
             {
                 if (data[1] == 0x40 || data[1] == 0x41)
                 {
                     // Bytes 3 through 8 of each chunk are appended. A byte 1 of 0x41 marks the
                     // last chunk; after it the collected bytes are raised and the buffer restarts
                     // at zero.
                     Buffer.BlockCopy(data, 3, _extendedData, _extendedLen, 6);
                     _extendedLen += 6;

                     if (data[1] == 0x41)
                     {
                         if (DebugLevel >= 3) SrvUtil.mServer.LogDebug(string.Format("PowerLinc 1132 X10 extended message received: {0}", SrvUtil.ConvertByteArrayToString(_extendedData, 0, _extendedLen)));
                         OnAsynchExtendedReceived(_extendedData, _extendedLen);
                         _extendedLen = 0;
                     }
                 }
                 else if ('A' <= data[4] && data[4] <= 0x50)
                 {
                     // The house code character is followed by the unit number: data[3] 'C' and
                     // data[4] 'D' (68) give C4.
                     string addr = string.Format("{0}{1}", (char)data[3], (data[4] - 64));
                     if (DebugLevel >= 3) SrvUtil.mServer.LogDebug(string.Format("PowerLinc 1132 address received: {0}", addr));
                     OnAsynchAddressReceived(addr);
                 }
                 else if (0x61 <= data[4] && data[4] <= 0x70)
                 {
                     int pct = 0;
                     char HC = (char)(data[3]);
                     // Byte 4 is cast straight to E1132FnCodes. A value with no matching case
                     // leaves theCommand empty, so nothing is raised.
                     X10Constants.E1132FnCodes fn = (X10Constants.E1132FnCodes)data[4];

                     string theCommand = string.Empty;

                     switch (fn)
                     {
                         case X10Constants.E1132FnCodes.StatusOff:
                         case X10Constants.E1132FnCodes.On:
                         case X10Constants.E1132FnCodes.AllLightsOn:
                         case X10Constants.E1132FnCodes.StatusOn:
                         case X10Constants.E1132FnCodes.Off:
                         case X10Constants.E1132FnCodes.AllUnitsOff:
                             theCommand = fn.ToString() + " " + HC;
                             break;
                         case X10Constants.E1132FnCodes.Bright:
                         case X10Constants.E1132FnCodes.Dim:
                             // Bright and Dim are reported with level 6, not with a value taken
                             // from the packet.
                             pct = 6;
                             theCommand = fn.ToString() + " " + HC;
                             break;
                         case X10Constants.E1132FnCodes.PresetDim1:
                             // The house-code byte, offset from 'A', selects an entry in
                             // PDimMap1132. That entry then indexes dbPDimPercent one-based.
                             byte bX = X10Constants.PDimMap1132[(data[3] - (byte)'A')];
                             pct = X10Constants.dbPDimPercent[bX - 1];
                             theCommand = "PDIM" + bX;
                             break;
                         case X10Constants.E1132FnCodes.PresetDim2:
                             // the second preset-dim code holds the upper 16 levels
                             bX = (byte)(X10Constants.PDimMap1132[(data[3] - (byte)'A')] + 16);
                             pct = X10Constants.dbPDimPercent[bX - 1];
                             theCommand = "PDIM" + bX;
                             break;
                     }

                     if (theCommand.Length > 0)
                     {
                         if (DebugLevel >= 3) SrvUtil.mServer.LogDebug(string.Format("PowerLinc 1132 command received: {0}", theCommand));
                         OnAsynchCommandReceived(theCommand, pct);
                     }
                 }
                 else if (data[1] == 0x80)
                 {
                     if (DebugLevel >= 3) SrvUtil.mServer.LogDebug(string.Format("PowerLinc 1132 command acknowledge received: {0}", (((data[2] & 0x4) == 0) ? "Not BUSY" : "BUSY")));

                     // Stored before Set so the sender sees this packet as soon as it wakes.
                     _lastReceived = data;
                     _evSendAck.Set();
                 }
                 else
                 {
                     SrvUtil.mServer.LogWarning("Unknown PowerLinc 1132 packet received, data: " + SrvUtil.ConvertByteArrayToString(data));
                 }
             }
             catch (Exception XCept)
             {
                 _extendedLen = 0;
                 SrvUtil.mServer.LogException(XCept);
             }
         }
     }
}
