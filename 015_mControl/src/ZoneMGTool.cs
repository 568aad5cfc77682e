/*
 * Keeps the shared zone list. Zones loads zone rows from the XML database in their stored order
 * when constructed, and static handlers add a zone from a library Zone object or remove one by ID.
 */
using System;
using System.Collections.Generic;
using mControl;
using Microsoft.MediaCenter.UI;

namespace mControl
{
    public class ZoneItem : ZoneObject
    {
        internal ZoneItem(string id, string name, string order)
        {
            this.ID = id;
            this.Name = name;
            this.Order = order;
        }

        internal ZoneItem(DorsaNia.mControl.Lib.Zone zoneItem)
        {
            this.ID = zoneItem.Id.ToString();
            this.Name = zoneItem.Name;
            this.Order = zoneItem.Order.ToString();
        }

    }

    public class Zones : ZoneObject
    {
        public Zones()
        {
            // The zone list is static, so each new Zones clears and rebuilds the list that every
            // view shares.
            Zones.ZoneItems.Clear();

            loadZones(); 

            Application.Logger.DebugFormat("Zone Count: {0}", Zones.ZoneItems.Count);
        }


        public static void procAddZone(object arg)
        {
            addZone((DorsaNia.mControl.Lib.Zone)arg);
        }

        public static void procDelZone(object arg)
        {
            // The argument's text must equal a ZoneItem ID exactly; only the first matching zone
            // is removed, and an unknown ID changes nothing.
            delZone(arg.ToString());
        }

        private static void addZone(DorsaNia.mControl.Lib.Zone zoneItem)
        {

            ZoneItem newZone = new ZoneItem(zoneItem);
            Zones.ZoneItems.Add(newZone);
        }

        private static void delZone(string zoneID)
        {
            foreach (ZoneItem zItem in ZoneObject.ZoneItems)
            {
                if (zItem.ID == zoneID)
                {
                    ZoneObject.ZoneItems.Remove(zItem);
                    break;
                }
            }
        }

        private void loadZones()
        {
            try
            {
                int i = 0;
                int z = 0;

                System.Xml.XmlNodeList nodes = DataHelper.GetXmlNodeList("/mControlDatabase/Zones/Zone");

                // Uses the same ordering as the device list: pass i adds each zone whose order
                // text is i, so orders outside 0 to count-1 are skipped.
                for (i = 0; i < nodes.Count; i++)
                {
                    for (z = 0; z < nodes.Count; z++)
                    {
                        if (nodes[z]["order"].InnerText.ToString() == i.ToString())
                        {
                            // build zones
                            ZoneItem newZone = new ZoneItem(
                                nodes[z]["id"].InnerText.ToString()
                                , nodes[z]["name"].InnerText.ToString()
                                , nodes[z]["order"].InnerText.ToString()
                            );
                            Zones.ZoneItems.Add(newZone);
                        }
                    }
                }
                // The placeholder is added only when loading finished with no zones; if the query
                // or a missing element throws, the catch leaves the list as it is, possibly empty.
                if (Zones.ZoneItems.Count == 0) 
                { 
                    Zones.ZoneItems.Add(new ZoneItem("0", "No Zones", "0"));
                }
            }
            catch
            {
                // unable to contact or no Zone definitions in DB
            }
        }
    }
}
