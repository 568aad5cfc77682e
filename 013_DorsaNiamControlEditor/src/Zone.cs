/*
 * Stores a zone's id, name and order, all strings. The id is fixed at construction, the order can
 * be read and changed, and the name can only be replaced, with ToString as its one reader.
 */
namespace DorsaNia.mControlEditor
{
    public class Zone
    {
        string _id;
        string _name;
        string _order;

        public Zone(string id,string name,string order)
        {
            _id = id;
            _name = name;
            _order = order;
        }
        public override string ToString()
        {
            return _name;
        }
        public string ID
        {
            get{return _id;}
        }
        public string Order
        {
            get{return _order;}
            set{_order = value;}
        }
        public string Name
        {
            set{_name = value;}
        }
    }
}
