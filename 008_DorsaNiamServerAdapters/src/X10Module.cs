/*
 * Translates between X10 powerline messages and server device state. Thermostat requests become
 * X10 preset-dim command strings, and incoming thermostat, address, command and extended messages
 * update devices. Incoming traffic follows the X10 pattern of one or more address messages
 * followed by a command. AcceptX10Address records the house code and flags each unit in static
 * fields, and AcceptX10Command then applies the command to every flagged unit, or to every X10
 * switch device on that house for the all-units commands. Because this state is static, every
 * driver that calls in shares it. The byte helpers turn raw X10 codes into text through the
 * X10Constants tables, and the enums, interface and delegate after the class define Insteon and
 * modem codes and the contract for a powerline controller driver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// All members are static, so the address-tracking fields below are one shared set for the
    /// whole process, not one set per driver or per device.
    /// </summary>
    public class X10Module
    {
        /// <summary>
        /// House and unit indexes are zero-based over 16 values, the same range the sixteen-entry
        /// _lastAddressedDC array covers for units 1..16.
        /// </summary>
        public const int    HOUSE_MIN_VALUE     = 0;
        public const int    HOUSE_MAX_VALUE     = 15;
        public const int    UNIT_MIN_VALUE      = 0;
	    public const int	UNIT_MAX_VALUE      = 15;

        /// <summary>
        /// DecodeTX16Msg compares the result of X10Controller.ParseX10Command with this value and
        /// returns the message untouched when they match.
        /// </summary>
        public const ushort INVALIDCOMMAND		= 0xFFFF; //error, non-command code, see ParseX10Command

        /// <summary>
        /// Records whether the last message handled was an address or a command. AcceptX10Address
        /// uses it to decide whether a new address extends the current unit list or starts a new
        /// one.
        /// </summary>
        enum ELastReceived
        {
            ADDRESS         = 0,  // Extracted by the driver; I had to discard "COMMAND", because it conflicted
                                  // with the "Command" property of the commands from AbstractAdapterDriver class
            COMMNAD         = 1,
        }

        //some per-module instance variables
        static private ELastReceived _lastRcv           = ELastReceived.COMMNAD;
        /// <summary>
        /// Holds the house letter of the current address list. ResetUnits sets it to '@', the
        /// character just before 'A', so AcceptX10Command's 'A'..'P' test then skips the house-wide
        /// device lookup.
        /// </summary>
        static private char _lastAddressedHouse;
        /// <summary>
        /// Unit number as parsed from the address text (1..16). It is only used to rebuild the
        /// thermostat message in AcceptX10Command.
        /// </summary>
        static private byte _lastAddressedUnit;
        /// <summary>
        /// One flag per unit, where index unit-1 marks unit as addressed. Several units on one
        /// house can be flagged before a single command arrives, and that command then acts on all
        /// of them.
        /// </summary>
        static private bool[] _lastAddressedDC          = new bool[16];

        #region THERMO SPECIFIC

        /// <summary>
        /// Returns the X10 text to send for a thermostat function, or an empty string when the
        /// function was handled locally or could not be parsed. It throws for non-thermostat
        /// modules, for protocols other than X10PDIM (compared case-insensitively), and for unknown
        /// or unsupported commands.
        /// </summary>
        public static string TranslateToThermoCommand(AbstractDevice devrec, string function)
        // All commands are are sent via X10
        {
            if (devrec.DeviceModule.ModuleClass != EModuleClass.THERMOSTAT ||
                String.Compare(devrec.DProtocol, "X10PDIM", true)!= 0)
            {
                throw new AuServerException(AuServerError.NOT_SUPPORTED, 
                    "This is not an (X10) thermostat module; can't perform the requested operation.");
            }
            // The prefix tests and the TXB16 switch labels are uppercase, so the function text is
            // trimmed and uppercased first.
            function = function.Trim().ToUpper();
            if (function.StartsWith("SETALL"))
            { //SETALL is a simulated command, their is no such X10 command
                ((IThermostat)devrec).SetAll(SrvUtil.GetThermostatSettings(function));
                return string.Empty;
            }
            else if (function.StartsWith("REFRESH"))
            {
                ((IThermostat)devrec).Refresh();
                return string.Empty;
            }
            else if (function.StartsWith("SETSP"))
            {
                // The expected form is "SETSP <value>". A missing value, a value that
                // Convert.ToInt16 rejects, or one out of range falls through to the empty return
                // at the end.
                string[] items = function.Split(' ');
                if (items.Length > 1)
                {
                    try
                    {
                        Int16 fndx = System.Convert.ToInt16(items[1]);
                        Byte[] unitval = new Byte[] { 11, 12, 1, 2, 3 };
                        // The value is shifted by 60 and split into a 32-wide block (unitno) and a
                        // position within it (pdim). Example: 20 gives 80, so unitno is 2, which
                        // selects unit 1, and pdim is 80 % 32 + 1 = 17, which for address "A"
                        // gives "A1 PDIM17".
                        Int16 unitno = (short)((fndx + 60) / 32);
                        Int16 pdim = (short)((fndx + 60) % 32 + 1);
                        // Only unitno 1..4 is accepted, so the value must lie between -28 and 99.
                        // For example, -28 gives 32/32 = 1, which selects unit 12 with PDIM1.
                        if (unitno > 0 && unitno < unitval.Length)
                        {
                            return string.Format("{0}{1} PDIM{2}", devrec.Address, unitval[unitno], pdim);
                        }
                    }
                    catch { }
                }
            }
            else if (function.StartsWith("MOVESP"))
            { //this command doesn't exists either
                // MOVESP sends nothing.
                return string.Empty;
            }
            else
            {
                // Any other function name is looked up as a parameter of the device module. An
                // empty result means the module does not define it, and an exception is thrown.
                string retstr = ((IParamsHolder)devrec.DeviceModule).GetParamStr(function, string.Empty);
                if (retstr.Length == 0)
                {
                    throw new AuServerException(AuServerError.UNKNOWN_COMMAND, "Unknow/unsupported command: " + function);
                }

                // Only TXB16 modules, matched case-insensitively on devrec.Module, get a command
                // string back. Other thermostat modules that do define the parameter still throw
                // below.
                if (String.Compare(devrec.Module, "TXB16", true) == 0)
                {
                    IThermostat tx = (IThermostat)devrec;
                    // For the GET queries, the thermostat's SetPointToChange is set to the value
                    // being asked for before the query text is returned. Functions not listed here
                    // are returned without touching it.
                    switch (function)
                    {
                        case "GET TEMP":
                            tx.SetPointToChange = (EHvacSetPoint)EHvacSetPoint.CURRENT_TEMP;
                            break;
                        case "GET SP":
                            tx.SetPointToChange = (EHvacSetPoint)EHvacSetPoint.CURRENT_SP;
                            break;
                        case "GET SPH":
                            tx.SetPointToChange = (EHvacSetPoint)EHvacSetPoint.HEAT_SP;
                            break;
                        case "GET SPC":
                            tx.SetPointToChange = (EHvacSetPoint)EHvacSetPoint.COOL_SP;
                            break;
                        case "GET SP DELTA":
                            tx.SetPointToChange = (EHvacSetPoint)EHvacSetPoint.DELTA_SP;
                            break;
                        default: 
                            break;
                    }
                    // The parameter text is appended directly to the address with no separator, so
                    // it must carry its own unit digits and spacing.
                    return devrec.Address + retstr;
                }
                throw new AuServerException(AuServerError.NOT_SUPPORTED, "Unknow/unsupported thermostat module: " + function);
            } //end else
            
            // Reached only from the SETSP branch when the value was missing, unparsable or out of
            // range.
            return string.Empty;
        } //end TranslateToThermoCommand
        
        /// <summary>
        /// Borrows a pooled buffer for the decode and releases it in the finally block, so the
        /// buffer goes back to the pool even when an unsupported module throws. Only modules whose
        /// BaseName is TXB16 (any case) are decoded.
        /// </summary>
        public static string DecodeThermostatMessage(AbstractDevice devrec, string message)
        {
            if (devrec.DeviceModule.ModuleClass != EModuleClass.THERMOSTAT)
            {
                throw new AuServerException(AuServerError.NOT_SUPPORTED, 
                    "This is not a thermostat module; can't perform the requested operation.");
            }
            IPooledBuffer sb = BuffersManager.GetBuffer();
            try
            {
                if (String.Compare(devrec.DeviceModule.BaseName, "TXB16", true) == 0)
                {
                    return DecodeTX16Msg(sb, devrec, message);
                }

                throw new AuServerException(AuServerError.NOT_SUPPORTED,
                    string.Format("Unsupported module: {0}-{1}", devrec.DeviceModule.ProtocolName, devrec.DeviceModule.BaseName));
            }
            finally { BuffersManager.ReleaseBuffer(sb); }
        }//end DecodeThermostatMessage

        /// <summary>
        /// Applies one TX16 thermostat message to the device's IThermostat state and returns the
        /// text of the buffer it was given. The message is returned unchanged when the device is
        /// not a thermostat, the message is empty, its first character differs from the first
        /// address character, or the parse fails.
        /// </summary>
        public static string DecodeTX16Msg(IPooledBuffer sb, AbstractDevice devrec, string message)
        {
            if(!(devrec is IThermostat) || message.Length == 0 ||
                !devrec.Address[0].Equals(message[0]))
            {
                return message;
            }

            IThermostat tx16 = devrec as IThermostat; 

            X10CommandStruct cmdstruc = new X10CommandStruct();
            if (INVALIDCOMMAND == X10Controller.ParseX10Command(devrec, message, ref cmdstruc, false))
            {
                return message;
            }

            // Dispatch is on the parsed unit index: 3, 4 and 5 are button groups that select set
            // points or modes, and 10..15 carry temperature values. Other units change nothing.
            if (cmdstruc.unitIdx == 3) //function function buttons
            {
                switch (cmdstruc.function)
                {
                    case X10Constants.X10Functions.PDIM11:
                    case X10Constants.X10Functions.PDIM12:
                    case X10Constants.X10Functions.PDIM13:
                    case X10Constants.X10Functions.PDIM14:
                        tx16.SetPointToChange = EHvacSetPoint.DELTA_SP;
                        break;
                }//end switch             
            } //end if (cmdstruc.unitIdx == 3)
            else if (cmdstruc.unitIdx == 4) //setpoint buttons
            {
                switch (cmdstruc.function)
                {
                    case X10Constants.X10Functions.PDIM1:
                        tx16.SetPointToChange = EHvacSetPoint.CURRENT_TEMP;
                        break;
                    case X10Constants.X10Functions.PDIM2:
                        tx16.SetPointToChange = EHvacSetPoint.CURRENT_SP;
                        break;
                    case X10Constants.X10Functions.PDIM6:
                        tx16.SetPointToChange = EHvacSetPoint.DELTA_SP;
                        break;
                    case X10Constants.X10Functions.PDIM8:
                        tx16.SetPointToChange = EHvacSetPoint.HEAT_SP;
                        break;
                    case X10Constants.X10Functions.PDIM9:
                        tx16.SetPointToChange = EHvacSetPoint.COOL_SP;
                        break;
                }//end switch
            } //end else if (cmdstruc.unitIdx == 4)
            else if (cmdstruc.unitIdx == 5) //system buttons
            {
                switch (cmdstruc.function)
                {
                    // With PDIM_1 the preset level (percent) carries a sub-code. Codes 1..6 set
                    // HVAC or fan mode, and codes 9, 10, 12 and 13 select the set point. Codes 7
                    // and 8 are only printed to the console.
                    case X10Constants.X10Functions.PDIM_1:
                        switch (cmdstruc.percent)
                        {
                            case 1: tx16.HvacMode = EHvacMode.OFF; break;
                            case 2: tx16.HvacMode = EHvacMode.COOL; break;
                            case 3: tx16.HvacMode = EHvacMode.HEAT; break;
                            case 4: tx16.HvacMode = EHvacMode.AUTO; break;
                            case 5: tx16.FanMode = EFanMode.ON; break;
                            case 6: tx16.FanMode = EFanMode.AUTO; break;
                            case 9: tx16.SetPointToChange = EHvacSetPoint.CURRENT_TEMP; break;
                            case 10: tx16.SetPointToChange = EHvacSetPoint.CURRENT_SP; break;
                            case 12: tx16.SetPointToChange = EHvacSetPoint.HEAT_SP; break;
                            case 13: tx16.SetPointToChange = EHvacSetPoint.COOL_SP; break;
                            case 7: Console.WriteLine("SETPOINT ON"); break;
                            case 8: Console.WriteLine("SETPOINT OFF"); break;
                        }//end inner switch
                        break;
                    // PDIM_2 sub-codes are only printed to the console and leave the thermostat
                    // state unchanged.
                    case X10Constants.X10Functions.PDIM_2:
                        switch (cmdstruc.percent)
                        {
                            case 0x01: Console.WriteLine("UNIT ON"); break;
                            case 0x02: Console.WriteLine("UNIT OFF"); break;
                            case 0x03: Console.WriteLine("PRESET ON"); break;
                            case 0x04: Console.WriteLine("PRESET OFF"); break;
                            case 0x05: Console.WriteLine("ACK ON"); break;
                            case 0x06: Console.WriteLine("ACK OFF"); break;
                            case 0x07: Console.WriteLine("ECHO ON"); break;//echo on suppresses 6-cmd function msgs
                            case 0x08: Console.WriteLine("ECHO OFF"); break;
                            case 0x09: Console.WriteLine("SAFE ON"); break;
                            case 0x0A: Console.WriteLine("SAFE OFF"); break;
                            case 0x0B: Console.WriteLine("AUTO ON"); break;
                            case 0x0C: Console.WriteLine("AUTO OFF"); break;
                            case 0x0D: Console.WriteLine("TABLE P"); break;
                            case 0x0E: Console.WriteLine("TABLE B"); break;
                            case 0x0F: Console.WriteLine("TABLE L"); break;
                            case 0x10: Console.WriteLine("TEST ON"); break; //test mode sends 9-cmd status msgs
                        }//end switch
                        break;
                    // The plain PDIM functions repeat the PDIM_1 sub-code mapping one for one:
                    // PDIM1..PDIM4 set OFF, COOL, HEAT and AUTO, PDIM5 and PDIM6 set fan ON and
                    // AUTO, and PDIM9, 10, 12 and 13 select set points.
                    case X10Constants.X10Functions.PDIM1:
                        tx16.HvacMode = EHvacMode.OFF; break;
                    case X10Constants.X10Functions.PDIM2:
                        tx16.HvacMode = EHvacMode.COOL; break;
                    case X10Constants.X10Functions.PDIM3:
                        tx16.HvacMode = EHvacMode.HEAT; break;
                    case X10Constants.X10Functions.PDIM4:
                        tx16.HvacMode = EHvacMode.AUTO; break;
                    case X10Constants.X10Functions.PDIM5:
                        tx16.FanMode = EFanMode.ON; break;
                    case X10Constants.X10Functions.PDIM6:
                        tx16.FanMode = EFanMode.AUTO; break;
                    case X10Constants.X10Functions.PDIM9:
                        tx16.SetPointToChange = EHvacSetPoint.CURRENT_TEMP; break;
                    case X10Constants.X10Functions.PDIM10:
                        tx16.SetPointToChange = EHvacSetPoint.CURRENT_SP; break;
                    case X10Constants.X10Functions.PDIM12:
                        tx16.SetPointToChange = EHvacSetPoint.HEAT_SP; break;
                    case X10Constants.X10Functions.PDIM13:
                        tx16.SetPointToChange = EHvacSetPoint.COOL_SP; break;
                }//end outer switch
            } //end else if (cmdstruc.unitIdx == 5)
            else if (cmdstruc.unitIdx >= 10 && cmdstruc.unitIdx <= 15)
            //temp msg
            {
                // Each unit index 10..15 covers a block of 32 values starting at (unitIdx - 10) *
                // 32, and the function picks the offset inside it. Example: unit index 12 with
                // function value 20 gives 64 - 60 + 11 = 15. Another: unit 10 with PDIM_1 at
                // percent 3 gives 0 - 59 + 3 = -56.
                int fval = (cmdstruc.unitIdx - 10) * 32;
                bool bok = true;
                if (cmdstruc.function == X10Constants.X10Functions.PDIM_1)
                {
                    fval += -59 + cmdstruc.percent;
                }
                else if (cmdstruc.function == X10Constants.X10Functions.PDIM_2)
                {
                    fval += -43 + cmdstruc.percent;
                }
                else if ((short)cmdstruc.function >= 9 &&
                    (short)cmdstruc.function <= 40)
                {
                    fval += -60 + (short)cmdstruc.function - 9;
                }
                else
                    bok = false;

                // Any other function leaves the temperature alone.
                if (bok)
                    tx16.SetTempValue(fval);
            }//end else if temp msg

            return sb.ToString();
        }

        /// <summary>
        /// Reads a '|'-separated list of commands from a module parameter. A missing parameter
        /// yields one empty string, which QueryX10Thermostat skips.
        /// </summary>
        static string[] ThermostatCommands(AbstractDevice devrec, string param)
        {
           return ((IParamsHolder)devrec.DeviceModule).GetParamStr(param, string.Empty).Split('|');
        }

        public static string[] ThermostatInitCommands(AbstractDevice devrec)
        {
            return ThermostatCommands(devrec, "INITCOMMANDS");
        }

        public static string[] ThermostatQueryCommands(AbstractDevice devrec)
        {
            return ThermostatCommands(devrec, "QUERYCOMMANDS");
        }

        /// <summary>
        /// Sends each non-empty command to the driver in order, with 1 as the last SendCommand
        /// argument. A failure is logged and the loop continues, so one bad command does not stop
        /// the rest. The same thermostat and X10PDIM checks as TranslateToThermoCommand apply.
        /// </summary>
        public static void QueryX10Thermostat(AbstractAdapterDriver driver, AbstractDevice devrec, string[] sCommands, int debugLevel)
        {
            if (devrec.DeviceModule.ModuleClass != EModuleClass.THERMOSTAT ||
                String.Compare(devrec.DProtocol, "X10PDIM", true) != 0)
            {
                throw new AuServerException(AuServerError.NOT_SUPPORTED, 
                    "QueryThermostat is not supported for module: " + devrec.DeviceModule.BaseName);
            }
            
            foreach(string cmd in sCommands)
            {
                if (cmd.Length > 0)
                {
                    try
                    {
                        if (debugLevel >= (int)ESrvDebugLevel.TRACE)
                        {
                            SrvUtil.mServer.LogDebug("Thermo query command: " + devrec.Address + " " + cmd);
                        }
                        driver.SendCommand(devrec, cmd, 1);
                    }
                    catch (Exception e)
                    {
                        SrvUtil.mServer.LogException(e);
                    }
                }//end if
            }//end foreach
        }

        public static void QueryThermostat(AbstractDevice devrec)
        {
            // Nothing to do here - getting device status info from devrec
        }

        #endregion THERMO SPECIFIC

        
        /// <summary>
        /// Empties the address list. Any command that arrives before a new address then finds no
        /// flagged units and no valid house.
        /// </summary>
        private static void ResetUnits()
        {
           _lastAddressedHouse = '@';
           _lastAddressedUnit = 0;
           Array.Clear(_lastAddressedDC, 0, _lastAddressedDC.Length);
        }

        /// <summary>
        /// Parses an address such as "b12" into house 'B' and unit 12 and flags
        /// _lastAddressedDC[11]. An empty string, a missing or non-numeric unit, or a unit outside
        /// 1..16 throws inside the try and is logged. In that case the earlier steps, including a
        /// reset and the new house, have already taken effect.
        /// </summary>
        public static void AcceptX10Address(AbstractAdapterDriver driver, string hcdc)
        {
            try
            {
                char house = hcdc.ToUpper()[0];
                byte unit = System.Convert.ToByte(hcdc.Remove(0, 1));

                // Consecutive addresses on one house build up a list. An address that follows a
                // command, or one for a different house, starts over.
                if (_lastRcv == ELastReceived.COMMNAD || _lastAddressedHouse != house)
                {//could be the start of a new list
                    ResetUnits();
                    _lastAddressedHouse = house;
                }

                _lastAddressedUnit = unit;
                _lastAddressedDC[unit-1] = true;
            }
            catch (Exception x)
            {
                SrvUtil.mServer.LogException("Error decoding X10 address.", x);
            }

            // Set outside the try, so even a malformed address counts as the last message
            // received.
            _lastRcv = ELastReceived.ADDRESS;
        } //end AcceptX10Address

        /// <summary>
        /// Looks up a device registered under the bare house letter (for example "C"), which is how
        /// thermostat messages are routed. The device is null when none exists or the house is not
        /// A..P.
        /// </summary>
        public static void AcceptX10Command(AbstractAdapterDriver driver, string command, int levelChange)
        {
            AbstractDevice devrec = null;
            //AnyUnitOff and AnyLightsOn of All Lights Off are not reported with
            //address message. Try to find device for the Last house code.
            if (_lastAddressedHouse >= 'A' && _lastAddressedHouse <= 'P')
            {
                devrec = SrvUtil.mServer.GetDeviceByAddres(driver, _lastAddressedHouse.ToString());
            }
            AcceptX10Command(driver, devrec, command, levelChange);
        }

        /// <summary>
        /// Applies a command to the devices chosen by the current address state.
        /// </summary>
        private static void AcceptX10Command(
            AbstractAdapterDriver driver, AbstractDevice devrec, string command, int levelChange)
        {
            // Marked first, so the next address message starts a new unit list. The list is not
            // cleared here, so a further command with no new address acts on the same units.
            _lastRcv = ELastReceived.COMMNAD;

            // String.Split always returns at least one element, so cmdParts[0] is safe. For ON,
            // cmdParts[1] may carry a level.
            string[] cmdParts = command.ToUpper().Split(' ');

            //pdim thermostat command
            if (devrec != null && devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
            {
                // Rebuilds a message in the thermostat format from the stored address and the
                // first command word. Example: house 'A', unit 5 and "PDIM3" give "A5 PDIM3". The
                // decoded text is discarded, because only the thermostat state changes matter, and
                // an exception for an unsupported module reaches the caller.
                string msg = string.Format("{0}{1} {2}", _lastAddressedHouse.ToString(), _lastAddressedUnit.ToString(), cmdParts[0]);
                DecodeThermostatMessage(devrec, msg);
                return;
            }

            switch (cmdParts[0])
            {
                case "ALLLIGHTSON":
                case "ALLLIGHTSOFF":
                case "ALLUNITSOFF":
                    // The house-wide commands ignore the unit flags. They act on every device of
                    // this driver whose address starts with the last house letter, whose module is
                    // a switch module and whose protocol starts with "X10".
                    IEnumerator<AbstractDevice> all_devs = SrvUtil.mServer.GetDevicesEnumerator(driver);
                    while (all_devs.MoveNext())
                    { //All Lights On; All Lights Off; Off
                        AbstractDevice devrec_a = all_devs.Current;
                        if (devrec_a.Address[0] == _lastAddressedHouse &&
                            devrec_a.DeviceModule.IsSwitchModule && devrec_a.DProtocol.StartsWith("X10"))
                        {
                            switch (cmdParts[0])
                            {
                                case "ALLLIGHTSON" :
                                    // A level of 100 marks fully on and -1 marks off, the same
                                    // values the per-unit commands below use.
                                    devrec_a.Level = 100; break;
                                case "ALLLIGHTSOFF" :
                                case "ALLUNITSOFF" :
                                    devrec_a.Level = -1; break;
                            }//end mid-switch
                        }//end if
                    }//end while
                    // Only ALLUNITSOFF clears the address list. After the two lights commands the
                    // previously flagged units stay selected.
                    if (String.Compare(cmdParts[0], "ALLUNITSOFF", true) == 0)
                    {
                        ResetUnits();
                    }
                    return; 
            }//end switch

            //- All of the commands cause a change on only the devices that have been specifically adressed.
            // Except AnyLightsOn and AnyUnitsOff commands
            // I cannot think of a good way to programmatically differentiate between a 
            // AnyUnitOff command and an Off command. They both toggle a unit that is Off to be On.
            for (int unit = _lastAddressedDC.Length; unit > 0; unit--)
            {
                // Walks units 16 down to 1 and looks up each flagged one by house letter plus unit
                // number, such as "A12". Flagged units with no registered device are skipped.
                if (_lastAddressedDC[unit - 1] == true)
                {
                    devrec = SrvUtil.mServer.GetDeviceByAddres(driver, _lastAddressedHouse.ToString() + unit.ToString());
                    if (devrec != null)
                    {
                        int curLevel = devrec.Level;
                        switch (cmdParts[0])
                        {
                            case "ON":
                                int lvl;
                                // "ON 50" sets level 50 with no clamping. Plain "ON", or an
                                // argument that is not a number, sets 100.
                                if (cmdParts.Length > 1 && cmdParts[1].Length > 0 && int.TryParse(cmdParts[1], out lvl))
                                    devrec.Level = lvl;
                                else
                                    devrec.Level = 100;
                                break;

                            case "STATUSON":
                                devrec.Level = 100;
                                break;

                            case "OFF":
                            case "STATUSOFF":
                                devrec.Level = -1;
                                break;

                            case "BRIGHT":
                                // Bright adds levelChange and caps at 100. Example: 90 + 20 gives
                                // 110, which is capped to 100. From the off level -1, a change of
                                // 6 gives 5.
                                curLevel += levelChange;
                                if (curLevel > 100)
                                {
                                    curLevel = 100;
                                }
                                devrec.Level = curLevel;
                                break;

                            case "DIM":
                                // Dim floors at 0 rather than -1, so dimming never marks a device
                                // off. Example: 10 - 20 gives 0. Command words not listed leave
                                // the level unchanged.
                                curLevel -= levelChange;
                                if (curLevel < 0)
                                {
                                    curLevel = 0;
                                }
                                devrec.Level = curLevel;
                                break;
                        }
                    }
                }
            }
        }//end AcceptX10Command
        
        /// <summary>
        /// Converts the first length bytes to a bit string, logs it at verbose level and decodes it
        /// with spaces removed.
        /// </summary>
        public static void AcceptX10Extended(AbstractAdapterDriver driver, byte[] data, int length)
        {
            string sBinaryBits = SrvUtil.ByteArrayToBinaryString(data,0,length);
            if (SrvUtil.mServer.DebugLevel >= (int)ESrvDebugLevel.VERBOSE)
                SrvUtil.mServer.LogDebug(string.Format("X10 extended message bits: {0}", sBinaryBits));

            AnalyzeExtendedMsg(sBinaryBits.Replace(" ", string.Empty));
        }
        
        private static void AnalyzeExtendedMsg(string binaryMsg)
        {
            // The decoded fields are only reported through the verbose debug log at the end.
            X10CommandStruct cmdstruc = new X10CommandStruct();
            // binentry is shared by reference with every GetByteFromBinStr call, so fields must be
            // read in this exact order: house (4), function (5, shifted right one so its last bit
            // is dropped), unit (4), then any data.
            int binentry = 4;
            
            // Pull house code and convert to mServer standard value
            cmdstruc.houseIdx = GetHouseIndexFromByte(GetByteFromBinStr(binaryMsg, ref binentry, 4));
            // Pull function code; convert to mServer standard functions
            X10Constants.FnValues ii = (X10Constants.FnValues)(byte)(GetByteFromBinStr(binaryMsg, ref binentry, 5) >> 1);
            // Pull unit code and convert to mServer standard value
            cmdstruc.unitIdx = GetUnitIndexFromByte(GetByteFromBinStr(binaryMsg, ref binentry, 4));
            
            // Process message based on function code
            switch ((X10Constants.FnValues)ii)
            {
                case X10Constants.FnValues.ExtCode:							// 0x00
                    cmdstruc.function = X10Constants.X10Functions.EXTCODE;
                    // ExtCode carries two 8-bit fields, data first and command second.
                    cmdstruc.extData = GetByteFromBinStr(binaryMsg, ref binentry, 8); // data byte
                    cmdstruc.extCode = GetByteFromBinStr(binaryMsg, ref binentry, 8); // command byte
                    break;
                case X10Constants.FnValues.ExtendedDataXfer:				// 0x07
                    cmdstruc.function = X10Constants.X10Functions.EXTDATAXFER;
                    // The length byte sets the array size. The loop stops early if the string runs
                    // out, and any remaining entries stay zero.
                    byte nData = GetByteFromBinStr(binaryMsg, ref binentry, 8);// data field length
                    cmdstruc.extDataXfer = new byte[nData];
                    for (int i = 0; i < nData && binentry < binaryMsg.Length; i++)
                    {
                        cmdstruc.extDataXfer[i] = GetByteFromBinStr(binaryMsg, ref binentry, 8); // PDIM data ?X
                    }
                    break;
                default:
                    cmdstruc.function = X10Constants.X10Functions.UNDEFINED;
                    break;				//OOPS I didn't recognize the message
            }
            if (SrvUtil.mServer.DebugLevel >= (int)ESrvDebugLevel.VERBOSE)
                SrvUtil.mServer.LogDebug(string.Format("X10 extended message - {0}", cmdstruc));
        }//end AnalyzeExtendedMsg
       
        /// <summary>
        /// Builds a value most-significant bit first from len characters at pos, pos+2, pos+4 and
        /// so on, leaving pos advanced by 2*len. Positions past the end read as 0. Example: "1 0 1
        /// 1" from pos 0 with len 4 reads 1,0,1,1, returns 11 and leaves pos at 8.
        /// </summary>
        static byte GetByteFromBinStr(string binStr, ref int pos, int len)
        {
            byte retVal = 0;
            while (len-- > 0)
            {
                if (pos >= 0 && pos < binStr.Length && binStr[pos] == '1')
                {
                    retVal++;
                }
                if (len > 0)
                {
                    retVal <<= 1; // If not last bit - shift byte left by one bit
                }
                pos += 2; // Skip space char and increment one bit position
            }
            return retVal;
        }//end GetByteFromBinStr

        public static byte GetHouseIndexFromByte(byte bX10Hcode)
        //Accepts byte input; Translates to value between 0-15
        {
            // 0x19 is returned when no table entry matches.
            byte byte_ret = 0x19; //invalid
            // The byte shift keeps only the low nibble and moves it into the high nibble, which is
            // where the table entries are compared. Example: 0x06 becomes 0x60.
            bX10Hcode <<= 4;
            for (int i = X10Constants.dbHouseCode.Length - 1; i >= 0; i--)
            {
                if (bX10Hcode == X10Constants.dbHouseCode[i])
                {                        
                    byte_ret = (byte)i;
                    break;
                }
            }
            return byte_ret;
        }

        public static byte GetUnitIndexFromByte(byte bX10UnitCode)
        {
            // Unlike the house lookup, the whole byte is compared unshifted. 0x11 is returned when
            // nothing matches.
            byte byte_ret = 0x11;
            for (int i = X10Constants.dbUnitCode.Length - 1; i >= 0; i--)
            {
                if (bX10UnitCode == X10Constants.dbUnitCode[i])
                {
                    byte_ret = (byte)i;
                    break;
                }
            }
            return byte_ret;
        }

        public static char GetHouseCodeFromByte(byte bX10Hcode)
        //Accepts byte input; Prints printable device address A-P
        {
            // A failed house lookup (0x19) gives 'A' + 25, which is 'Z'.
            return (char)(GetHouseIndexFromByte(bX10Hcode) + 'A');
        }

        public static int GetUnitCodeFromBytes(byte bX10Code, byte bX10Address)
        //Accepts byte input; Prints decimal device value 1-16
        {
            // Bit 0x20 of the address adds 8, bits 0x18 of the code add 0..3, and bit 0x02 adds 4,
            // giving 1..16. Example: address 0x20 and code 0x1A give 1 + 8 + 3 + 4 = 16.
            return 1 + ((bX10Address & 0x20) >> 2) + ((bX10Code & 0x18) >> 3) + ((bX10Code & 0x02) << 1);
        }

        public static string GetCommandFromByte(byte bX10Code)
        //returns ON or OFF or Brighten/Dim
        {
            // Only the exact values 0x11 and 0x19 map to bright and dim, each with a fixed step of
            // 6. Every other byte is ON when bit 0x04 is clear and OFF when it is set, so 0x05
            // gives OFF.
            if (bX10Code == 0x11)
            {
                return "BRIGHT 6";
            }
            else if (bX10Code == 0x19)
            {
                return "DIM 6";
            }
            else if ((bX10Code & 0x04) == 0)
            {
                return "ON";
            }
            else
            {
                return "OFF";
            }
        }

        public static string GetX10AddressStringFromByte(byte bX10Address)
        {
            // Defaults to 'Z' and 99, so an unmatched house or unit shows as "Z" or "99" in the
            // output.
            byte[] bAddressString = new byte[2] { 0x5A, 0x63 };
            for (int i = X10Constants.dbHouseCode.Length - 1; i >= 0; i--)
            {
                // The high nibble is matched against the house table and the low nibble against
                // the unit table, and table indexes become a letter and a 1-based number. Example:
                // house index 2 and unit index 4 give "C5".
                if ((bX10Address & 0xF0) == X10Constants.dbHouseCode[i])
                {
                    bAddressString[0] = (byte)(i + 0x41);
                    break;
                }
            }
            for (int i = X10Constants.dbUnitCode.Length - 1; i >= 0; i--)
            {
                if ((bX10Address & 0x0F) == X10Constants.dbUnitCode[i])
                {
                    bAddressString[1] = (byte)(i + 0x01);
                    break;
                }
            }
            return ((char)bAddressString[0]).ToString() + ((int)bAddressString[1]).ToString();
        } //end GetX10AddressStringFromByte

        public static string GetX10CommandStringFromByte(byte bX10Command)
        {
            // The high nibble is the house code and the low nibble the function.
            byte bHouseCode = (byte)(bX10Command & 0xF0);
            X10Constants.FnValues bFunction = (X10Constants.FnValues)(byte)(bX10Command & 0x0F);

            // This block written for PDIM TX16S support
            if (bFunction == X10Constants.FnValues.PresetDim1 || bFunction == X10Constants.FnValues.PresetDim2)
            {
                // For preset dims, the house nibble gives the level index instead of a house.
                // PresetDim2 moves it into the upper 16 entries, and the function name is the
                // X10Functions value at 0x09 + s. Example: an index of 3 under PresetDim2 becomes
                // 19, which selects function value 28 and dbPDimPercent[19].
                int s = X10Constants.dbHouseCode2Level[bHouseCode >> 4];
                if (bFunction == X10Constants.FnValues.PresetDim2)
                {
                    s += 16;
                }
                return string.Format("{0} {1}%", 
                    ((X10Constants.X10Functions)(0x09 + s)).ToString(), 
                    X10Constants.dbPDimPercent[s]);
            }

            // X10Command is a standard X10 command 
            for (int i = X10Constants.dbHouseCode.Length - 1; i >= 0; i--)
            {
                if (bHouseCode == X10Constants.dbHouseCode[i])
                {
                    char cHouse = (char)(i + 0x41);
                    return bFunction.ToString() + " (" + cHouse + ")";
                }
            }
            
            // Reached when the house nibble matches no table entry.
            return "ERROR; command byte = 0x" + SrvUtil.ByteToHexString(bX10Command);
        } //end GetX10CommandStringFromByte

    } //end class X10Module

    /// <summary>
    /// One-byte Insteon command codes.
    /// </summary>
    internal enum EInsteonCmds : byte
    {
        // Transmitted commands
        ASSIGN_TO_GRP = 0x01,   // Data byte may vary
        /// <summary>
        /// Used by the assign and delete group operations.
        /// </summary>
        DEL_FROM_GRP = 0x02,    //  Data byte may vary
        PING = 0x10,
        TURN_ON = 0x11,         // 254 Brightest
        /// <summary>
        /// The data byte is 255 or 128*N for N from 0 to 3, depending on how fast the device turns
        /// on.
        /// </summary>
        FAST_ON = 0x12,         // 255|128*N, N in {0...3} 
        TURN_OFF = 0x13,
        FAST_OFF = 0x14,
        /// <summary>
        /// BRIGHT and DIM (0x15 and 0x16) each move the level by one step.
        /// </summary>
        BRIGHT=0x15,            // One step
        DIM = 0x16,             // One step
        /// <summary>
        /// Starts and stops a manual level change on the device.
        /// </summary>
        START_MAN_CHG = 0x17,   //  Data byte may vary
        STOP_MAN_CHG = 0x18,
        // Transmitted - but can be received if requested by other powerline device
        STATUS_RQ = 0x19,       //  Data byte may vary
        /// <summary>
        /// The report carries the status as a value from 0 to 100%.
        /// </summary>
        STATUS_RPT = 0x1A,      // *Status (0 - 100%)
        // Received commands
        CURRENT_STATUS = 0x27,

        // EEPROM configuration
        SET_MSB_ADDR = 0x28,    
        /// <summary>
        /// These poke and peek codes read and write device EEPROM and internal EEPROM.
        /// </summary>
        POKE_EE = 0x29,
        POKE_EXTENDED = 0x2A,
        PEEK_EE = 0x2B,
        PEEK_INT_EE = 0x2C,
        POKE_INT_EE = 0x2D,

        // RainBird Valve Control commands
        EZRAIN_VALVE_ON = 0x40,
        /// <summary>
        /// These codes control Rain Bird valves and watering programs.
        /// </summary>
        EZRAIN_VALVE_OFF = 0x41,
        EZRAIN_PROG_ON = 0x42,
        EZRAIN_PROG_OFF = 0x43,
        EZRAIN_CONTROL = 0x44,
        EZRAIN_PROGINF_RQ = 0x45,
        /// <summary>
        /// These two reuse the values 0x41 and 0x40 of EZRAIN_VALVE_OFF and EZRAIN_VALVE_ON, so a
        /// byte read back cannot tell the pairs apart, and ToString may show either name.
        /// </summary>
        EZRAIN_PROGINF_RESP = 0x41, // 65
        EZRAIN_PROGINF_SET = 0x40   // 64

    }//end EInsteonCmds

    internal enum EPlcFunctions : byte
    {
        /// <summary>
        /// MIN_MESSAGE_ID and MAX_MESSAGE_ID share values with DOWNLOAD and RCV_INST_MSG, so they
        /// bound the 0x40..0x4F range without adding codes.
        /// </summary>
        MIN_MESSAGE_ID = 0x40,

        /// <summary>
        /// Codes in the 0x40..0x4F range, one per controller function.
        /// </summary>
        DOWNLOAD = 0x40,
        SALAD_MSG_WLEN = 0x41,
        UPLOAD = 0x42,
        SALAD_MSG_WOLEN = 0x43,
        GET_CHECKSUM = 0x44,
        EVENT_REPORT = 0x45,
        MASK = 0x46,
        SIMULATE_EVENT = 0x47,
        GET_VERSION = 0x48,
        DBG_RPT = 0x49,
        /// <summary>
        /// RCV_X10 (0x4A) reports received X10 traffic.
        /// </summary>
        RCV_X10 = 0x4A,
        RCV_INST_MSG = 0x4F,

        MAX_MESSAGE_ID = 0x4F
    }//end EPlcFunctions

    internal enum EPlmConfig : byte
    {
        /// <summary>
        /// Each value is a distinct bit, so combining them with OR gives a configuration byte that
        /// keeps every setting.
        /// </summary>
        LNKDB_USERDATA = 0x10,
        DISABLE_LED_OPN = 0x20,
        MONITOR_MODE = 0x40,
        DISABLE_AUTOLNK = 0x80
    }

    internal enum EPlmEvents : byte
    {
        /// <summary>
        /// Event codes that the modem reports.
        /// </summary>
        PLMEV_GRP = 0x01,
        PLMEV_BTN_TAP = 0x02,
        PLMEV_BTN_HELD = 0x03,
        PLMEV_BTN_RLSD = 0x04
    }//end EPlmEvents

    internal enum ESaladEvents : int
    {
        /// <summary>
        /// Values run implicitly from INIT = 0 up to LOAD_ON = 20, so inserting a member anywhere
        /// before LOAD_ON shifts every value after it. The later members use fixed values.
        /// </summary>
        INIT = 0,
        INST_RX_MYMSG,
        INST_RX_MSG,
        INST_RX_PKT,
        INST_TX_ACK,
        INST_TX_NACK,
        INST_RX_BADID,   
        INST_RX_ENROLL,
        X10_RX_MSG,
        X10_RX_XMSG,
        BTN_TAP,
        BTN_HOLD,
        BTN_REL,
        TICK,
        ALARM,
        MIDNIGHT,
        _2_AM,
        RX_COM,
        SERIAL_RX_COM,
        DAUGHTER_CARD,
        LOAD_ON,

        /// <summary>
        /// The four linking events use explicit codes 0x4C..0x4F.
        /// </summary>
        LINKING_BEGUN = 0x4C,
        LINKING_QUIT = 0x4D,
        LINKING_ENDED = 0x4E,
        UNLINKING_BEGUN = 0x4F,

        /// <summary>
        /// BUSY, FREE and UNKNOWN sit at the top of the byte range.
        /// </summary>
        BUSY = 0xFD,
        FREE = 0xFE,
        UNKNOWN = 0xFF
    } //end ESaladEvents

    internal enum EPlmFunctions : byte
    {
        /// <summary>
        /// MIN_MESSAGE_ID shares 0x50 with RCV_STD_INST.
        /// </summary>
        MIN_MESSAGE_ID = 0x50,
        /// <summary>
        /// Codes named RCV_ sit in the 0x50 block, and the send, link and configuration functions
        /// start at 0x60.
        /// </summary>
        RCV_STD_INST = 0x50,
        RCV_EXT_INST = 0x51,
        RCV_X10 = 0x52,
        LNK_COMPLETE = 0x53,
        BTN_EVENT = 0x54,
        USR_RESET = 0x55,
        LNK_RESPONSE = 0x57,

        GET_VERSION = 0x60,
        SEND_GROUP = 0x61,
        SEND_INSTEON = 0x62,
        SEND_X10 = 0x63,
        START_LINKING = 0x64,
        CANCEL_LINKING = 0x65,
        SET_DEVICE = 0x66,
        PLM_RESET = 0x67,
        ACK_RESPONSE = 0x68,
        GET_FIRST_LINK = 0x69,
        GET_NEXT_LINK = 0x6A,
        SET_CONFIG = 0x6B,
        GET_LINK_DATA = 0x6C,
        LED_ON = 0x6D,
        LED_OFF = 0x6E,
        MANAGE_LINK = 0x6F,
        SET_INST_NAK = 0x70,
        SET_INST_ACK = 0x71,
        RF_SLEEP = 0x72,
        GET_CFG = 0x73,
        MAX_MESSAGE_ID = 0x6F
    }//end EPlmFunctions

    internal enum EPlmLinkCtlFlags : byte
    {
        /// <summary>
        /// Flag values passed with link management requests.
        /// </summary>
        QUEREY_EXISTENCE = 0x00,
        UPDATE_ADD_LINK = 0x20,
        ADD_MASTER_LINK = 0x40,
        ADD_SLAVE_LINK = 0x41,
        DELETE_LINK =  0x80
    }//end EPlmLinkCtlFlags

    internal enum EPlxType
    {
        /// <summary>
        /// Selects which kind of powerline controller a driver talks to.
        /// </summary>
        PLC = 0,  //PLC is used Insteon to X10 translator
        PLM = 1   //PLM is used with Insteon protocol
    }//end EPlxType

    /// <summary>
    /// Interface to send and receive onformation to and from Powerline Controller Device
    /// </summary>
    internal interface IPlxDeviceDriver : IDisposable
    {
        #region  Properties

        /// <summary>
        /// Lets the caller read or switch which controller kind the driver talks to.
        /// </summary>
        bool IsPLM 
        { 
            get; set; 
        }

        /// <summary>
        /// Reports whether the driver currently has its port open.
        /// </summary>
        bool IsConnected { get; }

        #endregion

        #region  Methods

        /// <summary>
        /// Status checks for the current port or for a named port.
        /// </summary>
        EPortStatus PortStatus();
        EPortStatus PortStatus(string port);
        /// <summary>
        /// Opens the current port or a named port. The result tells whether the connection
        /// succeeded.
        /// </summary>
        bool Connect();
        bool Connect(string port);
        void Disconnect();
        /// <summary>
        /// Sends raw bytes to the controller. The result tells whether the write succeeded.
        /// </summary>
        bool Write(byte[] bytes2Write);
        #endregion

        #region  Events
        /// <summary>
        /// Raised with the raw bytes of each packet the controller sends back.
        /// </summary>
        event PacketReceivedDelegate OnPacketReceived;
        #endregion
    } //end interface IPlxDeviceDriver

    /// <summary>
    /// Carries one packet as a byte array.
    /// </summary>
    internal delegate void PacketReceivedDelegate(byte[] data);
} //end namespace

/// <summary>
/// Three command tables keyed by name, two for the modem and one for the controller. Static fields
/// declared without an initializer are null until something assigns them.
/// </summary>
internal class InsteonCommandTables
{
    internal static Dictionary<string, int> PlmCmd1;
    internal static Dictionary<string, int> PlmCmd2;
    internal static Dictionary<string, int> PlcCmd;
}
