/*
 * Keeps Zone objects under string keys on top of DictionaryBase, with a typed indexer and add,
 * contains and remove calls. ListValues takes a snapshot of the zones as a new list.
 */
using System;
using System.Collections;

namespace DorsaNia.mControlEditor
{
    public class ZoneDictionary : DictionaryBase
    {
        public Zone this[string key]
        {
            get { return ((Zone)Dictionary[key]); }
            set { Dictionary[key] = value; }
        }
        public System.Collections.ICollection Keys
        {
            get { return (Dictionary.Keys); }
        }
        public System.Collections.ICollection Values
        {
            get { return (Dictionary.Values); }
        }
        public void Add(string key, Zone zone)
        {
            Dictionary.Add(key, zone);
        }
        public bool Contains(string key)
        {
            return (Dictionary.Contains(key));
        }
        public void Remove(string key)
        {
            Dictionary.Remove(key);
        }
        /// <summary>
        /// Each read builds a fresh ArrayList by walking Values with an enumerator, so adding or
        /// removing items in the result does not touch the dictionary. The Zone objects inside are
        /// shared, though, so changing a zone's Order or Name shows up in the dictionary too. The
        /// list follows hashtable order, which need not match insertion order or the zones' Order
        /// values.
        /// </summary>
        public IList ListValues
        {
            get
            {
                ArrayList _returnList = new ArrayList();

                IEnumerator enumerator = Values.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    _returnList.Add(enumerator.Current);
                }
                return _returnList;
            }
        }
    }
}
