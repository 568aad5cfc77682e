/*
 * Fires a trigger when one particular device reports one particular property value. Parse splits
 * the rule "id|Property|Value", stores the property and value in upper case, and resolves the
 * device through CheckDeviceNotNull. Evaluate ignores events from other devices, compares the
 * property, value and address, and passes the result to UpdateStatus.
 */
using System;
using System.Threading;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    class DeviceChangeCondition : HardwareBasedCondition
    {
        /// <summary>
        /// The id is kept separately so the device can be looked up again after _trigDevice is
        /// cleared.
        /// </summary>
        int _devId;
        string _trigProp;
        string _trigCmd;
        AbstractDevice _trigDevice;

        internal int DeviceID
        {
            get
            {
                CheckDeviceNotNull();
                return (this._trigDevice == null ? -999999 : this._trigDevice.ID);
            }
            // The setter only stores the id; an already-resolved _trigDevice stays in place until
            // it is cleared.
            set { this._devId = value; }
        }

        protected internal AbstractDevice TrigDevice
        {
            get
            {
                CheckDeviceNotNull();
                return this._trigDevice;
            }
        }

        protected string TrigProp { get { return this._trigProp; } set { this._trigProp = value; } }

        protected string TrigCmd { get { return this._trigCmd; } set { this._trigCmd = value; } }

        public override ETrigConditionType ConditionType { get { return ETrigConditionType.DEVICECHANGE; } }

        protected void CheckDeviceNotNull()
        {
            if (this._trigDevice == null)
            {
                this._trigDevice = mServerManager.DevicesList[this._devId];
            }
        }

        protected override void Parse()
        {
            //"pid|Property|Value for device change condition
            try
            {
                // With a limit of 3, "12|Level|on|x" splits into "12", "Level" and "on|x", so the
                // value may itself contain '|'; it is stored as "ON|X".
                string[] cndStrings = Condition.Split(new char[] { '|' }, 3);
                this._devId = int.Parse(cndStrings[0]);
                this._trigProp = cndStrings[1].ToUpper();
                this._trigCmd = cndStrings[2].ToUpper();
                this.CheckDeviceNotNull();
            }
            catch (Exception ex)
            {
                // Any failure (a missing field, a non-numeric id or a failed device lookup) is
                // rethrown with the rule text; the trigger is not disabled here.
                throw new AuServerException(AuServerError.INVALID_PARAMETER, String.Format("Function 'Parse()' in 'DeviceChangeCondition' has illegal condition [{0}].",this.Condition), ex);
            }
        }

        public override void Evaluate(AbstractDevice devrec, object o)
        {
            try
            {
                // Reference comparison: only the exact device object resolved from _devId passes.
                if (devrec != this.TrigDevice)
                {
                    return;
                }
                DeviceChangeEvent evt = o as DeviceChangeEvent;
                // Equals is case-sensitive against the upper-cased stored text, so the event's
                // property and value match only in upper case. A payload that is not a
                // DeviceChangeEvent makes evt null and lands in the catch.
                this.UpdateStatus(_trigDevice != null && _trigProp.Equals(evt.Property) && _trigCmd.Equals(evt.Value) && _trigDevice.Address == devrec.Address);
            }
            catch
            {
                // Clearing the cached device makes the next TrigDevice access look it up again
                // from _devId.
                _trigDevice = null;
            }

            // Whatever the match result was, the call ends with IsTrueNow false.
            this.UpdateStatus(false);
        }

        public override string Name
        {
            get
            {
                // Example: a device named "Lamp" with value "ON" gives "Lamp ON"; an unresolved
                // device shows "???".
                return String.Format("{0} {1}", _trigDevice != null ? _trigDevice.Name : "???", _trigCmd);
            }
        }

        public override void DelayBeforeMacroRun()
        {
            if (this._trigDevice != null)
            {
                // Waits the command delay of the device's protocol before the macro runs.
                Thread.Sleep(mServerManager.AuCmdDelay(this._trigDevice.DProtocol));
            }
        }
    }
}
