/*
 * Defines the macro actions: ActionRecord keeps the owning macro id, an enabled flag and a
 * '|'-separated command string, and each subclass turns that string into its own fields in
 * ParseCommand and carries it out in ExecuteAction. Init must be called after construction,
 * because it stores the command and then runs the subclass parse. When parsing fails, ParsingError
 * disables the action instead of letting the error escape. After an action runs, SleepAfterExec
 * waits out whatever is left of the action's ActionDelay, which each subclass sets by its kind.
 * ToXml writes the shared fields together with the subclass Name and ActionType.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Threading;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib.Db;
using System.Diagnostics;
using System.ComponentModel;


namespace DorsaNia.mServer.Lib.Actions
{
    /// <summary>
    /// Name, ActionType, ParseCommand and ExecuteAction all throw MUST_OVERRIDE at this level, so
    /// every concrete action in this file overrides each of them.
    /// </summary>
    internal abstract class ActionRecord : BaseRecord, IAction, IToXmlStr
    {
        #region Fields
        int _macroID;
        string _command;
        bool _enabled;
        #endregion

        #region Constructors
        public ActionRecord(int id, string name, int order) : base(id, name, order) { }
        /// <summary>
        /// Stores the fields before calling ParseCommand, because the overrides read Command and
        /// ParsingError clears _enabled; an exception thrown outside a subclass's own try still
        /// escapes from here.
        /// </summary>
        internal void Init(int macId, bool enab, string command)
        {
            _macroID = macId;
            _enabled = enab;
            _command = command;

            ParseCommand();
        }
        #endregion

        #region IToXmlStr Members
        public string XmlElementName
        {
            get { return "Action"; }
        }

        /// <summary>
        /// Builds the element in a pooled buffer that starts with the opening tag; Name and
        /// ActionType come from the subclass overrides.
        /// </summary>
        public virtual string ToXml()
        {
            IPooledBuffer sb = BuffersManager.GetBuffer("<" + XmlElementName + ">\n");

            // Any exception from a property is logged, and the finally block still adds the
            // closing tag, so the result keeps the elements written up to the failure.
            try
            {
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "id", ID);
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(Name));
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "macroid", _macroID);
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "action-type", this.ActionType.ToString());
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "enabled", ApiUtil.BoolToStr(_enabled));
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "order", Order);
                // The command text is passed through GetValidXmlText, like the name.
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "command", SrvUtil.GetValidXmlText(_command));
            }
            catch (Exception ex) { mServerManager.LogEx(ex); }
            finally { sb.AppendFormat("</{0}>\n", XmlElementName); }

            // The text is copied out with ToString before the buffer is handed back to
            // BuffersManager.
            string res = sb.ToString();

            BuffersManager.ReleaseBuffer(sb);

            return res;
        }
        #endregion

        #region ActionRecord Properties

        public int MacroID 
        {
            get { return _macroID; }
            set { _macroID = value; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Command 
        {
            get { return _command; }
            set { _command = value; }
        }
        #endregion

        #region IAction Members
        public override String Name
        {
            get { throw new AuServerException(AuServerError.MUST_OVERRIDE, "Get property 'Name' must be overriden in action descendants."); }
        }

        public virtual EMacroActionType ActionType
        {
            get { throw new AuServerException(AuServerError.MUST_OVERRIDE, "Get property 'ActionType' must be overriden in action descendants."); }
        }
        /// <summary>
        /// Overrides read this.Command and report bad input through ParsingError rather than
        /// throwing.
        /// </summary>
        protected virtual void ParseCommand()
        {
            throw new AuServerException(AuServerError.MUST_OVERRIDE, "Function 'ParseCommand()' must be overriden in action descendants.");
        }
        public virtual void ExecuteAction(object o)
        {
            throw new AuServerException(AuServerError.MUST_OVERRIDE, "Function 'ExecuteAction()' must be overriden in action descendants.");
        }

        /// <summary>
        /// Clears _enabled first and then logs, using the subclass Name override to identify the
        /// action.
        /// </summary>
        protected void ParsingError(Exception ex)
        {
            _enabled = false;
            mServerManager.LogEx("Due to parsing error, the server diabled action: " + Name, ex);
        }
        #endregion

        #region Action Delays
        /// <summary>
        /// Minimum time, in milliseconds, that an action occupies; the default applies to email,
        /// macro and run-app actions.
        /// </summary>
        protected virtual long ActionDelay { get { return SrvUtil.DELAY_AFTER_OTHERACTION; } }
        public void SleepAfterExec(long timeBeforeExec)
        {
            // The elapsed time is measured on the ApiUtil.ElapsedMilliseconds clock, so callers
            // must take timeBeforeExec from that same clock; for example, a delay of 500 with 200
            // ms already spent sleeps 300, and nothing is slept once the time spent reaches the
            // delay.
            long timeToSleep = ActionDelay - (ApiUtil.ElapsedMilliseconds - timeBeforeExec);
            if (timeToSleep > 0)
                Thread.Sleep((int)timeToSleep);
        }
        #endregion
    }

    #region Actions
    /// <summary>
    /// Pause action: it does nothing when executed, and the waiting comes entirely from ActionDelay
    /// when SleepAfterExec runs.
    /// </summary>
    internal class DelayActionRecord : ActionRecord
    {
        #region Fields
		TimeSpan _delay;
        int _rndExtra;
        #endregion

        #region IAction members
        public override EMacroActionType ActionType
        {
            get { return EMacroActionType.DELAY; }
        }
        #endregion

        #region Constructors
        public DelayActionRecord(int id, string name, int order) : base(id, name, order) { }
        #endregion

        #region ActionRecord members
        protected override void ParseCommand()
        {
            try
            {
                // Command format is "timespan|minutes": "0:05:00|2" gives _delay of five minutes
                // and _rndExtra of 2 × 60000 = 120000 ms; a missing second part throws and
                // disables the action.
                string[] ss = this.Command.Split(new char[] { '|' }, 2);
                _delay = TimeSpan.Parse(ss[0]);
                _rndExtra = (Int32)(Double.Parse(ss[1]) * 60000);
            }
            catch (Exception ex) { ParsingError(ex); }
        }
        #endregion

        #region BaseRecord Override
        public override string Name
        {
            get
            {
                // Converts _rndExtra back to whole minutes, so the example above reads "Delay
                // 0:05:00 (+0..2 min)".
                if (_rndExtra > 0)
                    return String.Format("Delay {0:h\\:mm\\:ss} (+0..{1} min)", _delay, _rndExtra / 60000);
                else
                    return String.Format("Delay {0:h\\:mm\\:ss}", _delay);
            }
        }
        #endregion

        #region Virtual methods of interface IAction
        public override void ExecuteAction(object o) { }
        protected override long ActionDelay
        {
            get
            {
                // In the example this gives 300000 plus Random.Next(120000), a value between
                // 300000 and 419999 ms, drawn anew on each read.
                long actionDelay = (Int64)Math.Round(_delay.TotalMilliseconds, 0);
                if (_rndExtra > 0)
                    actionDelay += new Random().Next(_rndExtra);
                return actionDelay;
            }
        }
        #endregion
    }

    /// <summary>
    /// Runs a macro operation on another macro that is named by id in the command.
    /// </summary>
    internal class MacroActionOperation : ActionRecord
    {
        #region Fields
        MacroRecord _macro;
        EMacroOperation _macOp;
        #endregion

        #region Constructors
        public MacroActionOperation(int id, string name, int order) : base(id, name, order) { } 
        #endregion

        #region IAction Members
        public override EMacroActionType ActionType { get { return EMacroActionType.MACRO; } }
        #endregion

        #region ActionRecord Metheds
        /// <summary>
        /// Does nothing when the macro failed to load; otherwise it passes the default macro-action
        /// trigger taken from TriggersList.
        /// </summary>
        public override void ExecuteAction(object o)
        {
            if (_macro != null)
                _macro.ExecMacroOperation(_macOp, mServerManager.TriggersList[SrvUtil.DEFAULT_MACROACTION_TRIGGER]);
        }

        protected override void ParseCommand()
        {
            try
            {
                // Format is "macroId" or "macroId|operation", for example "12|run".
                string[] s = this.Command.Split(new Char[] { '|' });

				// Macro Id
                Int32 macroId = Convert.ToInt32(s[0]);
                // An unknown id raises an exception that ParsingError catches, leaving _macro
                // null, so Name shows "[unloaded-macro]" and ExecuteAction does nothing.
                if (!mServerManager.MacrosList.ContainsKey(macroId))
                    throw new ArgumentException(String.Format("The specified macroId ({0}) doesn't exist ", this.Command));
                _macro = mServerManager.MacrosList[macroId];

				// Macro Operation
                _macOp = EMacroOperation.RUN;
                // The operation is parsed ignoring case; a missing or unrecognised operation
                // leaves RUN in place without an error.
                if (s.Length > 1)
                {
                    try
                    {
                        _macOp = (EMacroOperation)Enum.Parse(typeof(EMacroOperation), s[1], true);
                    }
                    catch { }
                }

            }
            catch (Exception ex) { ParsingError(ex); }
        }
        #endregion

        #region BaseRecord Override
        public override string Name
        {
            get { return String.Format("Macro - {0}", _macro != null ? _macro.Name : "[unloaded-macro]"); }
        }
        #endregion
    }

    /// <summary>
    /// Shared base for device actions: the device id and the command text sent to that device
    /// through Command.SendCommand.
    /// </summary>
    abstract class DeviceActionRecord : ActionRecord
    {
        #region Fields
        protected int _devId;
        protected string _actCmd;
        /// <summary>
        /// Repeat count passed to SendCommand; it stays 1 unless a subclass parse sets it.
        /// </summary>
        protected int _repeat = 1;
        AbstractDevice _actDevice;
        #endregion

        #region IAction Members
        public override EMacroActionType ActionType { get { return EMacroActionType.DEVICE; } }
        #endregion

        #region Constructors
        public DeviceActionRecord(int id, string name, int order) : base(id, name, order) { }
        #endregion

        #region Metods
        internal int DeviceID
        {
            get { return _devId; }
        }

        public override void ExecuteAction(object o)
        {
            // The execution argument is forwarded only if it is a string, otherwise null is
            // passed; the send is logged as MACRO.
            DorsaNia.mServer.Lib.Command.SendCommand(_devId, _actCmd, _repeat, ELogMsgType.MACRO, o as string);
        }

        protected override void ParseCommand()
        {
            try
            {
                // With a limit of 2, everything after the first '|' becomes the command, so "7|on"
                // gives device 7 and "ON".
                String[] s = this.Command.Split(new Char[] { '|' }, 2);
                _devId = Convert.ToInt32(s[0]);
                _actCmd = s[1].ToUpper();
            }
            catch (Exception ex) { ParsingError(ex); }
        }

        /// <summary>
        /// Looks the device up in DevicesList on first use and caches it for later reads.
        /// </summary>
        protected AbstractDevice ActDevice
        {
            get
            {
                if (_actDevice == null)
                    _actDevice = mServerManager.DevicesList[_devId];
                return _actDevice;
            }
        }

        #endregion

        #region BaseRecord Override
        public override string Name
        {
            get
            {
                // Any failure in the device lookup or its Name produces the placeholder text
                // instead of an exception.
                try
                {
                    return String.Format("{0} {1}", ActDevice.Name, _actCmd);
                }
                catch
                {
                    return String.Format("[unloaded-device, id={0}]", _devId);
                }
            }
        }
        #endregion

        #region Action Delays
        /// <summary>
        /// The pause after a device command depends on that device's protocol.
        /// </summary>
        protected override long ActionDelay { get { return mServerManager.AuCmdDelay(ActDevice.DProtocol); } }
        #endregion
    }

    /// <summary>
    /// ActionsFactory creates this for every device action whose module class is not CAMERA.
    /// </summary>
    class SwitchActionRecord : DeviceActionRecord
    {
        #region Constructors
        public SwitchActionRecord(int id, string name, int order) : base(id, name, order) { }
        #endregion

        #region Metods
        protected override void ParseCommand()
        {
            try
            {
                String[] s = this.Command.Split(new Char[] { '|' }, 2);
                _devId = Convert.ToInt32(s[0]);
                _actCmd = s[1].ToUpper();
                if (s.Length > 2)
                    _repeat = Convert.ToInt32(s[2]);
            }
            catch (Exception ex) { ParsingError(ex); }
        }
        #endregion
    }

    /// <summary>
    /// Sends a stored IR command, identified by the numeric id in the second field, to a device.
    /// </summary>
    class IrActionRecord : DeviceActionRecord
    {
        #region Fields
        ICommand _acrec;
        #endregion

        #region Constructors
        public IrActionRecord(int id, string name, int order) : base(id, name, order) { } 
        #endregion

        #region IAction Members
       /// <summary>
       /// The second command field must be numeric, because it serves as the key into CommandsList.
       /// </summary>
       internal int CmdId { get { return Convert.ToInt32(_actCmd); } }
        public override EMacroActionType ActionType { get { return EMacroActionType.IR; } }
        #endregion

        #region Metods
        protected override void ParseCommand()
        {
            try
            {
                // Format is "devId|cmdId|repeat", where repeat is optional: "4|17|2" gives device
                // 4, command "17" and two repeats.
                String[] s = this.Command.Split("|".ToCharArray(), 3);
                _devId = Convert.ToInt32(s[0]);
                _actCmd = s[1].ToUpper();
                if (s.Length > 2)
                    _repeat = Convert.ToInt32(s[2]);
            }
            catch (Exception ex) { ParsingError(ex); }
        }
        #endregion

        #region BaseRecord Override
        public override string Name
        {
            get
            {
                try
                {
                    // The command record is cached once it is found, so the fallback text below
                    // can still show its name when only the device lookup fails.
                    if(_acrec==null)
                        _acrec = mServerManager.CommandsList[CmdId];
                    return String.Format("{0} - {1}", ActDevice.Name, _acrec.Name);
                }
                catch
                {
                    return String.Format("[unloaded-device] {0}", _acrec != null ? _acrec.Name : _actCmd);
                }
            }
        }
        #endregion

        #region Action Delays
        /// <summary>
        /// IR actions use a fixed pause rather than the protocol-based device delay.
        /// </summary>
        protected override long ActionDelay { get { return SrvUtil.DELAY_AFTER_IR; } }
        #endregion
    }

    /// <summary>
    /// Created by ActionsFactory for devices whose module class is CAMERA; it reports the same
    /// DEVICE type as its base.
    /// </summary>
    class CameraActionRecord : DeviceActionRecord
    {
        #region Constructors
        public CameraActionRecord(int id, string name, int order) : base(id, name, order) { }
        #endregion

        #region IAction Members
        public override EMacroActionType ActionType { get { return EMacroActionType.DEVICE; } }
        #endregion

        #region Metods
        protected override void ParseCommand()
        {
            try
            {
                // Split has no limit, so fields after the second are ignored: "3|pan|x" gives
                // device 3 and "PAN".
                String[] s = this.Command.Split("|".ToCharArray());
                _devId = Convert.ToInt32(s[0]);
                _actCmd = s[1].ToUpper();
            }
            catch (Exception ex) { ParsingError(ex); }
        } 
  
        #endregion
    }

    /// <summary>
    /// Sends a notification mail naming the owning macro through the SMTP server given in the
    /// command.
    /// </summary>
    class EmailActionRecord : ActionRecord
    {
        #region Fields
        string _smtpServer;
        string _emailTo;
        string _emailCc;
        #endregion

        public EmailActionRecord(int id, string name, int order) : base(id, name, order) { }

        #region IAction Members
        public override EMacroActionType ActionType { get { return EMacroActionType.EMAIL; } }
        #endregion

        public override void ExecuteAction(object o)
        {
            try
            {
                MailMessage message = new MailMessage();

                // The sender is the first ';'-separated entry of the To text, while the whole text
                // is also added as recipients.
                String[] ssFrom = _emailTo.Split(';');
                message.From = new MailAddress(ssFrom[0]);
                message.To.Add(_emailTo);
                if (_emailCc.Length > 0)
                    message.CC.Add(_emailCc);

                // The subject looks up the owning macro by MacroID in MacrosList.
                message.Subject = "mControl macroId: " + mServerManager.MacrosList[MacroID].Name;
                message.Body = String.Format("mControl Home Automation Service email action.\nServer instance: {0}.\nExecuted on: {1}.", mServerManager.GetInstanceName(), DateTime.Now.ToString("U"));

                SmtpClient smtp = new SmtpClient(_smtpServer);
                // Sending runs asynchronously with no user token, so only errors raised before it
                // returns reach the log below.
                smtp.SendAsync(message, null);
            }
            catch (Exception ex)
            {
                mServerManager.LogEx("Error sending email in action " + Name, ex);
            }
        }

        protected override void ParseCommand()
        {
            try
            {
                // Format is "server|to|cc", where cc is optional and becomes empty when absent,
                // which the Length check in ExecuteAction relies on.
                String[] s = this.Command.Split("|".ToCharArray(), 3);
                _smtpServer = s[0];
                _emailTo = s[1];
                if(s.Length>2)
                    _emailCc = s[2];
                else
                    _emailCc = String.Empty;
            }
            catch (Exception ex) { ParsingError(ex); }
        }

        #region BaseRecord Override
        public override string Name
        {
            get { return String.Format("Email to: {0}", _emailTo); }
        }
        #endregion
    }

    /// <summary>
    /// Launches an external program with arguments; this works only when the server config enables
    /// it.
    /// </summary>
    class RunAppRecord : ActionRecord
    {
        #region Fields
        string _appName;
        string _appArgs;

        /// <summary>
        /// Read once, when the class is first used, from the config key, which defaults to "false";
        /// bool.Parse throws on any text other than true or false.
        /// </summary>
        static bool _enableRunApp = bool.Parse(mServerManager.GetConfigString(
                    "mAuServer.EnableRunAppAction", "false"));

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;

        #endregion

        public RunAppRecord(int id, string name, int order) : base(id, name, order) { }

        #region IAction Members
        public override EMacroActionType ActionType { get { return EMacroActionType.RUNAPP; } }
        #endregion

        #region Methods
        protected override void ParseCommand()
		{
			try
			{
				// Format is "path|args"; both parts are required, and the file must exist when
				// parsing runs, otherwise the action is disabled.
				String[] s = this.Command.Split(new Char[] { '|' });

                _appName = s[0];
                _appArgs = s[1];

                FileInfo fi = new FileInfo(_appName);
                if (!fi.Exists)
                    throw new FileNotFoundException();
			}
	        catch (Exception ex) { ParsingError(ex); }
		}
        #endregion

        #region BaseRecord Override
        public override string Name
        {
            get
            {
                // Shows only the file name, without the directory part of the stored path.
                FileInfo fi = new FileInfo(_appName);
                return String.Format("Run App - {0}", fi.Name);
            }
        }
        #endregion

        #region IAction Members
        public override void ExecuteAction(object o)
        {
            if (_enableRunApp)
            {
                try
                {
                    Process p = new Process();
                    // The program runs directly, without the shell, with no window and no error
                    // dialog, and the action does not wait for it to exit.
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.FileName = _appName;
                    p.StartInfo.Arguments = _appArgs;

                    p.Start();
                }
                catch (Win32Exception ex)
                {
                    // Missing-file and access-denied failures are logged as errors; any other
                    // Win32 error is rethrown to the caller.
                    if (ex.NativeErrorCode == ERROR_FILE_NOT_FOUND)
				        mServerManager.LogErr(String.Format("Check application exisistence [{0}]", _appName));
                    else if (ex.NativeErrorCode == ERROR_ACCESS_DENIED)
                        mServerManager.LogErr(String.Format("mServer process doesn't have enough rights to run [{0}]", _appName));
                    else
                        throw;
                }
            }
            else
                mServerManager.Log("Action disabled because 'Run Application' action type is disabled in mServer config file.", ELogMsgType.WARN);
        }
        #endregion
    }
    #endregion
}
