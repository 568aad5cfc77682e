namespace DorsaNia.mControlEditor
{
    /// <summary>
    /// Identifier and display name of an IR command; ToString returns the name.
    /// </summary>
    public class IRCommand
    {
        string _id;
        string _name;

        public IRCommand(string id, string name)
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
