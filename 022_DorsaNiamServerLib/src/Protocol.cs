/*
 * Immutable description of a protocol read from one XML element. LoadFromXml returns null for an
 * element without attributes; otherwise the private constructor parses the name, three flags and a
 * command delay, applying defaults and a range check. ToXml writes the same attributes back under
 * the same names that the constructor reads.
 */
using System;
using System.Xml.XPath;

using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib
{
    internal sealed class Protocol : IProtocol
    {
        #region Variables
        private string _name;
        private bool _saveLevel;        
        private bool _canEnroll;
        private bool _forcedList;
        private int _automationCmdsDelay;
        #endregion // Variables

        #region Utility static
        public static IProtocol LoadFromXml(XPathNavigator xnav)
        {
            if (xnav.HasAttributes)
                return new Protocol(xnav);
            return null;
        }       

        private Protocol(XPathNavigator xnav)
        {
            // A missing name reads as an empty string and is stored in upper case.
            _name = xnav.GetAttribute("name", xnav.NamespaceURI).ToUpper();            
            // bool.TryParse accepts only true or false, in any case, so a missing value or "Y"
            // falls back: saveLevel and canEnroll to false, forcedAddressList to true.
            if (!bool.TryParse(xnav.GetAttribute("saveLevel", xnav.NamespaceURI), out _saveLevel))
                _saveLevel = false;
            if (!bool.TryParse(xnav.GetAttribute("canEnroll", xnav.NamespaceURI), out _canEnroll))
                _canEnroll = false;
            if (!bool.TryParse(xnav.GetAttribute("forcedAddressList", xnav.NamespaceURI), out _forcedList))
                _forcedList = true;
            // A missing or non-numeric delay takes SrvUtil.DELAY_AFTER_DEVICE.
            if (!int.TryParse(xnav.GetAttribute("automationCmdsDelay", xnav.NamespaceURI), out _automationCmdsDelay))
                _automationCmdsDelay = SrvUtil.DELAY_AFTER_DEVICE;

            // The range check runs after defaulting and includes both limits, so a value equal to
            // DELAY_MINIMUM or DELAY_MAXIMUM is accepted; anything outside makes construction
            // throw.
            if (_automationCmdsDelay < SrvUtil.DELAY_MINIMUM 
                || _automationCmdsDelay > SrvUtil.DELAY_MAXIMUM)
                throw new ArgumentException(string.Format("Invalid delay value [{0}] for protocol [{1}] in XML definition file. MUST be between [{2}-{3}]", _automationCmdsDelay, _name, SrvUtil.DELAY_MINIMUM, SrvUtil.DELAY_MAXIMUM));
        }
        #endregion Utility static

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return "protocol"; }
        }

        public string ToXml()
        {
            // Only the name is passed through GetValidXmlText; the delay is written as a plain
            // integer.
            return string.Format("<{0} name='{1}' saveLevel='{2}' canEnroll='{3}' forcedAddressList='{4}' automationCmdsDelay='{5}'/>\n",
                XmlElementName, SrvUtil.GetValidXmlText(Name),
                ApiUtil.BoolToStr(_saveLevel),ApiUtil.BoolToStr(_canEnroll),
                ApiUtil.BoolToStr(_forcedList), _automationCmdsDelay);
        }

        #endregion

        #region IProtocol Members

        public string Name
        {
            get { return _name; }
        }

        public bool SaveLevel
        {
            get { return _saveLevel; }
        }
        
        public bool CanEnroll
        {
            get { return _canEnroll; }
        }

        public bool ForcedAddressList
        {
            get { return _forcedList; }
        }

        public int AutomationCmdsDelay
        {
            get { return _automationCmdsDelay; }
        }
        #endregion
    }
}
