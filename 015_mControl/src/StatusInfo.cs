using System;
using Microsoft.MediaCenter.UI;

namespace mControl
{
    /// <summary>Formats module status strings for display.</summary>
    public class StatusInfo : ModelItem
    {
        /// <summary>Constructor</summary>
        public StatusInfo()
        {
        }

        /// <summary>Return the Status based on Class Type</summary>
        ///<param name="status">Status String</param>
        ///<param name="modclass">Module Class (Class)</param>
        public string formatStatus(string status, string modclass)
        {
            // Default Status Message
            string Retval = "";

            // An empty class returns before the switch; a null class throws, because this check
            // sits outside the try.
            if (modclass.Length > 0) {
                // Determine How to Display the Status
                try {
                    // Format methods trap their own parse errors, so this catch mainly handles a
                    // null status or class.
                    switch (modclass.ToUpper()) {
                        case "SWITCH":
                            Retval = formatSwitch(status);
                            break;
                        case "SPRINKLER":
                            Retval = formatSprinkler(status);
                            break;
                        case "ALARMSYS":
                            Retval = formatAlarmsys(status);
                            break;
                        case "THERMOSTAT":
                            Retval = formatThermostat(status);
                            break;
                        case "CAMERA":
                            Retval = formatCamera(status);
                            break;
                        default:
                            Retval = "Not Initialized";
                            break;
                    }
                }
                catch (Exception e) {
                    Retval = "Not Initialized (E)";
                }
            }
            else {
                // Unknown Class
                return "Status Unknown (N)";
            }
            return Retval;
        }

        /// <summary>Parse Status for Sprinkler Type</summary>
        ///<param name="status">Status for this Module</param>
        public string formatSprinkler(string status)
        {
            string Retval = "Unknown Status (FS)";
            String[] s_item;
            String s_sprinkler;
            String varsChange;
            int i;

            // Make sure the Status is Valid
            if (status.Length > 5) {
                try {
                    // Break Apart Full Status
                    s_item = status.Split('|');

                    // Break Apart Sprinkler Status
                    s_sprinkler = s_item[1];
                    varsChange = "";
                    //Go through Each Status Value for Changes
                    for (i = 0; i < s_sprinkler.Length; i++) {
                        if (isRunning(s_sprinkler[i])) {
                            // Display Running if a Valve is Open
                            Retval = "Running\nProgram " + i.ToString();
                            break;
                        }
                    }

                    // Add Blank Lines
                    if (Retval == "Unknown Status (FS)") {
                        // When nothing is running, two blank lines keep the layout the same height
                        // as the "Running" text.
                        Retval = "\n\n";
                    }


                    // Go through Each Status Value for Current Valve Stats
                    for (i = 0; i < s_sprinkler.Length; i++)
                    {
                        if (isRunning(s_sprinkler[i])) {
                            varsChange = varsChange + i.ToString() + " ";
                        }
                    } // Valve Status

                } catch (Exception e) {
                    return "Unknown Status (FS-E)";
                }

                Retval = Retval + "\nOpen Valve:\n" + varsChange ;
            }
            return Retval;
        }

        /// <summary>Parse Status for Thermostat Type</summary>
        ///<param name="status">Status for this Module</param>
        public string formatThermostat(string status) {
            string Retval = "Unknown Status (FT)";
            String[] s_item;
            String fanStatus, modeStatus;

            // Make sure the Status is Valid
            if (status.Length > 0) {
                try {
                    // Break Apart Full Status
                    s_item = status.Split('|');

                    // Break Apart Thermostat Status
                    fanStatus = "";
                    modeStatus = "";
                    // Field 5 is labelled "Mode" and field 6 "Fan" below, and an empty or UNKNOWN
                    // field is shown as OFF.
                    if ((s_item[5].ToUpper() == "UNKNOWN") || (s_item[5].ToUpper() == "")) {
                        fanStatus = "OFF";
                    }
                    else {
                        fanStatus = s_item[5];
                    }

                    if ((s_item[6].ToUpper() == "UNKNOWN") || (s_item[6].ToUpper() == "")) {
                        modeStatus = "OFF";
                    }
                    else {
                        modeStatus = s_item[6];
                    }

                    // The layout puts the temperature (field 1), then the degree sign, then the
                    // scale (field 0). Example: "F|72|..." displays "72°F".
                    Retval = s_item[1] + "°" + s_item[0] + "\nMode " + fanStatus + "\nFan " + modeStatus;
                } catch (Exception e) {
                    return "Unknown Status (FT-E)";
                }
            }
            return Retval;
        }

        /// <summary>Return a blank for now</summary>
        ///<param name="status">Status for this Module</param>
        public string formatCamera(string status) {
            return "";

        }


        /// <summary>Parse Status for Switch Type</summary>
        ///<param name="status">Status for this Module</param>
        public string formatSwitch(string status) {
            string Retval = "Unknown Status (FS)";

            // Make sure the Status is Valid
            if (status.Length > 0) {

                try {
                    if (status == "-1") {
                        Retval = "Off";
                    }
                    else {
                        Retval = status;
                    }
                } catch (Exception e) {
                    return "Unknown Status (FS-E)";
                }
            }
            return Retval;
        }

        /// <summary>Parse Status for Alarm Type</summary>
        ///<param name="status">Status for this Module</param>
        public string formatAlarmsys(string status) {
            string Retval = "Unknown Status (FA)";
            String[] s_item, s_alarmsys;

            // Make sure the Status is Valid
            if (status.Length > 0) {

                try {
                    // Break Apart Full Status
                    s_item = status.Split('|');

                    // By default the first item holds the Status
                    s_alarmsys = s_item[0].Split(',');

                    // The first '|' field must read "x,AB": A '0' means disarmed and any other
                    // character means armed, while B '1' or '2' means ready.
                    char statusValue = s_alarmsys[1][0];

                    switch (statusValue){
                        case '0':
                            Retval = "Disarmed";
                            break;
                        default:
                            Retval = "Armed";
                            break;
                    }

                    switch (s_alarmsys[1][1]) {
                        case '1':
                        case '2':
                            Retval = Retval + "\nReady";
                            break;
                        default:
                            Retval = Retval + "\nNot Ready";
                            break;
                    }

                } catch (Exception e) {
                    return "Unknown Status (FA-E)";
                }
            }
            return Retval;
        }

        /// <summary>Parse Arm Mode for Alarm Type</summary>
        ///<param name="status">Status for this Module</param>
        public string detectArmMode(string status) {
            string Retval = "Disarmed";
            String[] s_item, s_alarmsys;

            // Make sure the Status is Valid
            if (status.Length > 0) {

                try {
                    // Break Apart Full Status
                    s_item = status.Split('|');

                    // By default the first item holds the Status
                    s_alarmsys = s_item[0].Split(',');

                    char statusValue = s_alarmsys[1][0];

                    switch (statusValue) {
                        case '0':
                            Retval = "Disarmed";
                            break;
                        default:
                            Retval = "Armed";
                            break;
                    }
                } catch (Exception e) {
                    // Any parse failure reports Disarmed, not an error.
                    return "Disarmed";
                }
            }
            return Retval;
        }

        /// <summary>Parse Ready Mode for Alarm Type</summary>
        ///<param name="status">Status for this Module</param>
        public string detectRdyMode(string status) {
            string Retval = "Ready";
            String[] s_item, s_alarmsys;

            // Make sure the Status is Valid
            if (status.Length > 0) {

                try {
                    // Break Apart Full Status
                    s_item = status.Split('|');

                    // By default the first item holds the Status
                    s_alarmsys = s_item[0].Split(',');

                    switch (s_alarmsys[1][1]) {
                        case '1':
                        case '2':
                            Retval = "Ready";
                            break;
                        default:
                            Retval = "Not Ready";
                            break;
                    }

                } catch (Exception e) {
                    // Any parse failure reports Ready, not an error.
                    return "Ready";
                }
            }
            return Retval;
        }

        /// <summary>Routine to return if a value is on or off</summary>
        public bool isRunning(char variable) {
            if (variable == '1') {
                return true;
            }
            else {
                return false;
            }
        }
    }
}
