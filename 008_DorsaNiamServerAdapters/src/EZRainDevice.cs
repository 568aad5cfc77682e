using System;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// Irrigation controller reached through InsteonManager. It keeps a local copy of the 40 timer
    /// bytes and the last status byte, and reports both through base.Level and CurrentStatus.
    /// </summary>
    internal class EZRainDevice : AbstractDevice
    {
        #region VALVE/PROGRAM CONTROL COMMANDS
        /// <summary>
        /// These are the sub-command values sent as cmd2 with command 0x44 by SendCtrlCmd.
        /// </summary>
        private enum EEzRainControlCmd : byte
        {
            FACTORY_RESET = 0,
            COPY_RAM_2_EE = 1,
            GET_VALVE_STATS = 2,
            FURTHER_CMD_INIBIT = 3, // Ignores all panel controls
            FURTHER_CMD_RESUME = 4, // Enable panel controllls
            SKIP_FORWARD = 5,
            SKIP_BACKWARD = 6,
            PUMP_MODE_ENABLE = 7,
            PUMP_MODE_DISABLE = 8,
            VSTAT_RPT_ENABLE = 9,
            VSTAT_RPT_DISABLE = 10
        }
        #endregion

        private const int TOT_PROGS = 4;
        private const int TOT_VALVES = 8;
        private const int TOT_BANKS = 5;
        private const int BANK_SIZE = 8;
        /// <summary>
        /// Status byte layout, with 0xA9 as an example. Bit7 set means a valve is on, and bits 2..0
        /// give valve 1. Bit5 set means a program is on, and bits 4..3 give program 1. Bit6 clear
        /// means no pump.
        /// </summary>
        private const byte VALVE_NUM_MASK = 0x07; //Bits[2..0]
        private const byte PROG_NUM_MASK = 0x18; //Bits[4..3]
        private const byte PROG_ON_MASK = 0x20; //Bit5
        private const byte PUMP_BIT_MASK = 0x40; //Bit6
        private const byte VALVE_ON_MASK = 0x80; //Bit7
        private const int PROG_NUM_SHIFT = 3;
        /// <summary>
        /// Level layout: bits 0..7 are valves, bits 8..11 are programs, bit 12 is pump, and bit 15
        /// flips on each timer change. Status 0xA9 gives 0x0202.
        /// </summary>
        private const int LEVEL_DATA_MASK = 0x0FFF;
        private const int LEVEL_PUMP_MASK = 0x1000;
        private const int TIMERS_CHG_TOGGLE = 0x8000;
        private const byte POKE_CMD = 0x29;
        private const byte PEEK_CMD = 0x2B;
        private const byte VALVE_ON_CMD = 0x40;
        private const byte VALVE_OFF_CMD = 0x41;
        private const byte PROGRAM_ON_CMD = 0x42;
        private const byte PROGRAM_OFF_CMD = 0x43;

        /// <summary>
        /// Insteon address object, hided from the plugin developer.
        /// </summary>
        private InsteonAddress _myInsteonAddr;

        /// <summary>
        /// Memory mapped timers for progrms and valves.
        /// </summary>
        private byte[] _valvesTimers;

        /// <summary>
        /// Tell if V8 program valve is running pump.
        /// </summary>
        private bool _v8IsPump;

        /// <summary>
        /// The current status of the EZWPump or EZRainSwitch.
        /// </summary>
        private byte _currentStat;

        public EZRainDevice(AbstractAdapterDriver driver, IKnownModule module)
            : base(driver, module)
        {
            // There are 5 banks of 8 timers, with the index equal to bank * 8 + valve. Bank 0
            // holds the manual timers, which SetManualValveTimer and SetAllManualTimers use.
            _valvesTimers = new byte[TOT_BANKS * BANK_SIZE];
            //Default value is 2 minutes for each valve in every program
            for (int i = 0; i < _valvesTimers.Length; i++)
            {
                _valvesTimers[i] = 2;
            }
        }

        /// <summary>
        /// Groups the valves timer values in a human readable string separated by pipe.
        /// </summary>
        public string ValvesTimes
        {
            get
            {
                IPooledBuffer buffer = BuffersManager.GetBuffer();

                try
                {
                    int timerNdx = 0;
                    for (int i = 0; i < TOT_BANKS; i++)
                    {
                        for (int j = 0; j < TOT_VALVES; j++)
                        {
                            // Produces 5 groups of 8 comma-separated minutes, joined by '|'. The
                            // defaults give "2,2,2,2,2,2,2,2|2,2,...".
                            buffer.Append(string.Concat(_valvesTimers[timerNdx++], ','));
                        }
                        // Drops the trailing ',' of the group. Further down, the last '|' is
                        // dropped as well.
                        buffer.Length--;
                        buffer.Append('|');
                    }
                    buffer.Length--; //Remove last '|'

                    return buffer.ToString();
                }
                finally
                {
                    BuffersManager.ReleaseBuffer(buffer);
                }
            }
        }

        /// <summary>
        /// Handle the report of the EZWPump or EZRainSwitch
        /// </summary>
        public byte EzrStatus
        {
            set
            {
                EZRainDevice @this;
                // Locks on the instance, so concurrent status reports rebuild the level one after
                // another.
                System.Threading.Monitor.Enter(@this = this);
                try
                {
                    // Repeating the same status byte changes nothing, not even the pump flag.
                    if (_currentStat != value)
                    {
                        _currentStat = value;

                        int tgLvlVal = 0;

                        _v8IsPump = !(_currentStat & PUMP_BIT_MASK).Equals(0);
                        if (_v8IsPump)
                        {
                            //Sets the pump bit when running V8 pro with valve as pump
                            tgLvlVal |= LEVEL_PUMP_MASK;
                        }
                        //Sets running the valve number
                        if ((_currentStat & VALVE_ON_MASK) != 0)
                        {
                            tgLvlVal |= (0x01 << (_currentStat & VALVE_NUM_MASK));
                            if (_v8IsPump)
                            {
                                tgLvlVal |= 0x80; //if V8's 8th valve is running pump
                            }
                        }
                        //Sets running the program number
                        if ((_currentStat & PROG_ON_MASK) != 0)
                        {
                            tgLvlVal |= (0x0100 << ((_currentStat & PROG_NUM_MASK) >> PROG_NUM_SHIFT));
                        }
                        //If there's some change in the states, report it
                        if ((base.Level & (LEVEL_DATA_MASK | LEVEL_PUMP_MASK)) != tgLvlVal)
                        {
                            base.Level = tgLvlVal;
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(@this);
                }
            }
        }

        /// <summary>
        /// Toggles the 1-bit to indicate the valves timers have changed.
        /// </summary>
        private void ToggleTimersChange()
        {
            // Only the flip matters, not the bit's value. Any timer change alters the reported
            // level even when the status is the same.
            base.Level ^= TIMERS_CHG_TOGGLE;
        }

        /// <summary>
        /// Sends control commands to the EZW device.
        /// </summary>
        /// <param name="subcmd">Sub command to send</param>
        /// <returns>True if EZW responded the command/acknowledge.</returns>
        private bool SendCtrlCmd(byte subcmd)
        {
            const byte CMD = 0x44;
            byte[] retData;
            if (((InsteonManager)AdapterDriver).SendInsteonMsgWaitAck(_myInsteonAddr, CMD, subcmd, out retData))
            {
                if (subcmd == (byte)EEzRainControlCmd.GET_VALVE_STATS)
                {
                    // In the acknowledge data, byte 11 carries the status byte.
                    EzrStatus = retData[11];
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pokes a value into the device address.
        /// </summary>
        /// <param name="memAddr">Address where to poke</param>
        /// <param name="pokeVal">Value to be poked (sent) to the address</param>
        /// <returns>True if it succeeded.</returns>
        private bool PokeToAddress(ushort memAddr, byte pokeVal)
        {
            InsteonManager im = AdapterDriver as InsteonManager;
            if (im.QueryRemoteVal(_myInsteonAddr, memAddr, false, ref pokeVal))
            {
                return true;
            }
            return false;
        }

        private bool SendCommandWaitAck(byte cmd1, byte cmd2)
        {
            byte[] retData;
            return (((InsteonManager)AdapterDriver).SendInsteonMsgWaitAck(_myInsteonAddr, cmd1, cmd2, out retData));
        }

        private bool SendCommandWaitAck(byte cmd1, byte cmd2, out byte[] retdata)
        {
            return (((InsteonManager)AdapterDriver).SendInsteonMsgWaitAck(_myInsteonAddr, cmd1, cmd2, out retdata));
        }

        internal void SetValveTimer(byte timerIdx, byte timerVal)
        {
            // An index of 40 or more, or an unchanged value, is ignored without flipping the
            // change bit.
            if (timerIdx < _valvesTimers.Length && _valvesTimers[timerIdx] != timerVal)
            {
                _valvesTimers[timerIdx] = timerVal;
                base.Level ^= TIMERS_CHG_TOGGLE;
            }
        }

        /// <summary>
        /// Sets all valve timers for all programs.
        /// </summary>
        /// <param name="instMsg">Insteon message containing bank number and 8 valve timers.</param>
        internal void SetValveTimers(byte[] instMsg)
        {
            bool change = false;
            // The message must be exactly 26 bytes long. Byte 11 is the bank number from 0 to 4,
            // and bytes 12..19 are its 8 timers. Anything else is ignored.
            if (instMsg.Length == 26 && instMsg[11] < TOT_BANKS)
            {
                int timerNdx = instMsg[11] * BANK_SIZE;
                for (int grpNdx = 12; grpNdx < 12 + BANK_SIZE; grpNdx++, timerNdx++)
                {
                    if (_valvesTimers[timerNdx] != instMsg[grpNdx])
                    {
                        _valvesTimers[timerNdx] = instMsg[grpNdx];
                        change = true;
                    }
                }
            }
            if (change)
            {
                ToggleTimersChange();
            }
        }

        #region PLUGIN RELATED TASKS

        /// <summary>
        /// Sets the factory reset of the remote device
        /// It will reset everything the user changed using the remote's panel/buttons.
        /// </summary>
        /// <returns>True if succeded.</returns>
        internal bool FactoryReset()
        {
            return SendCtrlCmd((byte)EEzRainControlCmd.FACTORY_RESET);
        }

        /// <summary>
        /// Copies the current settings of the remote device from RAM to EEPROM,
        /// so they become permanent.
        /// </summary>
        /// <returns>True if succeded.</returns>
        internal bool MakePermanent()
        {
            return SendCtrlCmd((byte)EEzRainControlCmd.COPY_RAM_2_EE);
        }

        /// <summary>
        /// Status broadcast must be enabled first; if that fails, the pump setting is not touched.
        /// When the first option field is neither "0" nor "1", the pump mode is left as it is.
        /// </summary>
        internal bool Initialize()
        {
            //Adds status broadcast mode to the EZW
            if (!EnableValveStatBCast())
            {
                return false;
            }

            switch (Options.Split('|')[0]) //first option
            {
                case "0": //Tells whether to disable pump for EZWs
                    return DisablePump();

                case "1": //Tells whether to enable pump for EZWs
                    return EnablePump();
            }

            return true;
        }

        /// <summary>
        /// Runs routine to get all valve statuses.
        /// </summary>
        internal bool QueryStatus()
        {
            bool retval = SendCtrlCmd((byte)EEzRainControlCmd.GET_VALVE_STATS);
            // Reads all 5 banks, including the manual bank 0, after the status. It stops at the
            // first failure.
            for (byte progCount = 0; retval && (progCount < TOT_BANKS); progCount++)
            {
                retval &= QueryProgramTimer(progCount);
            }
            return retval;
        }

        internal bool InhibitFurtherCmd()
        {
            return SendCtrlCmd((byte)EEzRainControlCmd.FURTHER_CMD_INIBIT);
        }

        internal bool ResumeFurtherCmd()
        {
            return SendCtrlCmd((byte)EEzRainControlCmd.FURTHER_CMD_RESUME);
        }
        internal bool SkipForward()
        {
            return SendCtrlCmd((byte)EEzRainControlCmd.SKIP_FORWARD);
        }

        internal bool SkipBackward()
        {
            return SendCtrlCmd((byte)EEzRainControlCmd.SKIP_BACKWARD);
        }

        internal bool EnablePump()
        {
            if (SendCtrlCmd((byte)EEzRainControlCmd.PUMP_MODE_ENABLE))
            {
                _v8IsPump = true;
                return MakePermanent();
            }
            return false;
        }

        internal bool DisablePump()
        {
            if (SendCtrlCmd((byte)EEzRainControlCmd.PUMP_MODE_DISABLE))
            {
                _v8IsPump = false;
                return MakePermanent();
            }
            return false;
        }

        internal bool EnableValveStatBCast()
        {
            return (SendCtrlCmd((byte)EEzRainControlCmd.VSTAT_RPT_ENABLE) && MakePermanent());
        }

        internal bool DisableValveStatBCast()
        {
            return (SendCtrlCmd((byte)EEzRainControlCmd.VSTAT_RPT_DISABLE) && MakePermanent());
        }

        /// <summary>
        /// Sets the manual valve timer.
        /// </summary>
        /// <param name="valveNum">Valve Number (starts at 1)</param>
        /// <param name="minutes">The timer's value. It specifies how long the valve should stay on.</param>
        /// <returns>True if it succeeded.</returns>
        private bool SetManualValveTimer(byte valveNum, byte minutes)
        {
            // The valve number is 1-based. In bank 0 the device address equals the timer index,
            // for example valve 3 becomes address 2.
            valveNum--;

            if (PokeToAddress(valveNum, minutes))
            {
                if (_valvesTimers[valveNum] != minutes)
                {
                    _valvesTimers[valveNum] = minutes;
                    ToggleTimersChange();
                }
                return MakePermanent();
            }
            return false;
        }

        /// <summary>
        /// Splits each byte value within a text which is separated by the comma (,).
        /// </summary>
        /// <param name="s">The string to be splitted.</param>
        /// <returns>Array of bytes separated within the given string.</returns>
        private byte[] SplitBytesString(string s)
        {
            string[] strAry = s.Split(',');
            byte[] byteAry = new byte[strAry.Length];
            for (int i = 0; i < strAry.Length; i++)
            {
                byteAry[i] = Convert.ToByte(strAry[i]);
            }
            return byteAry;
        }

        private bool SetAllManualTimers(byte[] minutes)
        {
            return SetProgramAllTimers(0,minutes);
        }

        /// <summary>
        /// Sets the program valve timer.
        /// </summary>
        /// <param name="progNum">The program number under which a timer will be set.</param>
        /// <param name="valveNum">The valve's number.</param>
        /// <param name="minutes">The timer's value.</param>
        /// <returns>True if it succeeded.</returns>
        private bool SetProgramValveTimer(byte progNum, byte valveNum, byte minutes)
        {
            valveNum--;
            // For example, program 2 and valve 3 give address 2 * 8 + 2 = 18, which is also the
            // timer index. progNum is used as a bank from 0 to 4 here, not 1-based.
            ushort memAddr = (ushort)((progNum * 8) + valveNum);
            if (PokeToAddress(memAddr, minutes))
            {
                if (_valvesTimers[memAddr] != minutes)
                {
                    _valvesTimers[memAddr] = minutes;
                    ToggleTimersChange();
                    // The settings are saved to EEPROM only when the value actually changed. An
                    // unchanged value returns true without saving.
                    return MakePermanent();
                }
                return true;
            }
            return false;
        }

        private bool SetProgramAllTimers(byte progNum, byte[] minutes)
        {
            int valveNdx = 0;
            bool change = false;
            // Exactly 8 values are required. Any other count returns false and nothing is sent.
            bool retval = minutes.Length == 8;
            // The first changed value in a run is written with a full poke at its address. Each
            // changed value right after it is sent as a bare POKE_CMD. An unchanged value ends the
            // run, so the next change pokes its address again.
            bool sendPoke = true;

            ushort memAddr = (ushort)(progNum * 8);

            while (retval && (valveNdx < 8))
            {
                if (_valvesTimers[memAddr] != minutes[valveNdx])
                {
                    retval = (sendPoke) ? PokeToAddress(memAddr, minutes[valveNdx]) :
                        SendCommandWaitAck(POKE_CMD, minutes[valveNdx]);
                    if (retval)
                    {
                        change = true;
                        _valvesTimers[memAddr] = minutes[valveNdx];
                    }
                    sendPoke = false;
                }
                else
                {
                    sendPoke = true;
                }
                valveNdx++;
                memAddr++;
            }

            if (change)
            {
                ToggleTimersChange();
                // One save covers all values changed in this call. The call succeeds only if every
                // write and the save succeed.
                return MakePermanent() && retval;
            }

            return retval;
        }

        /// <summary>
        /// Gets the valve timers of a program from the EZR.
        /// </summary>
        /// <param name="progNum">Program number to have its timers read.</param>
        /// <returns>Returns true if it succeeded.</returns>
        private bool QueryProgramTimer(byte progNum)
        {
            // Peeks the 8 addresses of the bank one at a time. Byte 11 of each acknowledge holds
            // the value. The first failure stops the loop.
            byte memAddr = (byte)(progNum * 8);
            bool retval = true;
            bool change = false;

            while (retval && (memAddr < ((progNum + 1) * 8)))
            {
                byte[] retData;
                retval &= SendCommandWaitAck(PEEK_CMD, memAddr, out retData);
                if (retval)
                {
                    change |= (_valvesTimers[memAddr] != retData[11]);
                    _valvesTimers[memAddr] = retData[11];
                }
                memAddr++;
            }

            if (change)
            {
                ToggleTimersChange();
            }

            return retval;
        }

        internal bool TurnValveOn(byte valveNum)
        {
            //Always 8 valves, modulus makes sure it is valid
            valveNum = (byte)((valveNum - 1) % TOT_VALVES);
            byte[] retData;
            if (SendCommandWaitAck(VALVE_ON_CMD, valveNum, out retData))
            {
                EzrStatus = retData[11];
                return true;
            }
            return false;
        }

        internal bool TurnValveOff(byte valveNum)
        {
            valveNum = (byte)((valveNum - 1) % TOT_VALVES);
            byte[] retData;
            if (SendCommandWaitAck(VALVE_OFF_CMD, valveNum, out retData))
            {
                EzrStatus = retData[11];
                return true;
            }
            return false;
        }

        internal bool StartProgram(byte progNum)
        {
            //Always 4 programs, modulus makes sure it is valid
            progNum = (byte)((progNum - 1) % TOT_PROGS);
            byte[] retData;
            if (SendCommandWaitAck(PROGRAM_ON_CMD, progNum, out retData))
            {
                // The acknowledge carries the new status byte, so the reported level is updated
                // without waiting for a broadcast.
                EzrStatus = retData[11];
                return true;
            }
            return false;
        }

        internal bool StopProgram(byte progNum)
        {
            //Always 4 programs, modulus makes sure it is valid
            progNum = (byte)((progNum - 1) % TOT_PROGS);
            byte[] retData;
            if (SendCommandWaitAck(PROGRAM_OFF_CMD, progNum, out retData))
            {
                EzrStatus = retData[11];
                return true;
            }
            return false;
        }

        internal bool ProcessEZRainCommand(string cmdStr)
        {
            // Commands are space-separated, for example "VALVE 3 ON", "VALVE 3 TIMER 10", "VALVES
            // TIMERS 1,2,3,4,5,6,7,8" and "PROGRAM 2 VALVE 3 TIMER 15". Missing tokens throw an
            // IndexOutOfRangeException. An unknown command returns false.
            string[] parms = cmdStr.Split(' ');
            switch (parms[0])
            {
                case "VALVE":
                    switch (parms[2])
                    {
                        case "ON":
                        case "START":
                            return TurnValveOn(Convert.ToByte(parms[1]));

                        case "OFF":
                        case "STOP":
                            return TurnValveOff(Convert.ToByte(parms[1]));

                        case "TIMER":
                            return SetManualValveTimer(Convert.ToByte(parms[1]), Convert.ToByte(parms[3]));
                    }
                    break;

                case "VALVES":
                    if (string.Compare(parms[1], "TIMERS") == 0)
                    {
                        return SetAllManualTimers(SplitBytesString(parms[2]));
                    }
                    break;

                case "PROGRAM":
                    switch (parms[2])
                    {
                        case "ON":
                        case "START":
                            return StartProgram(Convert.ToByte(parms[1]));

                        case "OFF":
                        case "STOP":
                            return StopProgram(Convert.ToByte(parms[1]));

                        case "TIMERS":
                            if (parms[3].Length > 0)
                            {
                                // The program number is used directly as bank 0..4 here. START and
                                // STOP instead treat it as 1-based.
                                return SetProgramAllTimers(Convert.ToByte(parms[1]), SplitBytesString(parms[3]));
                            }
                            break;

                        case "VALVE":
                            if (string.Compare(parms[4], "TIMER") == 0)
                            {
                                return SetProgramValveTimer(Convert.ToByte(parms[1]),
                                    Convert.ToByte(parms[3]), Convert.ToByte(parms[5]));
                            }
                            break;
                    }
                    break;

                case "PUMP":
                    switch (parms[1])
                    {
                        case "ENABLE":
                            return EnablePump();

                        case "DISABLE":
                            return DisablePump();
                    }
                    break;

                case "STATRPT":
                    switch (parms[1])
                    {
                        case "ENABLE":
                            return EnableValveStatBCast();

                        case "DISABLE":
                            return DisableValveStatBCast();
                    }
                    break;

                case "CMDACCEPT":
                    switch (parms[1])
                    {
                        case "INHIBIT":
                            return InhibitFurtherCmd();

                        case "RESUME":
                            return ResumeFurtherCmd();
                    }
                    break;

                case "SKIP":
                    switch (parms[1])
                    {
                        case "FORWARD":
                            return SkipForward();

                        case "BACKWARD":
                            return SkipBackward();
                    }
                    break;

                case "PERMANENT": //Makes all single settings, such as valve timers, permanent
                    return MakePermanent();
            }

            return false;
        } 
        #endregion

        public override string Address
        {
            set
            {
                base.Address = value;
                // The base setter runs first, so the address is parsed from the stored value.
                _myInsteonAddr = new InsteonAddress(Address);
            }
        }

        public override string CurrentStatus
        {
            get
            {
                char[] progStatus = new char[] { '0', '0', '0', '0' };
                char[] valveStatus = new char[] { '0', '0', '0', '0', '0', '0', '0', '0' };
                if ((_currentStat & VALVE_ON_MASK) != 0) //If some valve is running.
                {
                    valveStatus[_currentStat & VALVE_NUM_MASK] = '1';
                    if (_v8IsPump)
                    {
                        valveStatus[7] = '1';
                    }
                }
                if ((_currentStat & PROG_ON_MASK) != 0) //If some program is running.
                {
                    progStatus[(_currentStat & PROG_NUM_MASK) >> PROG_NUM_SHIFT] = '1';
                }
                // The format is pump|programs|valves|timers. Status 0xA9 gives "0|0100|01000000|"
                // followed by ValvesTimes.
                return string.Format("{0}|{1}|{2}|{3}", (_v8IsPump) ? "1" : "0",
                    new string(progStatus), new string(valveStatus), ValvesTimes);
            }
        }
    }
}
