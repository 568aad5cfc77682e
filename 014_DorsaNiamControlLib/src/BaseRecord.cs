/*
 * Provides the shared parsing of id, name and, for BaseRecord, order child elements for simple
 * records. BaseRecordNoOrder reads id and name. BaseRecord calls that first and then scans the
 * same children again for order. Records are keyed by their integer id, and the name serves as
 * both the string key and the ToString text.
 */
using System;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
    /// <summary>
    /// A record with an id and a name
    /// </summary>
    public abstract class BaseRecordNoOrder : IBaseRecordNoOrder
    {
        #region Fields

        private Int32 _id;
        private String _name;

        #endregion

        #region Public / Sealed Methods

        /// <summary>
        /// Loads record info from XML fragment
        /// </summary>
        /// <param name="node">XmlNode to load info</param>
        public virtual void Construct(XmlNode node)
        {
            // A child element that is absent leaves its field at the default: Id 0 and Name null.
            // A repeated id or name child overwrites the earlier value.
            XmlNodeList lstNodes = node.ChildNodes;
            foreach (XmlNode nd in lstNodes)
            {
                switch (nd.Name)
                {
                    case "id":
                        // Int32.Parse throws FormatException on non-numeric text and
                        // OverflowException on out-of-range text.
                        this._id = Int32.Parse(nd.InnerText);
                        break;
                    case "name":
                        this._name = nd.InnerText;
                        break;
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the record id
        /// </summary>
        public Int32 Id
        {
            get
            {
                return this._id;
            }
        }

        /// <summary>
        /// Gets the record name
        /// </summary>
        public String Name
        {
            get
            {
                return this._name;
            }
        }
        #endregion

        #region Overrides

        public override string ToString()
        {
            return this.Name;
        }
        #endregion

        #region IHasKey<Int32> Members

        public Int32 Key
        {
            get 
            {
                return _id;
            }
        }

        #endregion

        #region IHasKey<String> Members

        String IHasKey<String>.Key
        {
            get { return this.Name; }
        }

        #endregion
    }

    public abstract class BaseRecord : BaseRecordNoOrder, IBaseRecord
    {
        private Int32 _order;

        public override void Construct(XmlNode node)
        {
            // Base parsing runs first so that id and name are set, even though this pass looks
            // only for order. A missing order child leaves Order at 0.
            base.Construct(node);
            XmlNodeList lstNodes = node.ChildNodes;
            foreach (XmlNode nd in lstNodes)
            {
                switch (nd.Name)
                {
                    case "order":
                        this._order = Int32.Parse(nd.InnerText);
                        break;
                }
            }
        }

        #region IWithOrder Members
        public Int32 Order
        {
            get
            {
                return this._order;
            }
        }
        #endregion
    }
}
