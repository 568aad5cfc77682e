/*
 * Keeps Adapter objects under string keys on top of DictionaryBase, with a typed indexer and add,
 * contains and remove calls. Adapters copies the current values into a new ArrayList, so adding or
 * removing items in that list leaves the dictionary unchanged.
 */
using System;
using System.Collections;

namespace DorsaNia.mControlEditor
{
    public class AdapterDictionary : DictionaryBase 
    {
	    public Adapter this[string key]
	    {
		    get{ return ((Adapter)Dictionary[key]);}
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
		public ArrayList Adapters()
		{
			ArrayList _array = new ArrayList();
			
			foreach(Adapter _adapter in Dictionary.Values)
			{
				_array.Add(_adapter);
			}
			return _array;
		}
        /// <summary>
        /// Add throws on a key already present, whereas the indexer setter replaces the stored
        /// adapter.
        /// </summary>
        public void Add(string key, Adapter adapter)
		{
			Dictionary.Add(key, adapter);
		}
		public bool Contains(string key)
		{
			return(Dictionary.Contains(key));
		}
		public void Remove(string key)
		{
			Dictionary.Remove(key);
		}
    }
}
