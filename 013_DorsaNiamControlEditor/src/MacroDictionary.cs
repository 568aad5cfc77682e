/*
 * Keeps Macro objects under string keys on top of DictionaryBase, with a typed indexer and add,
 * contains and remove calls. Macros copies the values into a new ArrayList whose order follows the
 * underlying hashtable, not the order of insertion.
 */
using System;
using System.Collections;

namespace DorsaNia.mControlEditor
{
    public class MacroDictionary : DictionaryBase 
    {
        public MacroDictionary()
        {

        }
	    /// <summary>
	    /// Reading a missing key returns null, as the underlying hashtable does; setting a key adds
	    /// it or overwrites it.
	    /// </summary>
	    public Macro this[string key]
	    {
		    get{ return((Macro)Dictionary[key]); }
		    set{Dictionary[key]=value;}
	    }
        public System.Collections.ICollection Keys
		{
			get{return(Dictionary.Keys);}
		}
		public System.Collections.ICollection Values
		{
			get{return(Dictionary.Values);}
		}
		public void Add(string key, Macro macro)
		{
			Dictionary.Add(key, macro);
		}
		public bool Contains(string key)
		{
			return(Dictionary.Contains(key));
		}
		public void Remove(string key)
		{
			Dictionary.Remove(key);
		}
        public ArrayList Macros()
        {
            ArrayList _array = new ArrayList();
            
            foreach(Macro _macro in Dictionary.Values)
            {
                _array.Add(_macro);
            }
            return _array;
        }
    }
}
