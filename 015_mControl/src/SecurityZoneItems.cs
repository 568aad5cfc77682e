using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.MediaCenter.UI;


namespace mControl
{
    /// <summary>This is the base object to show the Security Zone Panels.  It also operates like a model.</summary>
    public abstract class SecurityZoneObject : ModelItem
    {
        private string _id = String.Empty;
        private string _d = String.Empty;
        private string _t = String.Empty;
        /// <summary>
        /// Each zone object owns its own item list, and SecurityZoneItem instances get an empty
        /// one.
        /// </summary>
        private ArrayListDataSet _items = new ArrayListDataSet();
        


        public string ZoneID 
        {
            get { return _id; }
            protected set { _id = value; }
        }

        public string ZoneDefinition 
        {
            get { return _d; }
            protected set { _d = value; }
        }

        public string ZoneStatus 
        {
            get { return _t; }
            protected set { _t = value; }
        }

        /// <summary>Will display Security Zone Panels</summary>
        public ArrayListDataSet SecurityZoneItems
        {
            get
            {
                Application.Logger.Debug("**RETURN SECURITY ZONES**");
                return _items;
            }
        }

        public bool HasItems { get { return _items.Count>0; } }
    }

    /// <summary>Base Class to init and sets up the total security system</summary>
    public class Base_Security : SecurityZoneObject
    {
        /// <summary>
        /// D_CODE/D_DESC and T_CODE/T_DESC are parallel arrays: a code's index selects its
        /// description, so both strings must keep the same item count and order.
        /// </summary>
        string[] D_CODE;
        string[] D_DESC;
        string[] T_CODE;
        string[] T_DESC;

       /// <summary>Constructor for Base Security.</summary>
        public Base_Security()
        {
            // SECURITY ZONE DEFINITION CODES
            String DEFN_CODE = "0|1|2|3|4|5|6|7|8|9|:|;|<|=|>|?|@|A|B|C|D|E|F|G|H|I|J|K|L|M|N|O|P|Q|R|S|T|a|b|!";
            D_CODE = DEFN_CODE.Split('|');

            // SECURITY ZONE DEFINITION DESCRIPTIONS
            String DEFN_DESC = "Disabled|Burglar Entry/Exit 1|Burglar Entry/Exit 2|Burglar Perimeter Instant|Burglar Interior|Burglar Interior Follower" +
            "|Burglar Interior Night|Burglar Interior Night Delay|Burglar 24 Hour|Burglar Box Tamper|Fire Alarm|Fire Verified|Fire Supervisory|Aux Alarm 1" +
            "|Aux Alarm 2|Keyfob|Non Alarm|Carbon Monoxide|Emergency Alarm|Freeze Alarm|Gas Alarm|Heat Alarm|Medical Alarm|Police Alarm|Police No Indication" +
            "|Water Alarm|Key Momentary Arm/Disarm|Key Momentary Arm Away|Key Momentary Arm Stay|Key Momentary Disarm|Key On/Off|Mute Audibles" +
            "|Power Supervisory|Temperature|Analog Zone|Phone Key|Intercom Key|Burglar Alarm|Other Alarm|Unknown";
            D_DESC = DEFN_DESC.Split('|');

            // SECURITY ZONE STATUS CODES
            String STATUS_CODE = "0|1|2|3|4|5|6|7|8|9|A|B|C|D|E|F|!";
            T_CODE = STATUS_CODE.Split('|');

            // SECURITY ZONE STATUS DESCRIPTIONS
            String STATUS_DESC = "Normal|Normal|Normal|Normal|Trouble|Trouble|Trouble|Trouble|Violated|Violated|Violated|Violated|Bypassed|Bypassed|Bypassed|Bypassed|Unknown";
            T_DESC = STATUS_DESC.Split('|');
            Application.Logger.Debug("** Security Base Constructor Called **");

            // The placeholder status has one zone entry after the header, with two "!" codes, so
            // the list starts with a single zone whose definition and status are "Unknown".
            createZoneDefinitions("1,!!!|001,!!");
        }

        /// <summary>Load an updated set of Security Features into a Current Security Object</summary>
        /// <param name="status">Status from server</param>
        public void load(String status)
        {
            Application.Logger.Debug("** Security load(status) Called **");

            // Clear Security Zone List
            this.SecurityZoneItems.Clear();

            // Setup Security Zones
            // Trailer - String.Format("{0},{1}", zoneAddress, zoneStatus)
            // EACH ZONE - String.Format("{0},{1}|{0},{1}|.....", zoneAddress, zoneStatus)

            if (status.Length > 3) {
                // Anything longer than three characters is parsed as a real status; shorter input
                // falls back to the placeholder.
                createZoneDefinitions(status);
            }
            else {
                createZoneDefinitions("1,!!!|001,!!");
            }
        }

        /// <summary>Load an updated set of Security Features into a Current Security Object</summary>
        /// <param name="status">Status from server</param>
        private void createZoneDefinitions(String status)
        {
            string[] listItem;
            string[] zoneItem;
            String zoneDefinition;
            String zoneStatus;
            int i = 1;

            // Get each item from the Status Message
            listItem = status.Split('|');
            // Item 0 is the trailer or header, so parsing starts at 1. Each later item needs the
            // form "address,XY" with at least two code characters, or indexing throws.
            for (i = 1; i < listItem.Length; i++) {
                zoneItem = listItem[i].Split(',');

                // Create Definition from Status Values and Definition Array
                zoneDefinition = codeToDescription(zoneItem[1][0].ToString(), D_CODE, D_DESC);

                // Create Status from Status Values and Definition Array
                zoneStatus = codeToDescription(zoneItem[1][1].ToString(), T_CODE, T_DESC);

                // Zones are appended onto the list the caller already cleared, so calling this
                // without clearing first duplicates entries.
                this.SecurityZoneItems.Add(new SecurityZoneItem(zoneItem[0].ToString(), zoneDefinition.ToString(), zoneStatus.ToString()));
            }
        }

        /// <summary>Returns Mapped Description for XML Code</summary>
        /// <param name="code">Code from XML</param>
        /// <param name="codeArray">Array of Literal Codes for Translation</param>
        /// <param name="descArray">Array of Descriptions for Translation</param>
        private String codeToDescription(string code, string[] codeArray, string[] descArray)
        {
            // j starts at 0, so an unrecognised code maps to the first description rather than to
            // "Unknown".
            int i = 0;
            int j = 0;

            // Get Description from Codes
            for (i = 0; i < codeArray.Length; i++) {
                if (codeArray[i] == code.ToString()) {
                    j = i;
                    break;
                }
            }
            return (descArray[j]);
        }
    }

    /// <summary>A Security Zone Item, it displays the Panel on each item.  Also displays color as needed for security zone status.</summary>
    public class SecurityZoneItem : SecurityZoneObject
    {
        // This allows a this list item to be construct from the zonelist object.
        internal SecurityZoneItem(String id, String zoneDefinition, String zoneStatus)
        {
            ZoneID = id;
            ZoneDefinition = zoneDefinition;
            ZoneStatus = zoneStatus;
        }
    }
}
