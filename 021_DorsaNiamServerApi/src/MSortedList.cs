/*
 * A sorted list that renders itself as one XML element, named when the list is built, enclosing
 * the XML of each value that implements IToXmlStr.
 */
using System.Collections;

using DorsaNia.mHome.Api;



namespace DorsaNia.mServer.Api
{
	public class mSortedList : SortedList, IToXmlStr
	{
        private string _xmlNodeName = null;
        
        public mSortedList(string xmlNodeName)
        {
            _xmlNodeName = xmlNodeName;
        }
        
        
        #region IToXmlStr Members
        public string ToXml()
        {
            // use the buffer mechanism built into the framework 
            IPooledBuffer bsb = BuffersManager.GetBuffer();

            try
            {
                bsb.Append("<" + _xmlNodeName + ">\n");
                
                try
                {
                    // Holds SyncRoot while enumerating, so writers that lock SyncRoot wait until
                    // the XML is built. Values without IToXmlStr are skipped.
                    lock (this.SyncRoot)
                    {
                        foreach (DictionaryEntry de in this)
                        {
                            if (de.Value is IToXmlStr)
                                bsb.Append(((IToXmlStr)de.Value).ToXml());
                        }
                    }
                }
                finally
                {
                    // Appended even when a value's ToXml throws. The exception still propagates,
                    // and the outer finally releases the buffer.
                    bsb.Append("</" + _xmlNodeName + ">\n\n");
                }
    
                return bsb.ToString();
            }
    
            finally
            {
                BuffersManager.ReleaseBuffer(bsb);
            }
        } // end ToXml()
        #endregion
	}
}
