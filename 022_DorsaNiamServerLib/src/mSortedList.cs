/*
 * Extends SortedList with keys that compare case-insensitively when they are strings. It adds an
 * indexer that does not throw on a missing key, a lazy filter and a snapshot copy of the values.
 * It also writes XML output wrapped in an element whose name the caller chooses.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib
{
    internal class mSortedList<TKey, TValue> : SortedList<TKey, TValue>, IToXmlStr
    {
        private class CaselessComparer<T> : IComparer<T>
        {
            #region IComparer<T> Members

            /// <summary>
            /// For string keys, 'Light' and 'LIGHT' compare equal, so adding both throws a
            /// duplicate key exception. Other key types use their default ordering.
            /// </summary>
            public int Compare(T x, T y)
            {
                if(x is string)
                    return string.Compare(x.ToString(), y.ToString(), StringComparison.InvariantCultureIgnoreCase);

                return Comparer<T>.Default.Compare(x, y);
            }

            #endregion
        }

        /// <summary>
        /// All lists with the same key type share one comparer instance, which holds no state.
        /// </summary>
        private static CaselessComparer<TKey>   _myComparer = new CaselessComparer<TKey>();
        private string                          _xmlNodeName;

        public mSortedList(string xmlNodeName) : base(_myComparer)
        {
            _xmlNodeName = xmlNodeName;
        }

        /// <summary>
        /// A missing key reads as null (the default value), since callers test the lookup for null.
        /// </summary>
        public new TValue this[TKey key]
        {
            get { TValue value; TryGetValue(key, out value); return value; }
            set { base[key] = value; }
        }

        internal IEnumerable<TValue> Filter(Predicate<TValue> condition)
        {
            // The filter runs lazily on each enumeration. If the list changes while a consumer is
            // iterating, SortedList's values enumerator throws InvalidOperationException.
            foreach (TValue temp in this.Values)
                if (condition(temp))
                    yield return temp;
        }
        
        internal IList GetValuesList()
        {
            // The values are copied, so the returned list does not follow later changes to this
            // one.
            IList theList = new List<TValue>(this.Count);

           foreach(TValue dev in this.Values)
              theList.Add(dev);
           
           return theList;
        }

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return _xmlNodeName; }
        }

        public string ToXml()
        {
            string res;
            IPooledBuffer sb = BuffersManager.GetBuffer();
            IToXmlStr xEntry;

            try
            {
                sb.AppendFormat("<{0}>\n", _xmlNodeName);

                // The lock is held only while walking the values. Each value must implement
                // IToXmlStr, or the cast throws InvalidCastException.
                lock (this)
                {
                    foreach (TValue entry in this.Values)
                    {
                        xEntry = (IToXmlStr)entry;
                        sb.Append(xEntry.ToXml());
                    }
                }
                sb.AppendFormat("</{0}>\n", _xmlNodeName);
                res = sb.ToString();
            }
            finally
            {
                BuffersManager.ReleaseBuffer(sb);
            }

            return res;
        }

        #endregion
    }
}
