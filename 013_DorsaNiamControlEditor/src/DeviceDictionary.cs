/*
 * Keeps Device objects under string keys on top of DictionaryBase, with a typed indexer and add,
 * contains and remove calls. Filter scans every stored device and returns a new list of those in
 * one zone.
 */
using System;
using System.Collections;

namespace DorsaNia.mControlEditor
{
    public class DeviceDictionary : DictionaryBase 
    {
        public Device this[string key]
	    {
		    get{ return((Device)Dictionary[key]); }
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
		public void Add(string key, Device device)
		{
			Dictionary.Add(key, device);
		}
		public bool Contains(string key)
		{
			return(Dictionary.Contains(key));
		}
		public void Remove(string key)
		{
			Dictionary.Remove(key);
		}
        /// <summary>
        /// Uses case-sensitive string equality, so devices in zones "1", "1" and "2" filtered by
        /// "1" give two entries. A zone id that no device has yields an empty list, never null.
        /// </summary>
        public ArrayList Filter(string zoneid)
        {
            ArrayList _filtered = new ArrayList();

            foreach(Device _device in Dictionary.Values)
            {
                if(_device.ZoneID == zoneid)
                {
                    _filtered.Add(_device);
                }
            }
            return _filtered;
        }
    }
}
