/*
 * Pairs a macro's id with its name, and ToString returns the name rather than the id.
 */
namespace DorsaNia.mControlEditor
{
    public class Macro
    {
        string _id;
        string _name;

        public Macro(string id, string name)
        {
            _id = id;
            _name = name;
        }
        public override string ToString()
        {
            return _name;
        }
        public string ID
        {
            get{return _id;}
        }
    }
}
