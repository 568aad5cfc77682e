/*
 * Enumerates only those devices in a device list whose DProtocol is one of an adapter's supported
 * protocols. The constructor loads the protocol names as keys of a sorted list that serves as a
 * set, and wraps the device list in its lazy Filter. Reset then draws a fresh enumerator from that
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using DorsaNia.mServer.Api;
using System.Xml.Schema;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib
{
    internal class DeviceEnumerator : IEnumerator<AbstractDevice>
    {
        private SortedList<string, Object>  _aprotocols;
        private IEnumerable<AbstractDevice> _enumerable;
        private IEnumerator<AbstractDevice> _devEnum;

        public DeviceEnumerator(AbstractAdapterDriver adapter, mSortedList<int, AbstractDevice> devList)
        {
            string[] protos = adapter.SupportedProtocols;
            _aprotocols     = new SortedList<string,object>(protos.Length);

            // SortedList.Add throws ArgumentException if the adapter reports the same protocol
            // twice, and protocol matching is case-sensitive.
            foreach(string proto in protos)
                _aprotocols.Add(proto, null);

            _enumerable = devList.Filter(this.SupportsProtocol);
            this.Reset();
        }

        private bool SupportsProtocol(AbstractDevice dev)
        {
            return _aprotocols.ContainsKey(dev.DProtocol);
        }

        #region IEnumerator<AbsDevice> Members

        public AbstractDevice Current
        {
            get { return _devEnum.Current; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _aprotocols.Clear();
            _aprotocols = null;
        }

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get { return _devEnum.Current; }
        }

        public bool MoveNext()
        {
            return _devEnum.MoveNext();
        }

        public void Reset()
        {
            // Because Filter is an iterator, each new enumerator scans the device list from its
            // start, so Reset sees the list's current contents.
            _devEnum = _enumerable.GetEnumerator();
        }

        #endregion
    }
}
