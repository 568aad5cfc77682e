/*
 * Holds one device module definition parsed from an XML element. It reads the base, class and use
 * attributes, keeps mparam name/value children in this ParamsHolder, and stores an optional
 * object-params block in a separate ParamsHolder. Once the children are read, four settings are
 * copied out of the mparam values into fields, while ConditionGrpName is looked up in the
 * parameters on every read. The module is named and keyed by its base attribute.
 */
using System;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
    /// <summary>
    /// Encapsulates device module information in the database
    /// </summary>
    public sealed class DeviceModule : ParamsHolder, IWithName, IHasKey<string>
    {
        #region Fields

        private String _baseName;
        private String _class;
        private Boolean _loaded;
        private ParamsHolder _camParams;
        private String _displayAs;
        private String _mProtocol;
        private String _fieldsGroup;
        private String _defaultImage;

        #endregion

        #region Public Methods

        public override void Construct(XmlNode node)
        {
            this._baseName = node.Attributes["base"].Value;
            this._class = node.Attributes["class"].Value;
            // The use attribute is compared to "Y" ignoring case, and any other value leaves the
            // module not loaded. A missing base, class or use attribute throws
            // NullReferenceException.
            this._loaded = 0 == String.Compare("Y", node.Attributes["use"].Value, true);

            foreach (XmlNode nd in node.ChildNodes)
            {
                switch (nd.Name)
                {
                    case "mparam":
                        this.AddParam(nd.Attributes["name"].Value, nd.Attributes["value"].Value);
                        break;
                    case "object-params":
                        // A fresh holder is created for each object-params element, so when
                        // several appear only the params of the last one are kept.
                        this._camParams = new ParamsHolder();
                        foreach (XmlNode prm in nd.ChildNodes)
                        {
                            // Only children named param, in any letter case, are added; other
                            // nodes inside object-params are ignored.
                            if (0 == String.Compare(prm.Name, "param", true))
                            {
                                this._camParams.AddParam(prm.Attributes["name"].Value, prm.Attributes["value"].Value);
                            }
                        }
                        break;
                }
            }
            // Taken after the loop so that every mparam is already stored; a key that is not
            // present yields the empty string.
            this._displayAs = this.GetParamStr("DISPLAY-AS", String.Empty);
            this._mProtocol = this.GetParamStr("MProtocol", String.Empty);
            this._fieldsGroup = this.GetParamStr("FieldsGrp", String.Empty);
            this._defaultImage = this.GetParamStr("DefaultImage", String.Empty);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the base name of this module
        /// </summary>
        public String Id
        {
            get
            {
                return this._baseName;
            }
        }

        public String Name
        {
            get
            {
                return this._baseName;
            }
        }

        public String Class
        {
            get
            {
                return this._class;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is in use
        /// </summary>
        public Boolean Loaded
        {
            get
            {
                return this._loaded;
            }
        }

        public String ConditionGrpName
        {
            get
            {
                // Looked up on each access rather than cached in Construct.
                return this.GetParamStr("ConditionGrp", String.Empty);
            }
        }

        public String DefaultImage
        {
            get
            {
                return this._defaultImage;
            }
        }

        public String DisplayAs
        {
            get
            {
                return this._displayAs;
            }
        }

        public String MProtocol
        {
            get
            {
                return this._mProtocol;
            }
        }

        public String FieldsGroup
        {
            get
            {
                return this._fieldsGroup;
            }
        }

        #endregion

        #region IHasKey<string> Members

        String IHasKey<String>.Key
        {
            get { return this.Name; }
        }

        #endregion
    }
}
