/*
 * Defines server event reason codes and a serializable event message that carries a reason, text
 * and a timestamp. Messages are built either from a reason and text, stamped with local time, or
 * by parsing a "reason|time|message" string. They are rendered back by ToString as a
 * pipe-separated line with UTC time, or by ToXml as a small XML element.
 */
using System;
using System.Text;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Type of event raised by the server under specific reason.
    /// </summary>
    public enum AuServerEventReason
    {
        SHUTTING_DOWN           = 0x0001,
        CLIENT_CONNECTED        = 0x000A,
        CLIENT_DISCONNECTED     = 0x000B,
        /// <summary>
        /// The low nibble names the entity (0 zone, 1 device, 2 macro … F bulk) and the high nibble
        /// the operation (1 insert, 2 delete, 3 change). For example, INSERT_DEVICE is 0x11 and
        /// DELETE_DEVICE 0x21.
        /// </summary>
        INSERT_ZONE             = 0x0010,
        INSERT_DEVICE           = 0x0011,
        INSERT_MACRO            = 0x0012,
        INSERT_ACTION           = 0x0013,
        INSERT_TRIGGER          = 0x0014,
        INSERT_COMMAND          = 0x0015,
        INSERT_CFGGRP           = 0x0016,
        INSERT_CFGITEM          = 0x0017,
        INSERT_USER             = 0x0018,
        INSERT_CONDITION        = 0x0019,
        INSERT_BULK             = 0x001F,

        DELETE_ZONE             = 0x0020,
        DELETE_DEVICE           = 0x0021,
        DELETE_MACRO            = 0x0022,
        DELETE_ACTION           = 0x0023,
        DELETE_TRIGGER          = 0x0024,
        DELETE_COMMAND          = 0x0025,
        DELETE_CFGGRP           = 0x0026,
        DELETE_CFGITEM          = 0x0027,
        DELETE_USER             = 0x0028,
        DELETE_CONDITION        = 0x0029,
        DELETE_BULK             = 0x002F,

        CHANGE_ZONE             = 0x0030,
        CHANGE_DEVICE           = 0x0031,
        CHANGE_MACRO            = 0x0032,
        CHANGE_ACTION           = 0x0033,
        CHANGE_TRIGGER          = 0x0034,
        CHANGE_COMMAND          = 0x0035,
        CHANGE_CFGGRP           = 0x0036,
        CHANGE_CFGITEM          = 0x0037,
        CHANGE_USER             = 0x0038,
        CHANGE_CONDITION        = 0x0039,
        CHANGE_BULK             = 0x003F,

        MACRO_STARTED           = 0x0040,
        MACRO_STOPPED           = 0x0043,
        MACRO_PAUSED            = 0x0044,
        MACRO_RESUMED           = 0x0045,

        DEVICE_CHANGE_STATUS    = 0x0050,
        MESSAGE_IR              = 0x0051,
        MESSAGE_MCE             = 0x0052,
        MESSAGE_ALARM           = 0x0053,
        MESSAGE_THERMOSTAT      = 0x0054,
        MESSAGE_SENSOR          = 0x0055,
        MESSAGE_ENROLL          = 0x0056,
        MESSAGE_UNENROLL        = 0x0057,
        MESSAGE_CAMERA          = 0x0058,
        CORE_COMMUNICATION_ERR  = 0x0059,

        MESSAGE_EXTERNAL        = 0x0080,
        /// <summary>
        /// Returned by Reason as the fallback.
        /// </summary>
        UNKNOWN_REASON = 0xFFFF,
    };

    /// <summary>
    /// Serializable, so instances can be copied by value when passed through remoting.
    /// </summary>
    [Serializable()]
    public class AuServerEventMsg : EventArgs, IToXmlStr
    {
        private int _reason;            // Event reason
        private string _eventMsg;       // Event message
        private DateTime _eventTime;    // Time when the msg was received

        /// <summary>
        /// Gets the event type - the primary event indicator of what this message is about.
        /// </summary>
        public AuServerEventReason Reason
        {
            get
            {
                // Casting an int to an enum does not throw. An int outside the named values yields
                // an unnamed reason whose ToString is the number.
                try
                { return (AuServerEventReason)_reason; }
                catch
                { return AuServerEventReason.UNKNOWN_REASON; }
            }
        }

        public string Message
        { get { return _eventMsg; } }

        public DateTime EventTime
        { get { return _eventTime; } }

        /// <summary>
        /// Appends a literal 'Z', so callers convert the time to UTC before formatting with it.
        /// </summary>
        private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fffZ";

        internal void UpdateEventTime()
        {
            // Restamps the message with local time when it is delivered.
            _eventTime = DateTime.Now;
        }

        //
        public AuServerEventMsg(AuServerEventReason reason, string xmlMsg)
        {
            _reason = (int)reason;
            _eventMsg = xmlMsg;
            _eventTime = DateTime.Now;
        }

        public AuServerEventMsg(string eventString)
        {
            try
            {
                // The split is limited to 3 parts, so '|' inside the message survives: "16|T|a|b"
                // gives "16", "T", "a|b".
                string[] parts = eventString.Split("|".ToCharArray(), 3);
                // The reason must be numeric digits. Any failure here or in parsing the time,
                // including a null or too-short string, is rethrown as AuServerException
                // AUSERVER_EVENT_FMTERR with the input.
                _reason = Convert.ToInt32(parts[0]);
                // A time ending in 'Z' is parsed as UTC and converted to local time.
                _eventTime = DateTime.Parse(parts[1]);
                if (parts.Length > 2)
                    _eventMsg = parts[2];
                else
                    _eventMsg = string.Empty;
            }
            catch 
            {
                throw new AuServerException(AuServerError.AUSERVER_EVENT_FMTERR, 
                    "Server event format error; can't extract event from the string: " + eventString);
            }
        }

        /// <summary>
        /// Writes the reason's enum name, not its number, then the UTC time with milliseconds and a
        /// trailing 'Z', then the message.
        /// </summary>
        public override string ToString()
        {
            // A null _eventMsg, which the first constructor allows, is written as empty.
            return string.Format("{0}|{1}|{2}",
                            Reason.ToString(), _eventTime.ToUniversalTime().ToString(TIME_FORMAT),
                            string.IsNullOrEmpty(_eventMsg) ? string.Empty : _eventMsg);
        }

        #region Overrides from object
        public override bool Equals(object obj)
        {
            // Requires the exact runtime type, so an instance of a derived class never equals a
            // base instance.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            AuServerEventMsg that = (AuServerEventMsg)obj;
            // Reason, timestamp and message text must all match, with strings compared by value.
            return (that._reason == this._reason &&
                    that._eventTime == this._eventTime &&
                    that._eventMsg == this._eventMsg);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion

        #region IToXmlStr
        public string XmlElementName
        {
            get { return "mServer-event"; }
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder(512);

            sb.AppendFormat(ApiUtil.XML_ELEMENT_OPEN, XmlElementName);
            sb.AppendFormat(ApiUtil.XML_ELEMENT_FMT, "event-reason", Reason.ToString());
            sb.AppendFormat(ApiUtil.XML_ELEMENT_FMT, "event-time", _eventTime.ToUniversalTime().ToString(TIME_FORMAT));
            // A null message produces an empty element, because AppendFormat writes null as empty.
            // The text is inserted without escaping.
            sb.AppendFormat(ApiUtil.XML_ELEMENT_FMT, "event-msg", _eventMsg);
            sb.AppendFormat(ApiUtil.XML_ELEMENT_CLOSE, XmlElementName);

            return sb.ToString();
        }
        #endregion
    }//eof AuServerEventMsg
}
