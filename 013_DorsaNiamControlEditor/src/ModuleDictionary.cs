/*
 * Keeps Module objects under string keys on top of DictionaryBase, with a typed indexer and add,
 * contains and remove calls. Filter returns the modules whose Protocol equals any entry of a given
 * protocol list.
 */
using System;
using System.Collections;

namespace DorsaNia.mControlEditor
{
    public class ModuleDictionary : DictionaryBase
    {
        public Module this[string key]
        {
            get { return ((Module)Dictionary[key]); }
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
        public void Add(string key, Module module)
        {
            Dictionary.Add(key, module);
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
        /// The outer loop runs over the protocol list and the inner loop over all modules, so
        /// results are grouped by protocol in list order. For example, the list "A", "B" with
        /// modules M1(A), M2(B) and M3(A) gives M1 and M3, then M2. A protocol listed twice adds
        /// its modules twice, and a non-string entry makes the cast throw.
        /// </summary>
        public ArrayList Filter(ArrayList protocol)
        {
            ArrayList _filtered = new ArrayList();
            for (int n = 0; n < protocol.Count; n++)
            {
                foreach (Module _module in Dictionary.Values)
                {
                    if ((string)protocol[n] == _module.Protocol)
                    {
                        _filtered.Add(_module);
                    }
                }
            }
            return _filtered;
        }
    }
}
