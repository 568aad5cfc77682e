/*
 * Parses the command UI description for device modules: a named group holds commands, and each
 * command holds the input components its UI shows. Each level's Construct walks its element's
 * children and builds the level below, so calling Construct on a group builds the whole tree.
 * Attributes on commands and components are read through Helper, so missing ones become empty
 * strings. The group's name attribute is required.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
    public sealed class ModuleComponent
    {
        private string _label;
        private string _ptype;
        private string _psubType;
        private string _pvals;
        private string _invalidMsg;
        private string _deflt;
        private bool _masked;

        /// <summary>
        /// Every attribute is optional here, and an absent one leaves the matching property as the
        /// empty string.
        /// </summary>
        public void Construct(XmlNode node)
        {
            this._label = Helper.GetAttribute(node, "label");
            this._ptype = Helper.GetAttribute(node, "type");
            this._psubType = Helper.GetAttribute(node, "subType");
            this._pvals = Helper.GetAttribute(node, "values");
            this._deflt = Helper.GetAttribute(node, "default");
            this._invalidMsg = Helper.GetAttribute(node, "InvalidValueMsg");
            // TryParse accepts only "true" or "false" in any letter case. So masked="True" gives
            // true, while "yes" or a missing attribute gives false.
            if (!bool.TryParse(Helper.GetAttribute(node, "masked"), out this._masked))
            {
                this._masked = false;
            }
        }

        public string Label
        {
            get
            {
                return this._label;
            }
        }

        public string ComponentType
        {
            get
            {
                return this._ptype;
            }
        }

        public string ComponentSubType
        {
            get
            {
                return this._psubType;
            }
        }

        public string ComponentVals
        {
            get
            {
                return this._pvals;
            }
        }

        public string DefaultVal
        {
            get
            {
                return this._deflt;
            }
        }

        public string InvalidValueMsg
        {
            get
            {
                return this._invalidMsg;
            }
        }

        public bool IsMasked
        {
            get
            {
                return this._masked;
            }
        }
    }

    public sealed class ModuleCommand : IWithName, IHasKey<string>
    {
        private string _command;
        private string _cmdClass;
        private IList<ModuleComponent> _params;

        public void Construct(XmlNode node)
        {
            _command = Helper.GetAttribute(node, "name");
            _cmdClass = Helper.GetAttribute(node, "uiClass");
            // Only component children are used; other child nodes are skipped.
            foreach (XmlNode nd in node.ChildNodes)
            {
                switch (nd.Name)
                {
                    case "component":
                        ModuleComponent para = new ModuleComponent();
                        para.Construct(nd);
                        // The list is created on the first component, so Parameters stays null for
                        // a command that has none.
                        if (this._params == null)
                        {
                            this._params = new List<ModuleComponent>();
                        }
                        this._params.Add(para);
                        break;
                }
            }
        }

        public string Name
        {
            get
            {
                return this._command;
            }
        }

        public string Command
        {
            get
            {
                // Returns the same name attribute as Name.
                return this._command;
            }
        }

        public string UiClass
        {
            get
            {
                return this._cmdClass;
            }
        }

        public IList<ModuleComponent> Parameters
        {
            get
            {
                return this._params;
            }
        }

        string IHasKey<string>.Key
        {
            get
            {
                return this.Name;
            }
        }
    }

    public sealed class ModuleCommandsGroup : IWithName, IHasKey<string>
    {
        #region Constants

        /// <summary>
        /// Expected total commands
        /// </summary>
        private const int TOTAL_CMDS = 4;

        #endregion

        private string _grpName;
        private IDictionary<string, ModuleCommand> _commands;

        #region IWithName Members

        public void Construct(XmlNode node)
        {
            // A missing name attribute throws NullReferenceException; when the group is loaded
            // through CreateList, it is then left out.
            this._grpName = node.Attributes["name"].Value;

            foreach (XmlNode nd in node.ChildNodes)
            {
                switch (nd.Name)
                {
                    case "command":
                        ModuleCommand cmd = new ModuleCommand();
                        cmd.Construct(nd);
                        if (this._commands == null)
                        {
                            // Created lazily, so Commands is null for a group with no command
                            // children.
                            this._commands = new Dictionary<string,ModuleCommand>(TOTAL_CMDS);
                        }
                        // Dictionary.Add throws ArgumentException when two commands share a name,
                        // which stops parsing of this group.
                        this._commands.Add(cmd.Name, cmd);
                        break;
                }
            }
        }

        public string Name
        {
            get { return this._grpName; }
        }

        #endregion

        public IDictionary<string, ModuleCommand> Commands
        {
            get 
            {
                return this._commands;
            }
        }

        #region Public methods

        /// <summary>
        /// Needs at least one command to have been parsed, because otherwise _commands is null and
        /// reading it throws NullReferenceException. Each call returns a fresh array of command
        /// names in the dictionary's enumeration order.
        /// </summary>
        public string[] AllowedCmds
        {
            get 
            {
                ICollection<string> cmdKeys = this._commands.Keys;
                string[] cmds = new string[cmdKeys.Count];
                cmdKeys.CopyTo(cmds, 0);
                return cmds;
            }
        }

        /// <summary>
        /// Matches the command name exactly, case-sensitively, under the dictionary's default
        /// comparer. The same non-empty precondition as AllowedCmds applies.
        /// </summary>
        public bool CmdExists(string propName)
        {
            return this._commands.ContainsKey(propName);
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
