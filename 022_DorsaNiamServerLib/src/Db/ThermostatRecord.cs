/*
 * Models a thermostat device, caching its temperatures, set points, modes and states, and sending
 * text commands such as "GET SPH" or "SETMODE HEAT" through the adapter driver. Several records
 * can share one Address and DProtocol. Each property setter therefore copies the new value into
 * every matching thermostat in the server's device list, then announces the change as a device
 * event. Unknown values hold sentinels: -999 for temperatures and -1 for enums. Reading an unknown
 * value starts a background query on the thread pool. Queries are also sent when forced or after
 * 60 seconds. Replies are expected to come back through the setters.
 */
using System;
using System.Collections.Generic;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;
using System.Threading;

namespace DorsaNia.mServer.Lib.Db
{
	internal class ThermostatRecord : AbstractDevice, IThermostat
	{
		#region AbstractDevice Members

		public override string PluginName
		{
			get { return "Generic Thermostat Device";}
		}
		#endregion
        /// <summary>
        /// Set point chosen by SetPointToChange and used by SetTempValue(double); -1 means none
        /// chosen.
        /// </summary>
        private EHvacSetPoint _setPoint2Chg;
        /// <summary>
        /// Temperature slots indexed by EHvacSetPoint. Slot 0 is the current temperature, 1 the
        /// heat set point and 2 the cool set point. -999 means not yet known.
        /// </summary>
        private double[] _setPoints;
        private ETemperatureScale _tempScale;
        private EHvacMode _sysMode;
        private EHvacState _hvacState;
        private EFanMode _fanMode;
        private EFanState _fanState;
        private EHvacSetPointStatus _spMode;
        /// <summary>
        /// Tick when the last query began, or when the record was created; CheckIfNeedToQuery
        /// measures the 60-second interval from it.
        /// </summary>
        private long _lastChgTick;
        /// <summary>
        /// True while a query runs on the thread pool. It stops a second query from being queued.
        /// </summary>
        private bool _queryActive;
        /// <summary>
        /// Set before the query is queued so AsyncQueryThermostat re-reads every value, not only
        /// the unknown ones. Both flags are cleared when the query ends.
        /// </summary>
        private bool _forceQuery;

		#region Constructor - Destructor
        public ThermostatRecord(AbstractAdapterDriver driver, IKnownModule module)
            : base(driver, module)
        {
            _lastChgTick = ApiUtil.ElapsedMilliseconds;
            _queryActive = false;
            _setPoints = new double[5];
            for (int i = 0; i < _setPoints.Length; i++)
                _setPoints[i] = -999;
            _setPoint2Chg = (EHvacSetPoint)(-1);
            _tempScale = 0;
            // Mode enums start at -1 so their getters start a query. _fanState, _hvacState and
            // _spMode start at 0, so their getters do not.
            _sysMode = (EHvacMode)(-1);
            _fanMode = (EFanMode)(-1);
            _spMode = 0;
            _fanState = 0;
            _hvacState = 0;
        }

		#endregion

        #region Module Options
        /// <summary>
        /// Only the first character of the first '|'-separated token is used: 'F' or 'C', in either
        /// case, sets the scale. Any other option string leaves the scale unchanged.
        /// </summary>
        public override string Options
        {
            set
            {
                base.Options = value;
                string[] strTokens = value.Split('|');
                if (strTokens.Length > 0 && strTokens[0].Length > 0)
                {
                    switch (char.ToUpper(strTokens[0][0]))
                    {
                        case 'F':
                            _tempScale = ETemperatureScale.Fahrenheit;
                            break;
                        case 'C':
                            _tempScale = ETemperatureScale.Centigrade;
                            break;
                    }
                }
            }
        }
#endregion

        #region IThermostat Members
 
        public void Refresh()
        {
            CheckIfNeedToQuery(true);
        }

        /// <summary>
        /// Queues a query when forced or when at least 60000 ms have passed since _lastChgTick, and
        /// only if none is active. Example: a call 45 s after the last query with forceQuery false
        /// does nothing.
        /// </summary>
        private void CheckIfNeedToQuery(bool forceQuery)
        {
            long elapsed = ApiUtil.ElapsedMilliseconds - _lastChgTick;
            if (elapsed >= 60000L || forceQuery)
            {
                // Perform an asynch query
                if (!_queryActive)
                {
                    _forceQuery = forceQuery;
                    ThreadPool.QueueUserWorkItem(AsyncQueryThermostat);
                }
            }
         }

        /// <summary>
        /// Restarts the 60-second interval at the start of the query. If the driver is not loaded,
        /// it returns without sending anything.
        /// </summary>
        private void AsyncQueryThermostat(object state)
        {
            if (_queryActive)
                return;
            try
            {
                _queryActive = true;
                _lastChgTick = ApiUtil.ElapsedMilliseconds;
                AbstractAdapterDriver drv = mServerManager._getAdapter(Adapter);
                if (!drv.IsLoaded)
                    return;
                // Ask all questions
                if (_forceQuery || HeatSpTemp == -999)
                    drv.SendCommand(this, "GET SPH", 1);
                if (_forceQuery || HvacMode == (EHvacMode)(-1))
                    drv.SendCommand(this, "GET MODE", 1);
                if (_forceQuery || CoolSpTemp == -999)
                    drv.SendCommand(this, "GET SPC", 1);
                if (_forceQuery || FanMode == (EFanMode)(-1))
                    drv.SendCommand(this, "GET FAN", 1);
                if (_forceQuery || CurrentTemp == -999)
                    drv.SendCommand(this, "GET TEMP", 1);
                // A "GET SP" query without force is sent only when CurrentSp resolves to
                // CURRENT_SP, which happens for X10 protocols, and that slot is still -999.
                if (_forceQuery || (CurrentSp == EHvacSetPoint.CURRENT_SP && GetTempValue(CurrentSp) == -999))
                    drv.SendCommand(this, "GET SP", 1);
            }
            catch (Exception ex) { mServerManager.LogEx(ex); }
            finally { _queryActive = _forceQuery = false; }
        }

        /// <summary>
        /// Renders an unknown temperature as "??" and starts an unforced query. Known values use
        /// the "##" format, which rounds to a whole number, e.g. 71.6 gives "72".
        /// </summary>
        private string TempToString(double temp)
        {
            if (temp == -999)
            {
                CheckIfNeedToQuery(false);
                return "??";
            }
            return temp.ToString("##");
        }
        // The current status
        public override string CurrentStatus
        {
            get
            {
                // Ten '|'-separated fields: the first letter of the scale name, the current
                // temperature, the active set point, the heat and cool set points, then mode, fan
                // mode, HVAC state, fan state and set point status. Reading this status can queue
                // a query for unknown values.
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5:G}|{6:G}|{7:G}|{8:G}|{9:G}",
                    _tempScale.ToString()[0],
                    TempToString(CurrentTemp),
                    TempToString(GetTempValue(CurrentSp)),
                    TempToString(HeatSpTemp),
                    TempToString(CoolSpTemp),
                    HvacMode,
                    FanMode,
                    HvacState,
                    FanState,
                    SpStatus
                    );
            }
        }

        /// <summary>
        /// Applies the value to the set point chosen earlier, then clears the choice, so each
        /// SetPointToChange assignment serves one value. With no choice made, the -1 index throws
        /// inside the catch and nothing changes.
        /// </summary>
        public void SetTempValue(double newTemp)
        {
            SetTempValue(_setPoint2Chg, newTemp);
            _setPoint2Chg = (EHvacSetPoint)(-1);
        }

        /// <summary>
        /// Nothing happens when the stored value already equals newTemp. Any exception, including
        /// an out-of-range set point, is swallowed.
        /// </summary>
        public void SetTempValue(EHvacSetPoint sp, double newTemp)
        {
            try
            {
                if (_setPoints[(int)sp] != newTemp)
                {
                    switch (sp)
                    {
                        case EHvacSetPoint.HEAT_SP:
                            HeatSpTemp = newTemp;
                            break;
                        case EHvacSetPoint.COOL_SP:
                            CoolSpTemp = newTemp;
                            break;
                        case EHvacSetPoint.CURRENT_TEMP:
                            CurrentTemp = newTemp;
                            break;
                        // Set points other than heat, cool and current temperature skip the
                        // property setters. They are written straight into every matching record,
                        // and "SPCHANGE" is always announced, with no significance check.
                        default:
                            {
                                IEnumerator<AbstractDevice>  iterator = mServerManager._getDevicesEnumerator();
                                while (iterator.MoveNext())
                                {
                                    AbstractDevice de = iterator.Current;
                                    if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                                    {
                                        // Found the thermostat
                                        (de as ThermostatRecord)._setPoints[(int)sp] = newTemp;
                                    }
                                }
                                AnnounceChange("SPCHANGE", newTemp.ToString("##"));
                            }
                            break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Increments Level before the event is raised for each announced change.
        /// </summary>
        private void AnnounceChange(string prop, string val)
        {
            Level++;
            DeviceChangeEvent evt = new DeviceChangeEvent(prop, val);
            DeviceCommandReceived(evt);
        }

        /// <summary>
        /// Returns at once; the commands are sent on a thread-pool thread.
        /// </summary>
        public void SetAll(IThermostatSettings setting)
        {
            ThreadPool.QueueUserWorkItem(AsynchSetAll, setting);
        }

        /// <summary>
        /// Runs the steps in order. Each changed set point is written after switching to its own
        /// mode. Next comes any requested mode, then, if no mode was requested, the original mode
        /// is restored. The fan mode follows. Finally, any value whose cache still differs from the
        /// request is queried again. Errors are swallowed.
        /// </summary>
        private void AsynchSetAll(object state)
        {
            if (state == null)
                return;
            try
            {
                IThermostatSettings newMode = state as IThermostatSettings;
                bool modeChanged = false;
                bool fanChanged = false;
                bool heatChanged = false;
                bool coolChanged = false;
                EHvacMode origMode = HvacMode;
                // Set points are compared after truncation to int, so a request of 70.4 against a
                // cached 70 sends nothing.
                if (newMode.HeatSp != -999 && (int)newMode.HeatSp != (int)HeatSpTemp)
                {
                    // Change to HEAT mode first
                    AdapterDriver.SendCommand(this, "SETMODE HEAT", 1);
                    HvacMode = EHvacMode.HEAT;
                    modeChanged = true;
                    // Change the Heat SetPoint
                    AdapterDriver.SendCommand(this, "SETSPH " + newMode.HeatSp, 1);
                    heatChanged = true;
                }
                if (newMode.CoolSp != -999 && (int)newMode.CoolSp != (int)CoolSpTemp)
                {
                    // Change to COOL mode first
                    AdapterDriver.SendCommand(this, "SETMODE COOL", 1);
                    HvacMode = EHvacMode.COOL;
                    modeChanged = true;
                    // Change the Cool SetPoint
                    AdapterDriver.SendCommand(this, "SETSPC " + newMode.CoolSp, 1);
                    coolChanged = true;
                }
                if (newMode.HvacMode != (EHvacMode)(-1) && newMode.HvacMode != HvacMode)
                {
                    // Change to the new mode
                    AdapterDriver.SendCommand(this, "SETMODE " + newMode.HvacMode, 1);
                    modeChanged = true;
                }
                // Example: the mode is COOL and only the heat set point changes from 68 to 70.
                // This sends "SETMODE HEAT", "SETSPH 70" and then "SETMODE COOL".
                if (newMode.HvacMode == (EHvacMode)(-1) && modeChanged && origMode != (EHvacMode)(-1) && origMode != HvacMode)
                {
                    // Restore the mode that was active before the setpoint changes
                    AdapterDriver.SendCommand(this, "SETMODE " + origMode, 1);
                    HvacMode = origMode;
                }
                if (newMode.FanMode != (EFanMode)(-1) && newMode.FanMode != FanMode)
                {
                    // Change to the new mode
                    AdapterDriver.SendCommand(this, "SETFAN " + newMode.FanMode, 1);
                    fanChanged = true;
                }
                // SETSPH does not update the cache, so when no reply has arrived yet the cached
                // value still differs and the device is asked for it.
                if (heatChanged && (int)newMode.HeatSp != (int)HeatSpTemp)
                {
                    AdapterDriver.SendCommand(this, "GET SPH", 1);
                }
                if (coolChanged && (int)newMode.CoolSp != (int)CoolSpTemp)
                {
                    AdapterDriver.SendCommand(this, "GET SPC", 1);
                }
                // An explicitly requested mode is sent but not cached, so this usually asks the
                // device to confirm it.
                if (modeChanged && newMode.HvacMode != HvacMode)
                {
                    AdapterDriver.SendCommand(this, "GET MODE", 1);
                }
                if (fanChanged && newMode.FanMode != FanMode)
                {
                    AdapterDriver.SendCommand(this, "GET FAN", 1);
                }
            }
            catch
            {
            }
        }

        public EHvacMode HvacMode
        {
            get
            {
                if (-1 == (int)_sysMode)
                    CheckIfNeedToQuery(false);
                return _sysMode;
            }
            set
            {
                if (_sysMode != value)
                {
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._sysMode = value;
                        }
                    }
                    AnnounceChange("HVACMODE", value.ToString());
                }
            }
        }

        /// <summary>
        /// Returns -999 for a set point outside the array instead of throwing.
        /// </summary>
        public double GetTempValue(EHvacSetPoint sp)
        {
            try
            {
                return _setPoints[(int)sp];
            }
            catch { }
            return -999;
        }

        /// <summary>
        /// Compares values after rounding each to a whole number, with halves rounded away from
        /// zero. Example: 21.4 and 21.6 become 21 and 22, which is significant. 21.6 and 22.4 both
        /// become 22, which is not.
        /// </summary>
        private bool SignificantDiff(double temp1, double temp2)
        {
            double diff = Math.Abs(Math.Round(temp1, 0, MidpointRounding.AwayFromZero) - Math.Round(temp2, 0, MidpointRounding.AwayFromZero));
            return diff > 0.1;
        }

        public double CurrentTemp
        {
            get
            {
                return GetTempValue(EHvacSetPoint.CURRENT_TEMP);
            }
            set
            {
                // Every change is stored in all matching records, but "TEMPVAL" is announced only
                // when the rounded value changes.
                if (_setPoints[0] != value)
                {
                    bool significant = SignificantDiff(_setPoints[0], value);
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._setPoints[0] = value;
                        }
                    }
                    if (significant)
                        AnnounceChange("TEMPVAL", value.ToString("##"));
                }
            }
        }

        public double HeatSpTemp
        {
            get
            {
                return GetTempValue(EHvacSetPoint.HEAT_SP);
            }
            set
            {
                if (_setPoints[1] != value)
                {
                    // A change to the heat set point also sets the scale of every matching record.
                    // 40 or above means Fahrenheit, so 68 gives Fahrenheit and 21 gives
                    // Centigrade. The cool setter uses 44 as its threshold.
                    bool significant = SignificantDiff(_setPoints[1], value);
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._tempScale = (value >= 40 ? ETemperatureScale.Fahrenheit : ETemperatureScale.Centigrade);
                            (de as ThermostatRecord)._setPoints[1] = value;
                        }
                    }
                    if (significant)
                        AnnounceChange("SPHEAT", value.ToString("##"));
                }
            }
        }

        public double CoolSpTemp
        {
            get
            {
                return GetTempValue(EHvacSetPoint.COOL_SP);
            }
            set
            {
                if (_setPoints[2] != value)
                {
                    bool significant = SignificantDiff(_setPoints[2], value);
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._tempScale = (value >= 44 ? ETemperatureScale.Fahrenheit : ETemperatureScale.Centigrade);
                            (de as ThermostatRecord)._setPoints[2] = value;
                        }
                    }
                    if (significant)
                        AnnounceChange("SPCOOL", value.ToString("##"));
                }
            }
        }

        public ETemperatureScale TempScale
        {
            get
            {
                return _tempScale;
            }
            set
            {
                if (_tempScale != value)
                {
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._tempScale = value;
                        }
                    }
                    AnnounceChange("TEMPSCALE", value.ToString());
                }
            }
        }

        /// <summary>
        /// Picks the set point that applies now. X10 protocols always use CURRENT_SP. Otherwise the
        /// choice follows _sysMode, with COOL_SP when the mode is unknown or other.
        /// </summary>
        public EHvacSetPoint CurrentSp
        {
            get
            {
                // For X10 the SP means the control
                if (DProtocol.StartsWith("X10"))
                    return EHvacSetPoint.CURRENT_SP;
                // Decide set point based on mode
                switch (_sysMode)
                {
                    case EHvacMode.HEAT:
                        return EHvacSetPoint.HEAT_SP;
                    case EHvacMode.COOL:
                        return EHvacSetPoint.COOL_SP;
                    // In AUTO, heating applies while the current temperature is below the heat set
                    // point. Example: 66 against 68 gives HEAT_SP.
                    case EHvacMode.AUTO:
                        // Decide automatically
                        if (_setPoints[0] < _setPoints[1])
                            return EHvacSetPoint.HEAT_SP;
                        else
                            return EHvacSetPoint.COOL_SP;
                    default:
                        return EHvacSetPoint.COOL_SP;
                }
            }
        }
        /// <summary>
        /// The debug log line is written only when the value changes and the debug level is at
        /// least 7.
        /// </summary>
        public EHvacSetPoint SetPointToChange
        {
            get
            {
                return _setPoint2Chg;
            }
            set
            {
                if (_setPoint2Chg != value && mServerManager._debugLevel >= 7)
                    mServerManager.LogDbg("Thermostat SetPointToChange = " + value.ToString());
                _setPoint2Chg = value;
            }
        }
        public EFanMode FanMode
        {
            get
            {
                if (-1 == (int)_fanMode)
                    CheckIfNeedToQuery(false);
                return _fanMode;
            }
            set
            {
                if (_fanMode != value)
                {
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._fanMode = value;
                        }
                    }
                    AnnounceChange("FANMODE", value.ToString());
                }
            }
        }
        public EHvacState HvacState
        {
            get
            {
                if (-1 == (int)_hvacState)
                    CheckIfNeedToQuery(false);
                return _hvacState;
            }
            set
            {
                if (_hvacState != value)
                {
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._hvacState = value;
                        }
                    }
                    AnnounceChange("HVACSTATE", value.ToString());
                }
            }
        }
        public EFanState FanState
        {
            get
            {
                if (-1 == (int)_fanState)
                    CheckIfNeedToQuery(false);
                return _fanState;
            }
            set
            {
                if (_fanState != value)
                {
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._fanState = value;
                        }
                    }
                    AnnounceChange("FANSTATE", value.ToString());
                }
            }
        }
        /// <summary>
        /// Like HvacMode, FanMode, HvacState and FanState, this getter queries only when the value
        /// is -1. Its setter syncs matching records and announces only on change.
        /// </summary>
        public EHvacSetPointStatus SpStatus
        {
            get
            {
                if (-1 == (int)_spMode)
                    CheckIfNeedToQuery(false);
                return _spMode;
            }
            set
            {
                if (_spMode != value)
                {
                    IEnumerator<AbstractDevice> iterator = mServerManager._getDevicesEnumerator();
                    while (iterator.MoveNext())
                    {
                        AbstractDevice de = iterator.Current;
                        if (de is IThermostat && de.Address == this.Address && de.DProtocol == this.DProtocol)
                        {
                            // Found the thermostat
                            (de as ThermostatRecord)._spMode = value;
                        }
                    }
                    AnnounceChange("SPMODE", value.ToString());
                }
            }
        }
        #endregion
    }
}
