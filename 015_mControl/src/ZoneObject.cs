/*
 * Abstract base model for zones: each instance holds a string ID, name and order, but all
 * instances and subclasses share one static list of zone items. HasItems and firstZone both read
 * that shared list.
 */
namespace mControl
{
    using System;
    using System.Linq;
    using Microsoft.MediaCenter.UI;

    /// <summary>This is the base object to show a zone and manipulates getting zone data.</summary>
    public abstract class ZoneObject : ModelItem
    {
        #region Variables
        private string _id = String.Empty;
        private string _name = String.Empty;
        private string _order = String.Empty;
        /// <summary>
        /// Static, so the list is shared by every ZoneObject; once it is filled, all zone objects
        /// see the same items.
        /// </summary>
        private static ArrayListDataSet _items = new ArrayListDataSet(); 
        #endregion
        #region Properties

        public string ID
        {
            get { return _id; }
            protected set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }

        public string Order
        {
            get { return _order; }
            protected set { _order = value; }
        }

        /// <summary>Will return the ZoneItems</summary>
        public static ArrayListDataSet ZoneItems
        {
            get
            {
                Application.Logger.Debug("**RETURN ZONES**");
                return _items;
            }
        }

        private void printItems(ArrayListDataSet items)
        {
            // foreach casts each entry to ZoneItem, so an entry of another type throws
            // InvalidCastException.
            foreach (ZoneItem item in items)
            {
                Application.Logger.DebugFormat("**ZONE**: {0}|{1}|{2}",item.ID, item.Name, item.Order);
            }
        }

        public bool HasItems { get { return _items.Count > 0; } }

        public string firstZone
        {
            get
            {
                foreach (ZoneItem zone in ZoneObject.ZoneItems)
                {
                    // Order is compared as a string, so "00" or " 0" does not match. The first
                    // match in list order wins.
                    if (zone.Order =="0") { 
                        return zone.ID;
                    }
                }
                // With an empty list, or no zone ordered "0", "0" is returned as the ID.
                return "0";
            }
        }
        #endregion
    }
}
