/*
 * Records one device's id, name, order, zone id and module type, all strings fixed by the
 * constructor. ToString returns the name, and ZoneID is the value DeviceDictionary.Filter matches
 * on.
 */
namespace DorsaNia.mControlEditor
{
    public class Device
    {
        string _id;
        string _name;
        string _order;
        string _zoneid;
        string _moduleType;

        public Device(string id, string name, string order, string zoneid,string module)
        {
            _id = id;
            _name = name;
            _order = order;
            _zoneid = zoneid;
            _moduleType = module;
        }
        public override string ToString()
        {
            return _name;
        }
        public string ZoneID
        {
            get{return _zoneid;}
        }
        public string ID
        {
            get{return _id;}
        }
        public string ModuleType
        {
            get{return _moduleType;}
        }
    }
}
