/*
 * Drives a CM17A RF transmitter by toggling the serial port's DTR and RTS lines rather than
 * writing data bytes. Each command is a 16-bit header word, then a 16-bit command word built from
 * the house, function and (for ON/OFF) unit tables, then a footer byte. Every value is clocked out
 * most significant bit first, one DEFAULT_DELAY pulse per bit. DIM and BRIGHT are emulated: an ON
 * is sent to the unit first, then the step is repeated once per 5 percent.
 */
using System;
using System.IO.Ports;
using System.Threading;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{
    internal class Cm17aController : X10Controller
    {
        #region Constants

        // milliseconds
        private const int DEFAULT_DELAY = 1; 

        /// <summary>
        /// Header and footer frame every command word sent by MakeCommand.
        /// </summary>
        private const ushort HEADER = 0xD5AA; //1101010110101010 : Set - ok
        private const byte FOOTER = 0xAD; //10101101 : Set - ok

        // selectable truth table for AM12/SP554 (per mfg.)
        private static readonly ushort[] fnCode = 
                { 
                    (ushort)FnValues._ON, 
                    (ushort)FnValues._OFF, 
                    (ushort)FnValues._DIM, 
                    (ushort)FnValues._BRIGHT 
                };

        // selectable truth table for AM12/SP554 (per mfg.)
        private static readonly ushort[] dwHouseCode = 
                { 
                    0x6000, 0x7000, 0x4000, 0x5000,
                    0x8000, 0x9000, 0xA000, 0xB000, 
                    0xE000, 0xF000, 0xC000, 0xD000,
                    0x0000, 0x1000, 0x2000, 0x3000
                };
        /// <summary>
        /// Indexed by unitIdx 0–15. These bits are ORed into ON and OFF commands only.
        /// </summary>
        private static readonly ushort[] dwUnitCode = 
                { 
                    0x0000, 0x0010, 0x0008, 0x0018,
                    0x0040, 0x0050, 0x0048, 0x0058,
                    0x0400, 0x0410, 0x0408, 0x0418,
                    0x0440, 0x0450, 0x0448, 0x0458
                };
        
        /// <summary>
        /// fnCode is indexed by the numeric value of the function, so indices 0–3 map to ON, OFF,
        /// DIM and BRIGHT. Any function value outside 0–3 throws IndexOutOfRangeException in
        /// MakeCommand.
        /// </summary>
        private enum FnValues : ushort
        {
            _ON = 0x0000,
            _OFF = 0x0020, //0000 0010 0000
            _DIM = 0x00B8,
            _BRIGHT = 0x00A8,
        }
        #endregion

        public Cm17aController( AbstractAdapterDriver manager ) : base( manager )
        {
        }

        protected override CommBaseSettings CommSettings()
        {
            var CmSetting = new CommBaseSettings();
            CmSetting.SetStandard( CommPortName, 2400, Handshake.None );
            // KeepPortOpen defaults to false for this device.
            CmSetting.m_autoReopen = Manager.GetParamBool( "KeepPortOpen", false );
            if (DebugLevel >= 3)
                SrvUtil.mServer.LogDebug(String.Format("Opened CM17A [{0}]", CmSetting.ToString()));
            return CmSetting;
        }

        protected override void ResetController()
        {
            if (DebugLevel >= 8)
                SrvUtil.mServer.LogDebug("CM17A: resetting");
            
            // Drops both lines, then raises both, holding each state for DEFAULT_DELAY. Both lines
            // high is the idle state that every bit pulse returns to.
            DTR = RTS = false;
            Thread.Sleep(DEFAULT_DELAY);
            
            DTR = RTS = true;
            Thread.Sleep(DEFAULT_DELAY);
        }

        private void SetRtsDtrBits(int bit)
        {
            if (DebugLevel >= 9)
                SrvUtil.mServer.LogDebug("CM17A: setting RTS/DTR bit 0x" + bit.ToString("X"));
            
            // Any nonzero mask counts as a 1, e.g. 0x40. A 1 drives RTS high and DTR low; a 0 does
            // the opposite. After the pause the low line is raised again, so both lines end high.
            if (bit != 0)
            {
                RTS = true;
                DTR = false;
            }
            else
            {
                DTR = true;
                RTS = false;
            }
            Thread.Sleep(DEFAULT_DELAY);
            
            if (bit != 0)
                DTR = true;
            else
                RTS = true;

            Thread.Sleep(DEFAULT_DELAY);
        }

        private void SendByte(byte theByte)
        {
            // The mask shifts right eight times and the loop ends when it reaches 0, so exactly 8
            // bits are sent.
            byte iBit = 0x80; // 10000000
            if (DebugLevel >= 8)
                SrvUtil.mServer.LogDebug("CM17A: sending byte 0x" + theByte.ToString("X"));

            while (iBit > 0)
            {
                SetRtsDtrBits(theByte & iBit);
                iBit >>= 1;
            }
        }

        // Messages are sent starting with the msb.
        // Bits are sent by asserting one of DTR or RTS.
        // Asserting DTR signifies a '0', RTS -> '1'. When asserted, DTR/RTS remain
        // asserted until raised again, waiting DEFAULT_DELAY milliseconds between each.

        private void SendWord(ushort theDword)
        {
            // Same scheme as SendByte but 16 bits, starting at 0x8000.
            ushort iBit = 0x8000; // 1000000000000000
            
            if (DebugLevel >= 8)
                SrvUtil.mServer.LogDebug("CM17A: sending word 0x" + theDword.ToString("X"));

            while (iBit > 0)
            {
                SetRtsDtrBits(theDword & iBit);
                iBit >>= 1;
            }
        }

        private ushort MakeCommand(X10CommandStruct cmdStruct)
        {
            ushort cmd = 0;
            // Example: houseIdx 0, ON, unitIdx 1 gives 0x6000 | 0x0000 | 0x0010 = 0x6010.
            cmd |= dwHouseCode[cmdStruct.houseIdx];
            cmd |= fnCode[(short)cmdStruct.function];
            
            // DIM and BRIGHT words carry only house and function bits.
            switch (cmdStruct.function)
            {
                case X10Constants.X10Functions.ON:
                case X10Constants.X10Functions.OFF:
                    cmd |= dwUnitCode[cmdStruct.unitIdx];
                    break;
            }

            // Building the command also transmits it immediately: header, command word, footer.
            SendWord(HEADER);
            SendWord(cmd);
            SendByte(FOOTER);
            return cmd;
        }


        protected override bool processTheCommand(X10CommandStruct cmdStruct)
        {
            if ( cmdStruct.function == X10Constants.X10Functions.BRIGHT ||
                cmdStruct.function == X10Constants.X10Functions.DIM )
            {
                // The ON copy keeps only the house and unit, so the unit gets an ON before any dim
                // or bright steps.
                X10CommandStruct aCmdStruct = new X10CommandStruct();
                aCmdStruct.houseIdx = cmdStruct.houseIdx;
                aCmdStruct.unitIdx = cmdStruct.unitIdx;
                aCmdStruct.function = X10Constants.X10Functions.ON;
                MakeCommand(aCmdStruct);

                // repeat a bright or dim for the specified percentage
                while (cmdStruct.percent >= 5)
                {
                    MakeCommand(cmdStruct);
                    cmdStruct.percent -= 5;
                }
            }
            else
                MakeCommand(cmdStruct);

            // Always returns true; nothing is read back from the device.
            return true;
        }
    } // end of class CM17a
}
