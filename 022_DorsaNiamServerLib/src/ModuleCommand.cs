/*
 * Represents a named command with a description, a UI class and an ordered list of components, all
 * loaded from one XML element. The caller supplies the command name, and the child elements become
 * components through ModuleComponent.LoadFromXml. ToXml writes a self-closing element when there
 * are no components, and otherwise an element that encloses each component's own XML.
 */
using System.Collections.Generic;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using System.Xml.XPath;

namespace DorsaNia.mServer.Lib
{
    internal sealed class ModuleCommand : IModuleCommand, IToXmlStr
    {
        private string                                _command;
        private string                                _uiClass;
        private string                                _description;
        private IList<IModuleComponent>               _comps;

        #region IModuleCommand Members

        public static IModuleCommand LoadFromXml(XPathNavigator xnav, string command)
        {
            if( xnav.HasAttributes)
                return new ModuleCommand(xnav, command);
            return null;
        }

        private ModuleCommand(XPathNavigator xnav, string command)
        {
            // The name comes from the caller, which has already read this element's name attribute
            // to choose this class over ModuleCmdLink.
            _command        = command;
            _description    = xnav.GetAttribute("description", xnav.NamespaceURI);
            _uiClass        = xnav.GetAttribute("uiClass", xnav.NamespaceURI);
            _comps          = new List<IModuleComponent>();

            if (xnav.HasChildren)
            {
                // Working on a clone keeps the descent into children from moving the caller's
                // navigator, which ModuleButtonsGroup still needs for MoveToNext over sibling
                // commands.
                xnav = xnav.CreateNavigator();
                if (xnav.MoveToFirstChild())
                {
                    do
                    {
                        IModuleComponent comp = ModuleComponent.LoadFromXml(xnav);
                        // Children that load as null are skipped, so the list can be shorter than
                        // the number of child elements.
                        if (comp != null)
                            _comps.Add(comp);

                    } while (xnav.MoveToNext());
                }
            }
        }

        #endregion

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return "command"; }
        }

        public string ToXml()
        {
            string res;
            IPooledBuffer sb = BuffersManager.GetBuffer();

            try
            {
                sb.AppendFormat("\t<{0} name='{1}' description='{2}' uiClass='{3}'", this.XmlElementName,
                                                                                    SrvUtil.GetValidXmlText(_command),
                                                                                    SrvUtil.GetValidXmlText(_description),
                                                                                    SrvUtil.GetValidXmlText(_uiClass) );

                // For example, a command with no components becomes a single line ending in ' />'.
                // A command with two components becomes an opening line, the two component strings
                // and a closing tag.
                if(_comps == null || _comps.Count == 0)
                    sb.AppendFormat(" />\n");
                else
                {
                    sb.AppendFormat(">\n");

                    foreach(IModuleComponent comp in _comps)
                        sb.Append( ((IToXmlStr)comp).ToXml() );

                    sb.AppendFormat("</{0}>\n", this.XmlElementName);
                }

                res = sb.ToString();
            }
            finally
            {
                BuffersManager.ReleaseBuffer(sb);
            }

            return res;
        }

        #endregion

        #region IModuleCommand Members

        public string Command
        {
            get { return _command; }
        }

        public string Description
        {
            get { return _description; }
        }

        public string UiClass
        {
            get { return _uiClass; }
        }

        /// <summary>
        /// Commands never carry a page; only ModuleCmdLink returns one.
        /// </summary>
        public string UrlPage
        {
            get { return string.Empty; }
        }

        public IList<IModuleComponent> Components
        {
            get { return _comps; }
        }

        #endregion
    }
}
