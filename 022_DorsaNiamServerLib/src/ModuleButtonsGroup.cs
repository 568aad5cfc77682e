/*
 * Loads a named, ordered group of UI commands from an XML element and writes it back. A child
 * whose name is 'null', in any case, becomes a ModuleCmdLink, and any other child becomes a
 * ModuleCommand that carries its name as the command. Children that load as null are dropped, and
 * the rest keep document order both in Commands and in ToXml.
 */
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace DorsaNia.mServer.Lib
{
    internal sealed class ModuleButtonsGroup : IModuleCmdsGrp, IWithName, IToXmlStr
    {
        private string                      _grpName;
        private IList<IModuleCommand>       _cmds;

        #region IModuleCmdsGrp Members

        public static IModuleCmdsGrp LoadFromXml(XPathNavigator xnav)
        {
            // Unlike CondPropertyGroup, this accepts an element without attributes: a missing name
            // reads as the empty string and becomes the group's name.
            string name = xnav.GetAttribute("name", xnav.NamespaceURI);
            ModuleButtonsGroup res = new ModuleButtonsGroup(name);

            // The loop moves the caller's navigator and leaves it on the last child. ModuleCommand
            // clones the navigator before it descends, so this sibling walk stays intact.
            if (xnav.MoveToFirstChild())
            {
                do
                {
                    name = xnav.GetAttribute("name", xnav.NamespaceURI);
                    IModuleCommand cmd = string.Compare(name, "null", true) == 0 ? ModuleCmdLink.LoadFromXml(xnav) :
                                                                                   ModuleCommand.LoadFromXml(xnav, name);
                    if (cmd != null)
                        res.AddButton(cmd);

                } while (xnav.MoveToNext());
            }

            return res;
        }

        private ModuleButtonsGroup(string name)
        {
            _grpName = name.ToUpper();
            _cmds    = new List<IModuleCommand>(4);
        }

        private void AddButton(IModuleCommand button)
        {
            // The group is a list, so duplicate command names are all kept.
            _cmds.Add(button);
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
                sb.AppendFormat("<{0} name='{1}'>\n", this.XmlElementName, SrvUtil.GetValidXmlText(this.Name));

                foreach(IModuleCommand comp in _cmds)
                    sb.Append( ((IToXmlStr)comp).ToXml() );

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

        #region IModuleCmdsGrp Members

        public string Name
        {
            get { return _grpName; }
        }

        public IList<IModuleCommand> Commands
        {
            get { return _cmds; }
        }

        #endregion
    }
}
