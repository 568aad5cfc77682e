using System;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
    /// <summary>
    /// Encapsulates information for a mControl supported protocol
    /// </summary>
    public sealed class ProtocolRec : IWithName, IHasKey<string>
    {
        private String _name;
        private Boolean _saveLevel;
        private Boolean _canEnroll;
        private Boolean _forcedAddressList;

        #region IWithName Members

        /// <summary>
        /// All four attributes are required: a missing one throws NullReferenceException, and a
        /// value other than "True" or "False" throws FormatException, which CreateList catches so
        /// the protocol is dropped.
        /// </summary>
        public void Construct(XmlNode node)
        {
            this._name = node.Attributes["name"].Value;
            this._saveLevel = Boolean.Parse(node.Attributes["saveLevel"].Value);
            this._canEnroll = Boolean.Parse(node.Attributes["canEnroll"].Value);
            this._forcedAddressList = Boolean.Parse(node.Attributes["forcedAddressList"].Value);
        }

        public String Name
        {
            get { return this._name; }
        }

        #endregion

        #region Boolean properties

        /// <summary>
        /// Gets a value indicating whether the protocol can save brightness level
        /// </summary>
        public Boolean SaveLevel
        {
            get
            {
                return this._saveLevel;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the protocol allows devices to enroll
        /// </summary>
        public Boolean CanEnroll
        {
            get
            {
                return this._canEnroll;
            }
        }

        /// <summary>
        /// Gets a value indicating whether device address list is forced
        /// </summary>
        public Boolean ForcedAddressList
        {
            get 
            {
                return this._forcedAddressList; 
            }
        }

        #endregion

        #region IHasKey<string> Members

        string IHasKey<string>.Key
        {
            get { return this.Name; }
        }

        #endregion
    }
}
