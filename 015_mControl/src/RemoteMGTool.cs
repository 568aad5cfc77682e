/*
 * Keeps the device list for the zone on screen. Devices.reload builds DeviceItem rows from the XML
 * database for one zone: devices come first in their stored order and manual macros follow, with
 * one placeholder row when the zone has nothing. Every instance shares one static DeviceItems
 * list, so a reload, a pushed addition through procAddDevice or a status update changes what every
 * view sees. Setting Status only flags the change, and a one-second timer in Devices calls
 * RefreshAll, which raises the Status notice for flagged rows on the next tick.
 */
using System;
using System.Xml;
using DorsaNia.mControl.Lib;
using Microsoft.MediaCenter.UI;


namespace mControl
{
    public abstract class DeviceObject : ModelItem
    {
        // private 
        private static ArrayListDataSet _items = new ArrayListDataSet();

        private string _id = string.Empty;
        private string _name = string.Empty;
        private string _zoneid = string.Empty;
        private string _order = string.Empty;
        private string _module = string.Empty;
        private string _image = string.Empty;
        private string _status = string.Empty;
        private string _address = string.Empty;
        private string _protocol = string.Empty;
        private string _adapter = string.Empty;
        private string _options = string.Empty;
        private string _notify = string.Empty;
        private string _visible = string.Empty;
        private string _modclass = string.Empty;
        private string _time = string.Empty;
        /// <summary>
        /// Set by the Status setter and cleared by RefreshStatus, so status changes wait for the
        /// next timer tick.
        /// </summary>
        private bool _statChanged = false;

        // methods
        public void RefreshStatus()
        {
            // Raises at most one notice per call, however many times Status changed since the last
            // one; a status that changed and then changed back leaves the flag set, so a notice is
            // still raised.
            if (_statChanged)
            {
                FirePropertyChanged("Status");
                _statChanged = false;
            }
        }

        /// <summary>
        /// the ID property
        /// </summary>
        public string ID
        {
            get { return _id; }
            protected set { _id = value; }
        }

        /// <summary>
        /// the Name property
        /// </summary>
        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }

        /// <summary>
        /// the ZoneID property
        /// </summary>
        public string ZoneID
        {
            get { return _zoneid; }
            protected set { _zoneid = value; }
        }

        /// <summary>
        /// the Module property
        /// </summary>
        public string Module
        {
            get { return _module; }
            protected set { _module = value; }
        }

        /// <summary>
        /// the Order property
        /// </summary>
        public string Order
        {
            get { return _order; }
            protected set { _order = value; }
        }

        /// <summary>
        /// the Image property
        /// </summary>
        public string Image
        {
            get { return _image; }
            protected set { _image = value;}
        }

        /// <summary>
        /// the Status property
        /// </summary>
        public string Status
        {
            get { return _status; }
            protected set
            {
                if (_status != value)
                {
                    _status = value;
                    _statChanged = true;
                }
            }
        }

        /// <summary>
        /// the Address property
        /// </summary>
        public string Address
        {
            get { return _address; }
            protected set { _address = value; }
        }

        /// <summary>
        /// the Protocol property
        /// </summary>
        public string Protocol
        {
            get { return _protocol; }
            protected set { _protocol = value; }
        }

        /// <summary>
        /// the Adapter property
        /// </summary>
        public string Adapter
        {
            get { return _adapter; }
            protected set { _adapter = value; }
        }

        /// <summary>
        /// the Options property
        /// </summary>
        public string Options
        {
            get { return _options; }
            protected set { _options = value; }
        }

        /// <summary>
        /// the Notifications Options property
        /// </summary>
        public string Notify
        {
            get { return _notify; }
            protected set { _notify = value; }
        }

        /// <summary>
        /// the Visible property
        /// </summary>
        public string Visible
        {
            get { return _visible; }
            protected set { _visible = value; }
        }

        /// <summary>
        /// the Module Class property
        /// </summary>
        public string ModClass
        {
            get { return _modclass; }
            protected set { _modclass = value; }
        }

        public bool HasItems
        {
            // Counts the shared static list, so every instance gives the same answer; right after
            // reload it is true, because an empty zone gets a placeholder row.
            get { return DeviceItems.Count > 0; }
        }

        public static ArrayListDataSet DeviceItems
        {
            get { return _items; }
        }

        // return an item if it exists in the current remote
        public static DeviceItem getItem(string ID)
        {
            DeviceItem item = null;

            // Linear search by exact string match that returns the first row with that ID, or null
            // when none matches; devices and macros share the list, so the first match wins.
            foreach (DeviceItem dItem in Devices.DeviceItems)
            {
                if (dItem.ID == ID)
                {
                    item = dItem;
                    break;
                }
            }
            
            return item;
        }

        public static DeviceItem getFirstItem()
        {
            int i = 0;

            // Returns element 0 when the list has any row, otherwise null; the body runs at most
            // once.
            while (i < DeviceObject.DeviceItems.Count)
            {
                return (DeviceItem)DeviceObject.DeviceItems[i];
            }
            return null;
        }
    }

    public class DeviceItem : DeviceObject
    {
        // used to build initial list of devices and what their current status is
        internal DeviceItem(DorsaNia.mControl.Lib.Device dev)
        {
           SetData(dev);
        }

        internal void SetStatus (DorsaNia.mControl.Lib.Device dev)
        {
            // Only Status is copied, so the change goes through the flag and shows on the next
            // refresh tick while other fields keep their values.
            this.Status = dev.Status;
        }

        internal void SetData(DorsaNia.mControl.Lib.Device dev)
        {
            this.ID = dev.Id.ToString();
            this.Name = dev.Name;
            this.ZoneID = dev.ZoneID.ToString();
            this.Order = dev.Order.ToString();
            this.Image = Devices.parseImg(dev.Image);
            this.Status = dev.Status;
            this.Module = dev.Module;
            this.Address = dev.Address;
            this.Protocol = dev.Protocol;
            this.Adapter = dev.Adapter;
            this.Options = dev.Options;
            this.Visible = dev.Visible.ToString();
            // The module class comes from a database lookup on the module name; Notify is not set
            // on this path and stays empty.
            this.ModClass = Devices.parseModClass(dev.Module);
        }

        /// <summary>
        /// Takes strings already prepared by the caller, including a finished image URL and module
        /// class; reload uses it for devices, macros and the placeholder.
        /// </summary>
        internal DeviceItem(string id, string name, string zoneid, string order, string module, string image, string status, string address, string protocol, string adapter, string options, string notify, string visible, string modclass)
        {
            this.ID = id;
            this.Name = name;
            this.ZoneID = zoneid;
            this.Order = order;
            this.Image = image;
            this.Status = status;
            this.Module = module;
            this.Address = address;
            this.Protocol = protocol;
            this.Adapter = adapter;
            this.Options = options;
            this.Notify = notify;
            this.Visible = visible;
            this.ModClass = modclass;
        }
    }

    public class Devices : DeviceObject
    {
        // private 
        private Timer _timer;

        // construct
        public Devices()
        {
            // create unfiltered item list on init
            DeviceObject.DeviceItems.Clear();
            // Loads zone "0" as the first view, so the list then holds that zone's rows or the
            // placeholder.
            reload("0");

            // start timer
            _timer = new Timer(this);
            // The timer ticks once per second, and each tick pushes flagged status changes to the
            // UI through RefreshAll.
            _timer.Interval = 1000;
            _timer.Tick += delegate {
                RefreshAll();
            };
            _timer.Enabled = true;

            Application.Logger.DebugFormat("Devices: {0}", DeviceItems.Count);
            Application.xx++;
            Application.Logger.DebugFormat("Device Load Constructor called: {0}", Application.xx);
        }

        public void RefreshAll()
        {
            // Each row raises its own notice only if its Status was set to a new value since the
            // previous tick.
            foreach (DeviceItem dItem in DeviceObject.DeviceItems)
            {
                dItem.RefreshStatus();
            }
        }

        // method to receive the add command from the server connection
        public static void procAddDevice(object arg)
        {
            // arg must be a library Device; any other type makes the cast throw
            // InvalidCastException.
            addDevice((DorsaNia.mControl.Lib.Device)arg);
        }

        // method to insert a single item into the list
        private static void addDevice(DorsaNia.mControl.Lib.Device devItem)
        {
            // The row, with its module-class database lookup, is built before the zone test, so it
            // is built even when it is then discarded.
            DeviceItem newDevice = new DeviceItem(devItem);

            // check to see the value item is supposed to contain a device from the Zone selection
            DeviceItem tmpDev = DeviceObject.getFirstItem();
            // A new device is shown only if it belongs to the zone on screen, judged by the first
            // row's ZoneID. The placeholder carries the zone ID, so an empty zone still matches;
            // with no zone on screen the list is empty and nothing is shown.
            if (tmpDev != null && tmpDev.ZoneID == newDevice.ZoneID)
            {
                // clear the placeholder if the zone had no devices
                if (tmpDev.ModClass == "GENERIC")
                {
                    // Clearing drops the GENERIC first row before the real device is appended, so
                    // the zone stops showing "No Device".
                    DeviceObject.DeviceItems.Clear();
                }

                // add device to current item list
                Devices.DeviceItems.Add(newDevice);
            }
        }

        public bool isRunning(char variable)
        {
            // Returns true only for the character '1'; every other character, '0' included, gives
            // false.
            if (variable == '1')
            {
                return true;
            }
            return false;
        }

        public static string parseImg(string img)
        {
            string img_url;

            try
            {
                // Keeps the text before the first dot and adds .png, so "Lights.gif" becomes
                // ServerUrl + "images/mce/mcml/device/Lights.png"; a name with no dot is used
                // whole.
                img_url = Application.ServerUrl + "images/mce/mcml/device/" + img.Split('.')[0].ToString() + ".png";
            }
            catch (Exception)
            {
                // A null image name makes Split throw, and this catch returns an empty URL
                // instead.
                img_url = "";
            }
            
            return img_url;
        }

        public static string parseModClass(string module)
        {
            XmlNodeList nodes;
            string mod_class;

            // get module classification from database
            try
            {
                // Runs the module query on each call, and reload calls this once per device, so a
                // zone with n devices costs n queries.
                nodes = DataHelper.GetXmlNodeList("/mControlDatabase/Modules/module");

                foreach (XmlNode modNode in nodes)
                {
                    // Compares the module name exactly with each module's base attribute and
                    // returns the class attribute of the first match.
                    if (modNode.Attributes["base"].InnerText.ToString() == module)
                    {
                        mod_class = modNode.Attributes["class"].InnerText.ToString();
                        return mod_class;
                    } 
                }

                // No matching module gives UNKNOWN, and so does any exception, such as a module
                // node that lacks the base or class attribute.
                mod_class = "UNKNOWN";
            } 
            catch (Exception)
            {
                mod_class = "UNKNOWN";
            }

            return mod_class;   
        }

        public void StatusUpdate(DorsaNia.mControl.Lib.Device dev)
        {
            foreach (DeviceItem dItem in DeviceObject.DeviceItems)
            {
                // Compares the device's numeric Id, as text, with each row ID; only the first
                // matching row is updated, and a device absent from the current list is ignored.
                if (dev.Id.ToString() == dItem.ID)
                {
                    dItem.SetStatus(dev);
                    break;
                }
            }
        }

        public void reload(string zoneID)
        {
            int i = 0;
            int z = 0;

            DeviceObject.DeviceItems.Clear();

            // add all devices first - so they appear first in list
            System.Xml.XmlNodeList devNodes = DataHelper.GetXmlNodeList("/mControlDatabase/Devices/Device");

            // Pass i adds every node whose order text equals i, so three nodes with orders 2, 0, 1
            // come out as 0, 1, 2. An order outside 0 to count-1, or written differently such as
            // "01", is never added, and nodes that share an order all appear in document order.
            for (i = 0; i < devNodes.Count; i++)
            {
                for (z = 0; z < devNodes.Count; z++)
                {
                    if (devNodes[z]["order"].InnerText.ToString() == i.ToString())
                    {
                        if (devNodes[z]["zoneid"].InnerText.ToString() == zoneID)
                        {
                            // build individual items
                            DeviceItem newDevice = new DeviceItem(
                                  devNodes[z]["id"].InnerText.ToString()
                                , devNodes[z]["name"].InnerText.ToString()
                                , devNodes[z]["zoneid"].InnerText.ToString()
                                , devNodes[z]["order"].InnerText.ToString()
                                , devNodes[z]["module"].InnerText.ToString()
                                , parseImg(devNodes[z]["devimg"].InnerText.ToString())
                                , devNodes[z]["status"].InnerText.ToString()
                                , devNodes[z]["address"].InnerText.ToString()
                                , devNodes[z]["dprotocol"].InnerText.ToString()
                                , devNodes[z]["adapter"].InnerText.ToString()
                                , devNodes[z]["options"].InnerText.ToString()
                                , devNodes[z]["notifyflags"].InnerText.ToString()
                                , devNodes[z]["visible"].InnerText.ToString()
                                , parseModClass(devNodes[z]["module"].InnerText.ToString())
                            );
                            DeviceObject.DeviceItems.Add(newDevice);
                        }
                    }
                }
            }

            // add manual macros second
            System.Xml.XmlNodeList macNodes = DataHelper.GetXmlNodeList("/mControlDatabase/Macros/Macro");
            i = 0;
            z = 0;

            // Macros are not sorted: the zone's manual macros follow all devices in document
            // order.
            for (z = 0; z < macNodes.Count; z++)
            {
                if (macNodes[z]["zoneid"].InnerText.ToString() == zoneID)
                {
                    if (macNodes[z]["manual"].InnerText.ToString() == "true")
                    {
                        // A macro row reuses device fields: its priority goes into Protocol and
                        // its enabled flag into Adapter, module and class are MACRO, and Visible
                        // is always "true".
                        DeviceItem newDevice = new DeviceItem(
                              macNodes[z]["id"].InnerText.ToString()
                            , macNodes[z]["name"].InnerText.ToString()
                            , macNodes[z]["zoneid"].InnerText.ToString()
                            , macNodes[z]["order"].InnerText.ToString()
                            , "MACRO"
                            , parseImg("Macro.gif")
                            , macNodes[z]["status"].InnerText.ToString()
                            , ""
                            , macNodes[z]["priority"].InnerText.ToString()
                            , macNodes[z]["enabled"].InnerText.ToString()
                            , ""
                            , ""
                            , "true"
                            , "MACRO"
                        );
                        DeviceObject.DeviceItems.Add(newDevice);
                    }
                }
            }

            // if no devices exist in the specified zone
            if (DeviceObject.DeviceItems.Count == 0)
            {
                // The placeholder carries the requested zone ID and class GENERIC; addDevice
                // relies on both, first to accept a new device for this zone and then to remove
                // this row.
                DeviceObject.DeviceItems.Add(new DeviceItem(
                          "0"
                        , "No Device"
                        , zoneID.ToString()
                        , "0"
                        , "GENERIC"
                        , parseImg("Lights.gif")
                        , "Unknown Device Status (GEN)"
                        , "P14"
                        , "X10"
                        , "CM15A"
                        , ""
                        , ""
                        , ""
                        , "GENERIC"
                ));
            }
        }
    }
}
