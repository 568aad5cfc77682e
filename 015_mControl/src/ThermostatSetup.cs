using System;
using Microsoft.MediaCenter.UI;

namespace mControl
{
    /// <summary>Setup Class for the Thermostat Power Unit</summary>
    public class ThermostatSetup : ModelItem
    {
        //HVAC uses these to split status array
        public string[] thermostatValues;
        //Default to be used if no message is received
        private string unknownStatus = "C|??|??|??|??|??|??";
        // Index of certain values to be used inside the HVAC MCML.
        enum HVAC { SCALE, CUR_TEMP, CUR_SETPOINT, HEAT_SETPOINT, COOL_SETPOINT, HEAT_MODE, FAN_MODE }


        /// <summary>Constructor</summary>
        public ThermostatSetup() {}

        /// <summary>Intialize is used to store a status array and be used throughout the thermostat to display current values.</summary>
        public void initialize(string status)
        {
            if (status.Length > 3) {
                thermostatValues = status.Split('|');             
            }else {
                thermostatValues = unknownStatus.Split('|');
            }    
        }
        /// <summary>This converts an array into an ArrayListDataSet for use on the thermostat.</summary>
        private ArrayListDataSet convertToALDS(string[] progArray)
        {
            ArrayListDataSet aldsArray = new ArrayListDataSet();
            foreach (string str in progArray)
            {
                aldsArray.Add(str.ToString());
            }
            return aldsArray;
        }

        /// <summary>This converts arrays into ArrayListDataSet for the pulldown menus in MCML.</summary>
        private ArrayListDataSet convertToALDS(char[] charArray)
        {
            ArrayListDataSet aldsArray = new ArrayListDataSet();
            foreach (char cValue in charArray)
            {
                aldsArray.Add(cValue.ToString());
            }
            return aldsArray;
        }

        /// <summary>Returns Scale that HVAC is currently displaying in.</summary>
        public string getScale() {
            // These getters index thermostatValues directly, so initialize must run first, and the
            // status needs at least seven fields.
            return this.thermostatValues[(int)HVAC.SCALE];
        }
        /// <summary>Returns Current Thermostat reading.</summary>
        public string getTemp() {
            return this.thermostatValues[(int)HVAC.CUR_TEMP];
        }
        /// <summary>Returns HVAC Heat mode: O-OFF,H-HEAT,C-COOL,I-AUTO.</summary>
        public string getHeatMode() {
            return this.thermostatValues[(int)HVAC.HEAT_MODE];
        }
        /// <summary>Returns HVAC Fan mode: O-OFF,H-HEAT,C-COOL,I-AUTO.</summary>
        public string getFanMode() {
            return this.thermostatValues[(int)HVAC.FAN_MODE];

        }
        /// <summary>Returns HVAC Heat Setpoint.</summary>
        public string getHeatSP() {
            return this.thermostatValues[(int)HVAC.HEAT_SETPOINT];
        }
        /// <summary>Returns HVAC Cool Setpoint.</summary>
        public string getCoolSP() {
            return this.thermostatValues[(int)HVAC.COOL_SETPOINT];
        }
        /// <summary>Converts string to float for MCML Slider.</summary>
        public float getSHeatSP() {
            string sValue = this.thermostatValues[(int)HVAC.HEAT_SETPOINT];
            // The slider falls back to 15 when the value is the "??" placeholder. Any other
            // non-numeric text makes float.Parse throw.
            float fValue = 15;
            if (sValue != "??") {
                fValue = float.Parse(sValue);
            }
            return fValue;
        }
        /// <summary>Converts string to float for MCML Slider.</summary>
        public float getSCoolSP() {
            string sValue = this.thermostatValues[(int)HVAC.COOL_SETPOINT];
            float fValue = 15;
            if (sValue != "??") {
                fValue = float.Parse(sValue);
            }
            return fValue;
        }

        /// <summary>Method used to determine if buttons are selected in the HVAC.</summary>
        public bool isSelected(string mode, string selectedBtn)
        {
            if (mode.ToUpper() == "MODE") {
                if (selectedBtn == getHeatMode()) {
                    return true;
                }
                return false;
            }

            if (mode.ToUpper() == "FAN") {
                if (selectedBtn == getFanMode()) {
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>Applies Change made to the settings of the thermostat</summary>
        /// <param name="devID">Device ID of the thermostat to be updated</param>
        /// <param name="heat">The selected Heat Mode</param>
        /// <param name="fan">The selected Fan Mode</param>
        /// <param name="heatSP">The desired Heat Setpoint</param>
        /// <param name="coolSP">The desired Cool Setpoint</param>
        public void applyChange(string devID, string heat, string fan, float heatSP, float coolSP){
            if (heat != "") {
                // Floats format with the current culture here, so a setpoint of 21.5 may go out as
                // "21,5". Example: "SETALL 20|24|H|A".
                string command = "SETALL " + heatSP.ToString() + "|" + coolSP.ToString() + "|" + heat + "|" + fan;
                mControl.Code.LibLink._mServer.SendCommand(Convert.ToInt32(devID), command);
            }
        }
    }
}
