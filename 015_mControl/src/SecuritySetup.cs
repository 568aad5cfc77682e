using System;
using Microsoft.MediaCenter.UI;

namespace mControl
{
    /// <summary>Setup Class for Enabling/Disabling Security types.  Operates globally; it updates are not specific to a filter.</summary>
    public class SecuritySetup : ModelItem
    {
        /// <summary>Constructor</summary>
        public SecuritySetup()
        {
        }

        /// <summary>Converts a String Array to an ALDS</summary>
        /// <param name="stringArray">A string[]</param>
        /// <returns>ArrayListDataSet</returns>
        private ArrayListDataSet convertToALDS(string[] stringArray)
        {
            ArrayListDataSet aldsArray = new ArrayListDataSet();
            foreach (string str in stringArray) {
                aldsArray.Add(str.ToString());
            }
            return aldsArray;
        }

        /// <summary>Gets Valid Modes for DSC Module Types.</summary>
        /// <param name="moduleProtocol">Protocol of Current Module</param>
        public ArrayListDataSet getModes(string moduleProtocol)
        {
            // Modes are rebuilt on every call, so callers each receive a fresh list.
            string modes;
            string[] items;

            ArrayListDataSet DSCPS, DSCID, VISTA, aldsArray;

            modes = "Disarm|Arm Away|Arm Stay|Arm Stay Instant";
            items = modes.Split('|');
            DSCPS = convertToALDS(items);

            modes = "Disarm|Arm Away|Arm Stay|Arm Stay Instant|Arm Night|Arm Night Instant|Arm Vacation";
            items = modes.Split('|');
            DSCID = convertToALDS(items);

            modes = "Disarm|Arm Away|Arm Stay";
            items = modes.Split('|');
            VISTA = convertToALDS(items);

            try {
                // "VISTA" and "DSCPS" match without regard to case, and any other protocol gets
                // the full DSCID list. A null protocol throws into the catch, which also falls
                // back to DSCID.
                switch (moduleProtocol.ToUpper()) { 
                    case "VISTA":
                        aldsArray = VISTA;
                        break;
                    case "DSCPS":
                        aldsArray = DSCPS;
                        break;
                    default:
                        aldsArray = DSCID;
                        break;
                }
            }
            catch (Exception e) { 
                aldsArray = DSCID;
            }
            return aldsArray;
        }

        /// <summary>Apply changes to security system</summary>
        /// <param name="deviceID">Current zone</param>
        /// <param name="cmdDescription">Command desc</param>
        /// <param name="cmdPin">EditableText Pin</param>
        public void applyChange(string deviceID, string cmdDescription, EditableText cmdPin)
        {
            // SECURITY MODE VALUES
            string SMODE_STRING = "Disarm|Arm Away|Arm Stay|Arm Stay Instant|Arm Night|Arm Night Instant|Arm Vacation";
            // SSEND_LIST is index-aligned with SMODE_LIST, so a mode at position i sends the
            // command at position i. Example: "Arm Stay" sends "ARM STAY 1234".
            string SSEND_STRING = "ARM OFF|ARM AWAY|ARM STAY|ARM STAYINST|ARM NIGHT|ARM NIGHTINST|ARM VACATION";
            string[] SMODE_LIST, SSEND_LIST;

            // Set Strings
            SMODE_LIST = SMODE_STRING.Split('|');
            SSEND_LIST = SSEND_STRING.Split('|');

            // Convert Mode to send Command
            for (int i = 0; i < SMODE_LIST.Length; i++) {
                // The match ignores case, and a description that matches nothing sends no command.
                if (SMODE_LIST[i].ToString().ToUpper() == cmdDescription.ToUpper()) {
                    // deviceID must be a decimal integer, or Convert.ToInt32 throws out of this
                    // method.
                    mControl.Code.LibLink._mServer.SendCommand(Convert.ToInt32(deviceID), SSEND_LIST[i].ToString() + " "+ cmdPin.Value);
                    break;
                }
            }



        }
    }
}
