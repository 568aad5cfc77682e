/*
 * Builds a named group of condition properties from an XML element and writes it back as XML.
 * LoadFromXml takes the name attribute, creates each child through
 * ModuleConditionProperty.LoadFromXml and stores it keyed by the property's name. ToXml emits a
 * group element around each property's own XML.
 */
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using System.Xml.XPath;
using System;
using System.Collections.Generic;

namespace DorsaNia.mServer.Lib
{
    internal sealed class CondPropertyGroup : IModuleCondPropGrp, IWithName, IToXmlStr
    {
        private string                                   _grpName;
        private IDictionary<string,IModuleCondProperty>   _properties;

        #region IModConditionGroup Members
        public static IModuleCondPropGrp LoadFromXml(XPathNavigator xnav)
        {
            // An element with no attributes yields null instead of a group, while a missing name
            // attribute reads as the empty string.
            if( xnav.HasAttributes)
            {
                string name = xnav.GetAttribute("name", xnav.NamespaceURI);
                CondPropertyGroup res = new CondPropertyGroup( name );

                // The navigator itself is moved, so the caller gets it back positioned on the last
                // child rather than on the group element.
                if(xnav.MoveToFirstChild())
                {
                    do
                    {
                        IModuleCondProperty prop = ModuleConditionProperty.LoadFromXml(xnav);
                        if (prop != null)
                            res.AddProperty(prop);

                    } while(xnav.MoveToNext());
                }

                return res;
            }

            return null;
        }

        private CondPropertyGroup(string name)
        {
            _grpName        = name.ToUpper();
            _properties     = new Dictionary<string, IModuleCondProperty>(3);
        }

        public void AddProperty(IModuleCondProperty property)
        {
            // Dictionary.Add throws ArgumentException for a second property with the same name,
            // and the cast throws InvalidCastException if the property does not implement
            // IWithName.
            _properties.Add(((IWithName)property).Name, property);
        }
        #endregion

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return "group"; }
        }

        public string ToXml()
        {
            string res;
            IPooledBuffer sb = BuffersManager.GetBuffer();

            try
            {
                sb.AppendFormat("<{0} name='{1}'>\n", this.XmlElementName, SrvUtil.GetValidXmlText( this.Name ) );

                // Dictionary enumeration order decides the output order, which need not follow the
                // source document.
                foreach(IModuleCondProperty prop in _properties.Values)
                    sb.Append( ((IToXmlStr)prop).ToXml() );

                sb.AppendFormat("</{0}>\n", this.XmlElementName);
                res = sb.ToString();
            }
            finally
            {
                BuffersManager.ReleaseBuffer(sb);
            }

            return res;
        }
        #endregion

        #region IModuleCondPropGrp Members

        public string Name
        {
            get { return _grpName; }
        }

        public IDictionary<string, IModuleCondProperty> Properties
        {
            get { return _properties; }
        }

        public string[] AllowedProps
        {
            get
            {
                ICollection<string> keys = _properties.Keys;
                string[] result = new string[keys.Count];

                keys.CopyTo(result, 0);
                return result;
            }
        }

        public bool PropertyExists(string propName)
        {
            // Only the argument is upper-cased, so a lookup matches only keys that were stored in
            // upper case, and a null argument throws.
            return _properties.ContainsKey( propName.ToUpper() );
        }

        #endregion
    }
}
