using System;
using System.IO.Ports;
using System.Threading;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;
using Thread = System.Threading.Thread;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// Serial driver for the CM11A: sends address and function frames with checksum handshakes, and
    /// services the interface's poll and clock requests.
    /// </summary>
    internal class Cm11aController : X10Controller
    {
        #region Constants

        private const int DELAY_LONG = 25;
        private const int MIN_READ_TIMEOUT = 1100; // 1.1 seconds

        /// <summary>
        /// maximum buffer length that can be sent to the CM11A
        /// </summary>
        private const int CM11A_MAX_SER_BUFF = 10;

        #region command headers
        private const byte STANDARD_ADDRESS = 0x04;
        private const byte STANDARD_FUNCTION = 0x06;

        private const byte ENHANCED_ADDRESS = 0x05;
        private const byte ENHANCED_FUNCTION = 0x07;
        #endregion

        #region commands from the CM11A
        private const byte SET_TIME = 0x9B; // CM11A requests to set PC clock
        #endregion

        #region commands from the computer
        /// <summary>
        /// Interface is ready
        /// </summary>
        private const byte INFERFACE_READY = 0x55;

        /// <summary>
        /// Computer is ready
        /// </summary>
        private const byte COMPUTER_READY = 0xC3; // 11000011

        /// <summary>
        /// byte that we send to CM11A to notify that PC has received the checksum 
        /// and we are ready to accept more data
        /// </summary>
        private const byte ACK_FROM_PC = 0x00;

        /// <summary>
        /// Interface has a command buffer requiring downloading
        /// </summary>
        private const byte INTERFACE_CQ = 0x5A; // 01011010

        /// <summary>
        /// Interface's request for date-time
        /// </summary>
        private const byte CM11_CLOCK_REQ = 0xA5; // 10100101

        /// <summary>
        /// A-priori byte in upload macro
        /// </summary>
        private const byte MACRO_DNLD = 0xFB; // 11111011

        /// <summary>
        /// CM11 status response indicating that standard receive mode is enabled
        /// </summary>
        private const byte SI_ENABLE = 0xEB;

        /// <summary>
        /// CM11 status response indicating that standard receive mode is disabled
        /// </summary>
        private const byte SI_DISABLE = 0xDB;

        /// <summary>
        /// Request status of CM11A's Interface register
        /// </summary>
        private const byte STATUS_REQ_CM11 = 0x8B; // 10001011

        /// <summary>
        /// Request status of CP10's Interface register
        /// </summary>
        private const byte STATUS_REQ_CP10 = 0x6B; // 1101011
        #endregion

        #endregion

        #region Data members

        private volatile bool _ringStatusChanged = false;
        private volatile bool _iamBusy = false;
        private int _timeOut; 
        #endregion

        public override bool SupportsX10Ext
        {
            get { return true; }
        }

        #region Construction

        /// <summary>
        /// Initializes a new instance of the Cm11aController class.
        /// </summary>
        public Cm11aController( AbstractAdapterDriver manager, int timeout ) : base( manager )
        {
            if ( timeout < MIN_READ_TIMEOUT )
            {
                timeout = MIN_READ_TIMEOUT;
                SrvUtil.mServer.LogError( 
                    String.Format( "CM11A timeout must be greater or equal to {0} milli-seconds. Reverted to default.", 
                    MIN_READ_TIMEOUT ) 
                    );
            }
            _timeOut = timeout;
        }
        #endregion

        protected override CommBaseSettings CommSettings()
        {
            var CmSetting = new CommBaseSettings();
            CmSetting.SetStandard( CommPortName, 4800, Handshake.None );
            CmSetting.m_readTimeout = _timeOut;
            CmSetting.m_autoReopen = Manager.GetParamBool( "KeepPortOpen", true );
            if (DebugLevel >= 3)
                SrvUtil.mServer.LogDebug(String.Format("Opened CM11A [{0}]", CmSetting.ToString()));
            return CmSetting;
        }

        protected override void OnRxChar( byte inByte )
        {
            // While a send or a request is in progress, bytes on the line are replies that belong
            // to that operation. A raised RING lets a new request through.
            if ( _iamBusy && !_ringStatusChanged ) return; // we are in the middle of an operation

            if (inByte == INTERFACE_CQ || inByte == CM11_CLOCK_REQ)
            {
                // Set before the work item is queued so the next received byte cannot queue a
                // second handler for the same request, the RING that let it through included.
                _iamBusy = true;
                _ringStatusChanged = false;
                ThreadPool.QueueUserWorkItem(AsynchHandleRq, inByte);
            }
        }

        private void AsynchHandleRq(object state)
        {
            try
            {
                try
                {
                    X10HandleRing(Convert.ToByte(state));
                }
                catch (AuServerException aus)
                {
                    // A read timeout while serving a request is dropped so the worker thread ends
                    // quietly; any other error still propagates, and the finally clears the busy
                    // flag either way.
                    if (aus.ErrorCode != AuServerError.AUSERVER_SER_TIMEOUT)
                        throw;
                }
            }
            finally
            {
                _iamBusy = false;
            }
        }

        private byte ReadByte()
        {
            // Turns the timeout into a count of DELAY_LONG polls; the 1100 ms minimum gives 44
            // polls of 25 ms before a timeout.
            short loopCount = (short)(_timeOut / DELAY_LONG);
            short result;
            // GetReceivedByte returns -1 while nothing has arrived, so the loop polls until a byte
            // comes in or the count runs out.
            while ((result = base.GetReceivedByte()) == -1 && loopCount-- > 0)
                Thread.Sleep(DELAY_LONG);

            if (result == -1)
                throw new AuServerException(AuServerError.AUSERVER_SER_TIMEOUT, 
                    base.CommPortName + ": timeout while reading from the port." );

            if (DebugLevel >= 12)
                SrvUtil.mServer.LogDebug(
                    "CM11A ReadByte() returned byte = 0x" + result.ToString("X").PadLeft(2, '0') );

            return ((byte)result);
        }

        private bool X10SendCommand(byte[] cmdArray)
        {
            int numTries = 3;
            byte rcvByte;
            byte checkSum = 0;
            // The CM11A echoes the sum of all frame bytes modulo 256. For example, header 0x04
            // with address 0x66 gives 0x6A.
            for (int i = cmdArray.Length - 1; i >= 0; i--)
                checkSum = (byte)((checkSum + cmdArray[i]) & 0xff);

            // wait for the Cm11aController to become idle
            long start = ApiUtil.ElapsedMilliseconds;
            // Waits up to 5 seconds for an async request handler to finish, so its replies don't
            // mix with this command's echo.
            while (_iamBusy)
            {
                if (ApiUtil.ElapsedMilliseconds - start > 5000)
                    // timeout waiting for async thread to idle
                    return false;

                Thread.Sleep(DELAY_LONG);
            }

            // This is false once the wait loop exits. The finally restores this value instead of
            // forcing false.
            bool currentStatus = _iamBusy; // save in a temp var
            _iamBusy = true;
            try
            {
                do
                {
                    if (cmdArray.Length <= CM11A_MAX_SER_BUFF)
                        // send the byte array to the CM11A        
                        base.Send(cmdArray);
                    else
                    {
                        int i = 0;
                        // Longer frames go out one byte at a time, with a pause after every 10
                        // bytes.
                        while (i < cmdArray.Length)
                        {
                            base.Send(cmdArray[i++]);
                            if ((i % CM11A_MAX_SER_BUFF) == 0)
                                Thread.Sleep(DELAY_LONG);
                        }
                    }

                    rcvByte = ReadByte(); // read back what we have sent
                    // An echo that matches the checksum is not accepted while a RING is pending,
                    // because the byte may belong to the interface's own request.
                    if (!_ringStatusChanged && (rcvByte == checkSum))
                        break; // we have received a valid ACK

                    // if we are here - we have received a new request from the 
                    // interface while we are trying to send a command
                    // need to hanle the request first and retry sending our command
                    if (rcvByte == INTERFACE_CQ ||
                        rcvByte == CM11_CLOCK_REQ)
                    {
                        X10HandleRing(rcvByte);
                        // Serving an interface request adds a retry, so the request does not use
                        // up one of the command's three tries.
                        numTries += 1;
                    }
                    else
                    {
                        // SOMETHING UNEXPECTED HAS HAPPENED

                        // let them catch up
                        Thread.Sleep(DELAY_LONG);
                    }

                    // we are ready to re-send
                    if (numTries-- == 0)
                        return false; //tried to send 3 times

                } // retry sending
                while (rcvByte != checkSum); // since rcvbyte = checksum, break out of the loop

                // send back an ACK so CM will know checksum has been verified OK         
                base.Send(ACK_FROM_PC);

                // check response     
                rcvByte = ReadByte();
                if (rcvByte == INFERFACE_READY)
                    // CM11 responds by asserting 0x55
                    return true;

                if (rcvByte == INTERFACE_CQ)
                {
                    // strange as it is, but what if CM responds
                    // with "download my buffer pls!"
                    // need to handle actually ..
                    X10HandleRing(rcvByte);
                    return true;
                }
                // else the result is bad (probably timed out)
                return false;
            }
            finally
            {
                _iamBusy = currentStatus; // restore to the original
            }
        }

        /// <summary>
        /// Builds the 2-byte address frame: the standard-address header, then the house nibble ORed
        /// with the unit nibble from the lookup tables.
        /// </summary>
        public static byte[] GetAddressArray( X10CommandStruct  cmdStruct )
        {
            var ret = new byte[2];
            ret[0] = Cm11aController.STANDARD_ADDRESS;

            int houseCode = X10Constants.dbHouseCode[cmdStruct.houseIdx];
            int unitCode = X10Constants.dbUnitCode[cmdStruct.unitIdx];
            ret[1] = (byte)(houseCode | unitCode);
            return ret;
        }

        /// <summary>
        /// Builds the function frame. Extended codes become a 5-byte frame: header, house with
        /// function, unit, data, code. Standard functions become a 2-byte frame.
        /// </summary>
        public static byte[] GetCommandArray( X10CommandStruct  cmdStruct )
        {
            byte[] ret;
            if ( cmdStruct.IsExtCode )
            {
                ret = new byte[5];
                ret[0] = Cm11aController.ENHANCED_FUNCTION;

                int houseCode = X10Constants.dbHouseCode[cmdStruct.houseIdx];
                ret[1] = (byte)(houseCode | ENHANCED_FUNCTION);

                ret[2] = X10Constants.dbUnitCode[cmdStruct.unitIdx];
                
                ret[3] = cmdStruct.extData;
                ret[4] = cmdStruct.extCode;
                
                return ret;
            }

            if ( cmdStruct.IsExtData )
                throw new ApplicationException( "'EXTDATAXFER' command is not supported." );
            
            byte fnCommand = X10Constants.fnCommand[ (short)cmdStruct.function ];
            ret = new byte[2];
            ret[0] = STANDARD_FUNCTION;

            // Preset dims use the table byte alone (their level stands in the house nibble).
            // All other functions OR in the house code.
            if ( X10Constants.X10Functions.PDIM0 <= cmdStruct.function && 
                 cmdStruct.function <= X10Constants.X10Functions.PDIM15_1 )
            {
                ret[1] = fnCommand;
            }
            else
            {
                if (cmdStruct.function == X10Constants.X10Functions.DIM ||
                    cmdStruct.function == X10Constants.X10Functions.BRIGHT)
                    // add [0..22] shifted by 3 to the xfer code
                    ret[0] |= (byte) (((int) Math.Round(22.0*cmdStruct.percent/100.0)) << 3);

                int houseCode = X10Constants.dbHouseCode[cmdStruct.houseIdx];
                ret[1] = (byte) (houseCode | fnCommand);
            }

            return ret;
        }

        public static byte GetTheAddress(X10CommandStruct cmdStruct)
        {
            return Cm11aController.GetAddressArray(cmdStruct)[1];
        }

        public static byte GetTheFunction(X10CommandStruct cmdStruct)
        {
            return Cm11aController.GetCommandArray(cmdStruct)[1];
        }

        internal bool X10SetClock()
        {
            // Whenever interface wants us to read the clock, we will send byte with a current time.
            if (base.DebugLevel >= 5)
                SrvUtil.mServer.LogDebug("CM11A sent a set-clock request.");

            DateTime dt = DateTime.Now;
            var buffer = new byte[7];
            buffer[0] = SET_TIME;
            buffer[1] = (byte)dt.Second;
            // Each 2-hour block is split into the minute byte (0-119) and the half-hour byte. For
            // example, 15:42 gives 60+42 = 102 in byte 2 and 7 in byte 3.
            buffer[2] = (byte)((((dt.Hour) % 2) * 60) + dt.Minute);
            buffer[3] = (byte)((int)(dt.Hour / 2));
            buffer[4] = (byte)(dt.DayOfYear % 256);
            // Day of year is over 255 only from day 256 on. Its ninth bit goes to the top bit of
            // byte 5, and the low bits hold the one-hot weekday mask.
            buffer[5] = (byte)((dt.DayOfYear / 256) << 7);
            buffer[5] |= (byte)(1 << (int)dt.DayOfWeek);
            buffer[6] = X10Constants.dbHouseCode[0];
            buffer[6] |= 1;

            Send(buffer);
            // Extra clock requests that arrived before the time frame are skipped. The first other
            // byte ends the exchange.
            do buffer[0] = ReadByte();
            while (buffer[0] == CM11_CLOCK_REQ);

            return true;
        }

        protected override void OnStatusChange(SerialPinChange pinChange)
        {
            if (pinChange == SerialPinChange.Ring )
            {
                _ringStatusChanged = true;

                if (Manager.DebugLevel >= 7)
                    SrvUtil.mServer.LogDebug("CM11A raised a RING signal.");
            }
        }

        /// <summary>
        /// Serves an interface request. The RING flag is cleared first so a RING raised during
        /// handling is seen afresh, and the busy state is put back afterwards.
        /// </summary>
        private bool X10HandleRing(byte xbHail)
        {
            bool savedState = _iamBusy;
            _iamBusy = true; // to prevent re-entry
            _ringStatusChanged = false;
            try
            {
                bool ret = false;
                switch (xbHail)
                {
                    case INTERFACE_CQ:
                        ret = X10GetQueuedData();
                        break;
                    case CM11_CLOCK_REQ:
                        ret = X10SetClock();
                        break;
                }
                return ret;
            }
            finally
            {
                _iamBusy = savedState;
            }
        }

        internal bool X10GetQueuedData()
        {
            // Holds up to 9 bytes: the header byte and up to 8 data bytes.
            var byData = new byte[CM11A_MAX_SER_BUFF - 1];

            if (base.DebugLevel >= 7)
                SrvUtil.mServer.LogDebug("CM11A sent us a data-queued notice.");

            Send(COMPUTER_READY); // Notify interface about readiness to accept data.

            // First should get the number of available bytes...
            int dataCount; // not including the header byte
            // Repeated poll bytes are skipped. Any count of 10 or more is rejected so the reads
            // stay inside byData.
            do dataCount = ReadByte();
            while ( dataCount == INTERFACE_CQ ||
                    dataCount >= CM11A_MAX_SER_BUFF ); // probably never happens.

            // we are now ready to read'em all
            if (base.DebugLevel >= 8)
                SrvUtil.mServer.LogDebug(String.Format("CM11A has {0} bytes queud for reading.", dataCount));

            for (int i = 0; i < dataCount; i++)
                byData[i] = ReadByte();
            DecodeCm11Buffer(byData, dataCount);
            return true;
        }

        /// <summary>
        /// Bit n of the header says whether data byte n+1 is an address (0) or a function (1). The
        /// loop shifts the header right once for each byte consumed.
        /// </summary>
        private void DecodeCm11Buffer( byte[] axbData, int xnCount )
        {
            // The first byte is a header; 
            // np - if it is a function, function code is in low 4 bit.
            // points of interest in the header are:
            // - if FUNCTION OR ADDRESS - the first bit of the header: 0 - address; 1 -  function
            int header = axbData[0]; // shifts right by 1 in the loop

            string decodedString;
            for (int i = 1; i < xnCount; i++) // include the header count
            {
                // FIRST CASE - A BUNCH OF ADDRESSES / INDIVIDUAL ADDRESS
                if ((header & 1) == 0)
                {
                    decodedString = X10Module.GetX10AddressStringFromByte(axbData[i]);
                    if (base.DebugLevel >= 3)
                        SrvUtil.mServer.LogDebug(String.Format("CM11A address received: {0}", decodedString));
                    if (OnAsynchAddressReceived != null)
                        OnAsynchAddressReceived(decodedString);
                }
                else // ONE FUNCTION/COMMAND WITH OR WITHOUT EXTENDED DATA
                {
                    decodedString = X10Module.GetX10CommandStringFromByte(axbData[i]);
                    try
                    {
                        int pct = 0;
                        byte command = (byte)(axbData[i] & 0xf);
                        if (command == 0x4 ||
                            command == 0x5)
                        {
                            // This is a DIM or BRIGHT, need to decode the % change

                            // % change = [210 * 100 * value of byte 3 (shifted to the right by 3 bits)] 
                            // / [210 * 22]
                            pct = (int) Math.Round(100.0*axbData[i += 1]/210.0);

                            header >>= 1; // take the 2nd bit of the header
                            decodedString += (" " + pct + "%");
                        }

                        if (base.DebugLevel >= 3)
                            SrvUtil.mServer.LogDebug(String.Format("CM11A command received: {0}", decodedString));

                        if ( OnAsynchCommandReceived != null )
                            OnAsynchCommandReceived(decodedString, pct);
                    }
                    catch (Exception eX)
                    {
                        SrvUtil.mServer.LogException(eX);
                    }
                }
                
                header >>= 1; // take the 2nd bit of the header
            }
        }

        protected override bool processTheCommand(X10CommandStruct cmdStruct)
        {
            // Extended-code frames already carry the unit, so only standard commands send an
            // address frame first.
            if ( !cmdStruct.IsExtCode && 
                    !X10SendCommand( Cm11aController.GetAddressArray(cmdStruct) ) )
                return false;

            return X10SendCommand(Cm11aController.GetCommandArray(cmdStruct));
        }        
    }
}
