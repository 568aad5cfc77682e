/*
 * Holds one button command, either an action or a trigger, with its id, name, code, display order
 * and a free user object, and writes it out as a Command XML element. The constructor uses the
 * record kind to choose which enum the type name is parsed into. The ID setter keeps a class-wide
 * counter ahead of every id assigned so far, and NextID exposes that counter. Codes for IR actions
 * and IR triggers are normalized through CcfIrCommand when they are set through Code.
 */
using System;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Db
{
    /// <summary>
    /// This record represents information on a button command.
    /// </summary>
    class CommandRecord : IToXmlStr, ICommand
    {
        private int _cmdId;
        private string _cmdName;
        private string _cmdCode;
        /// <summary>
        /// Only one of _actionSrc and _triggerSrc is parsed, chosen by _cmdType; the other keeps
        /// its enum default.
        /// </summary>
        private EMacroActionType _actionSrc;
        private ETrigConditionType _triggerSrc;
        private ECmdRecType _cmdType;
        private int _order;
        private object _userObj;

        /// <summary>
        /// Shared by all instances and raised only by the ID setter, so it is one more than the
        /// highest id assigned so far, or zero if none has been assigned.
        /// </summary>
        private static int _nextID;

        /// <summary>
        /// Constructor for a database record. This is used when loading the config data from file.
        /// </summary>
        public CommandRecord(int id,
                              string name,
                              string code,
                              ECmdRecType istype,
                              string enum_type,
                              int order)
        {
            // Goes through the ID setter, so loading records from file advances NextID.
            this.ID = id;
            _cmdName = name;
            // The code is stored exactly as given here; IR normalization happens only in the Code
            // setter.
            _cmdCode = code;
            _cmdType = istype;
            // Parsing ignores case. A kind other than Action or Trigger, or a name not found in
            // the chosen enum, is logged and the exception is rethrown, so no record is built.
            try
            {
                if (istype.Equals(ECmdRecType.Action))
                {
                    _actionSrc = (EMacroActionType)Enum.Parse(typeof(EMacroActionType), enum_type, true);
                }
                else if (istype.Equals(ECmdRecType.Trigger))
                {
                    _triggerSrc = (ETrigConditionType)Enum.Parse(typeof(ETrigConditionType), enum_type, true);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            catch
            {
                mServerManager.LogErr(String.Format("Unknown action or trigger type: {0} - {1}", istype, enum_type));
                throw;
            }

            _order = order;

            _userObj = null;
        }

        public ECmdRecType OfType
        {
            get { return _cmdType; }
            set { _cmdType = value; } 
        }

        public ETrigConditionType ConditionType
        {
            get
            {
                return _triggerSrc;
            }
        }

        public EMacroActionType ActionType
        {
            get
            {
                return _actionSrc;
            }
        }

        #region ICommandRecord Members

        public int ID
        {
            get { return _cmdId; }
            internal set
            {
                _cmdId = value;
                // Example: assigning ids 3, 7 and then 5 leaves _nextID at 4, then 8, and still 8.
                if (_nextID <= value)
                {
                    _nextID = value + 1;
                }
            }
        }

        public string Code
        {
            get { return _cmdCode; }
            set
            {
                // IR codes are parsed by CcfIrCommand and stored in its native string form, so the
                // getter returns the normalized text rather than the input.
                if ((OfType.Equals(ECmdRecType.Action) && ActionType.Equals(EMacroActionType.IR))
                                 ||
                    (OfType.Equals(ECmdRecType.Trigger) && ConditionType.Equals(ETrigConditionType.IR)) )
                {
                    CcfIrCommand cmd = new CcfIrCommand(value);
                    _cmdCode = cmd.CcfNativeStr;
                    return;
                }
                else
                {
                    _cmdCode = value;
                }
            }
        }

        public string Name
        {
            get { return _cmdName; }
            set { _cmdName = value; }
        }

        public int Order
        {
            get { return _order; }
            set { _order = value; }
        }

        public object UserObj
        {
            get { return _userObj; }
            set { _userObj = value; }
        }

        #endregion

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return "Command"; }
        }

        public virtual string ToXml()
        {
            IPooledBuffer buf = BuffersManager.GetBuffer();
            buf.Append("<" + XmlElementName + ">\n");
            try
            {
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "id", _cmdId);
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(this._cmdName));
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "code", SrvUtil.GetValidXmlText(this._cmdCode));
                // The enum value is cast to char, so the element holds a single character rather
                // than the enum name.
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "oftype", (char)this._cmdType);
                // Any record that is not an Action is written with the trigger type name.
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "typename", (this._cmdType.Equals(ECmdRecType.Action) ? _actionSrc.ToString() : _triggerSrc.ToString()));
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "order", _order);
            }
            catch (Exception ex)
            {
                // A formatting failure is logged, and the element is still closed in finally, so
                // the result stays a complete element even if some fields are missing.
                mServerManager.LogEx(ex);
            }
            finally
            {
                buf.AppendFormat("</{0}>\n", XmlElementName);
            }

            string strRet = buf.ToString();
            // The pooled buffer is returned only after its text has been copied out.
            BuffersManager.ReleaseBuffer(buf);
            return strRet;
        }

        #endregion

        public static int NextID
        {
            get { return _nextID; }
        }
    }
}
