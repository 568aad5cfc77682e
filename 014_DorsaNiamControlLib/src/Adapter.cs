/*
 * Holds one adapter definition read from an XML element: the base and load attributes, typed child
 * elements, and name/value aparam children stored through ParamsHolder. Construct must run before
 * any property is read; until then every field holds its default. PORT and DISPLAY-AS are taken
 * from the stored parameters after the child loop, so they reflect aparam entries wherever those
 * appear in the element. Name, Id and the string key all come from the base attribute.
 */
using System;
using System.Xml;
using DorsaNia.mHome.Api;

namespace DorsaNia.mControl.Lib
{
    /// <summary>
    /// Encapsulates adapter information in the database
    /// </summary>
    public sealed class Adapter : ParamsHolder, IWithName, IHasKey<string>
    {
        #region Fields

        /// <summary>
        /// Set by Construct from the load attribute, compared to "Y" ignoring case, so "y" and "Y"
        /// give true and any other value gives false.
        /// </summary>
        private Boolean _loaded;
        private Boolean _inputonly;
        private Int32 _vmajor;
        private Int32 _vminor;
        private String _baseName;
        private String _protocol;
        private String _port;
        private String _ports;
        private String _displayAs;
        private String _enrolledList;

        #endregion

        #region Public Methods

        /// <summary>
        /// A missing base or load attribute dereferences null and throws NullReferenceException.
        /// Non-numeric version text makes Int32.Parse throw, and input-only text other than true or
        /// false makes Boolean.Parse throw. Unrecognised child elements are skipped.
        /// </summary>
        public override void Construct(XmlNode node)
        {
            this._baseName = node.Attributes["base"].Value;
            this._loaded = 0 == String.Compare("Y", node.Attributes["load"].Value, true);

            foreach (XmlNode nd in node.ChildNodes)
            {
                switch (nd.Name)
                {
                    case "aparam":
                        // AddParam uses Dictionary.Add, so a second aparam with the same name, as
                        // judged by the holder's comparer, throws ArgumentException.
                        this.AddParam(nd.Attributes["name"].Value, nd.Attributes["value"].Value);
                        break;
                    case "protocol":
                        this._protocol = nd.InnerText;
                        break;
                    case "version-major":
                        this._vmajor = Int32.Parse(nd.InnerText);
                        break;
                    case "version-minor":
                        this._vminor = Int32.Parse(nd.InnerText);
                        break;
                    case "ports-list":
                        this._ports = nd.InnerText;
                        break;
                    case "input-only":
                        this._inputonly = Boolean.Parse(nd.InnerText);
                        break;
                    case "enrolled-list":
                        this._enrolledList = nd.InnerText;
                        break;
                }
            }
            // Read only after every child has been processed, so an aparam named PORT is found
            // whatever its position; when it is absent, Port is the empty string.
            this._port = this.GetParamStr("PORT", String.Empty);
            this._displayAs = this.GetParamStr("DISPLAY-AS", String.Empty);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the base name of this adapter
        /// </summary>
        public String Id
        {
            get
            {
                return this._baseName;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the adapter is loaded
        /// </summary>
        public Boolean Loaded
        {
            get
            {
                return this._loaded;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the adapter only lets other devices to control it
        /// </summary>
        public Boolean InputOnly
        {
            get
            {
                return this._inputonly;
            }
        }

        /// <summary>
        /// Gets the version of this instance of the adapter
        /// </summary>
        public String Version
        {
            get
            {
                // The minor part is padded to two digits: major 2 with minor 5 gives "2.05", and
                // minor 12 gives "2.12".
                return String.Format("{0}.{1:0#}", this._vmajor, this._vminor);
            }
        }

        /// <summary>
        /// Gets the adapter protocol
        /// </summary>
        public String Protocol
        {
            get
            {
                return this._protocol;
            }
        }

        public String Port
        {
            get
            {
                return this._port;
            }
        }

        public String Ports
        {
            get
            {
                return this._ports;
            }
        }

        /// <summary>
        /// Gets the name of this instance of the adapter
        /// </summary>
        public String Name
        {
            get
            {
                // Returns the same value as Id, so the name and the IHasKey key are both the base
                // attribute.
                return this.Id;
            }
        }

        public String DisplayAs
        {
            get
            {
                return this._displayAs;
            }
        }

        public String EnrolledList
        {
            get
            {
                return this._enrolledList;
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
