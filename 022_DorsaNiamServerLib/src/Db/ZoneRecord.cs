/*
 * Holds a zone's id, name and display order from BaseRecord and writes them out as a Zone XML
 * element.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Db
{
    class ZoneRecord : BaseRecord, IToXmlStr
    {
        public ZoneRecord(int id, string name, int order)
            : base(id, name, order)
        {
        }

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return "Zone"; }
        }

        /// <summary>
        /// Builds the element in a pooled buffer. A failure while formatting is logged and the
        /// closing tag is still added in finally, then the buffer is released after its text is
        /// copied.
        /// </summary>
        public virtual string ToXml()
        {
            IPooledBuffer buf = BuffersManager.GetBuffer();
            buf.Append("<" + XmlElementName + ">\n");
            try
            {
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this.ID);
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(this.Name));
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "order", this.Order);
            }
            catch (Exception ex)
            {
                mServerManager.LogEx(ex);
            }
            finally
            {
                buf.AppendFormat("</{0}>\n", XmlElementName);
            }

            string strRet = buf.ToString();
            BuffersManager.ReleaseBuffer(buf);
            return strRet;
        }

        #endregion
    }
}
