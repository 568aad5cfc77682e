/*
 * Represents a command entry that points to a UI class and a URL page rather than naming a
 * command. ToXml writes name='null', which ModuleButtonsGroup.LoadFromXml reads back as a link, so
 * the entry keeps its kind across a save and reload.
 */
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using System.Collections.Generic;
using System.Xml.XPath;

namespace DorsaNia.mServer.Lib
{
    internal sealed class ModuleCmdLink : IModuleCommand, IToXmlStr
    {
        private string                  _uiclass;
        private string                  _page;
        private IList<IModuleComponent> _parameters;

        #region IModuleCommand Members

        public static IModuleCommand LoadFromXml(XPathNavigator xnav)
        {
            if( xnav.HasAttributes)
                return new ModuleCmdLink(xnav);
            return null;
        }

        private ModuleCmdLink(XPathNavigator xnav)
        {
            // A missing uiClass or urlPage attribute reads as the empty string.
            _uiclass    = xnav.GetAttribute("uiClass", xnav.NamespaceURI);
            _page       = xnav.GetAttribute("urlPage", xnav.NamespaceURI);
            // Components stays null here, unlike ModuleCommand's empty list, so callers must test
            // for null before iterating.
            _parameters = null;
        }
        #endregion

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return "command"; }
        }

        public string ToXml()
        {
            string res = string.Format("\t<{0} name='null' uiClass='{1}' urlPage='{2}' />\n", this.XmlElementName, SrvUtil.GetValidXmlText(_uiclass), SrvUtil.GetValidXmlText(_page));
            return res;
        }
        #endregion

        #region IModuleCommand Members

        /// <summary>
        /// This fixed value matches the name marker that routes loading to this class.
        /// </summary>
        public string Command
        {
            get { return "null"; }
        }

        public string Description
        {
            get { return string.Empty; }
        }

        public string UiClass
        {
            get { return _uiclass; }
        }

        public string UrlPage
        {
            get { return _page; }
        }

        public IList<IModuleComponent> Components
        {
            get { return _parameters; }
        }
        #endregion
    }
}
