using System;
using System.Collections;

namespace DorsaNia.mControlEditor
{
    /// <summary>
    /// String-keyed IR command store; Add throws on a duplicate key.
    /// </summary>
    public class IRCommandDictionary : DictionaryBase
    {
	    public IRCommand this[string key]
	    {
		    // A missing key gives null and a null key throws.
		    get{ return((IRCommand)Dictionary[key]); }
	    }
		public void Add(string key, IRCommand command)
		{
			Dictionary.Add(key, command);
		}
		public bool Contains(string key)
		{
			return(Dictionary.Contains(key));
		}
        /// <summary>
        /// A new list in the Hashtable's order, not the order of Add.
        /// </summary>
        public ArrayList IRCommands()
        {
            ArrayList _array = new ArrayList();

            foreach(IRCommand _command in Dictionary.Values)
            {
                _array.Add(_command);
            }
            return _array;
        }
    }
}
