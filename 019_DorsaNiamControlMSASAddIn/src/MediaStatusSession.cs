/*
 * Receives media status callbacks through a COM session object and turns play, pause and stop
 * changes into messages for the server. MediaStatusChange walks parallel arrays of property tags
 * and values and remembers the media type, name and length. When a transport state newly becomes
 * true for a known media type, it sends a MESSAGE_MCE event through MediaStatusSink.NotifyServer.
 * Each call is summarised in the sink's shared logger when one exists.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using DorsaNia.mHome.Api;


namespace DorsaNia.mControl.MSASAddIn
{
    // Old-style media session interface definition
    [ComImport]
    [GuidAttribute("A70D81F2-C9D2-4053-AF0E-CDEA39BDD1AD")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaStatusSession
    {
        /// <summary>
        /// The DispIds fix the dispatch slots the COM caller uses; tags and values arrive as
        /// SAFEARRAYs of 4-byte integers and of VARIANTs.
        /// </summary>
        [DispId(1)]
        void MediaStatusChange([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I4)] MEDIASTATUSPROPERTYTAG[] tags,
                               [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] object[] values);
        [DispId(2)]
        void Close();
    }

    // Old-style session implementation
    [ComVisible(false)]
    public class MediaStatusSession : IMediaStatusSession
    {
        /// <summary>
        /// Shared counter that numbers the sessions: the first gets 1, the next 2, and so on.
        /// </summary>
        static int sessionID;

        int _sid = ++sessionID;
        string _mediaName = string.Empty;
        int _mediaLength;
        MEDIASTATUSPROPERTYTAG _mediaType;
        MEDIASTATUSPROPERTYTAG _lastAction;


        public MediaStatusSession()
        {
            if (MediaStatusSink.Logger != null)
                MediaStatusSink.Logger.AddToLog("MediaStatusSession created - SID=" + _sid);
        }

        public void Close()
        {
            if (MediaStatusSink.Logger != null)
                MediaStatusSink.Logger.AddToLog("MediaStatusSession closed - SID=" + _sid);
        }

        // Provides brief info about object
        public override string ToString()
        {
            return String.Format("SID={0}, Media: type={1}, name={2}, len={3}, stat={4}",
                _sid,
                _mediaType,
                "...",
                _mediaLength,
                _lastAction);
        }

        // Only few actions are supported (play/pause/stop on known media type)
        public string GetServerString()
        {
            // Pipe-separated message body, e.g. DVD|PLAY|machine name|... for a DVD being played.
            return String.Format("{0}|{1}|{2}|{3}", _mediaType, _lastAction, Environment.MachineName, "...");
        }

        // Main callback function
        public void MediaStatusChange(
                [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I4)] MEDIASTATUSPROPERTYTAG[] tags, 
                [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] object[] values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tags.Length; i++)
            {
                try
                {
                    // values[i] is read at the same index as tags[i], so a shorter values array
                    // throws here, and that is logged for the tag.
                    sb.AppendFormat("{0}\tTag {1:0#}: {2} = {3}", Environment.NewLine, i, tags[i].ToString(), values[i]);

                    // Process current action states properly (prev. state != current state && current state == true)
                    switch(tags[i])
                    {
                        case MEDIASTATUSPROPERTYTAG.PAUSE:
                        case MEDIASTATUSPROPERTYTAG.PLAY:
                        case MEDIASTATUSPROPERTYTAG.STOP:
                            // Sends only on a change to true for a known media type. A repeated
                            // PLAY true or any false value sends nothing, while PLAY followed by
                            // PAUSE sends two messages.
                            if (_mediaType != MEDIASTATUSPROPERTYTAG.NONE &&
                                _lastAction != tags[i] &&
                                (bool)values[i])
                            {
                                _lastAction = tags[i];
                                MediaStatusSink.NotifyServer(new AuServerEventMsg(AuServerEventReason.MESSAGE_MCE, GetServerString()));
                            }
                            break;

                        case MEDIASTATUSPROPERTYTAG.MEDIA_NAME:
                            _mediaName = (string)values[i];
                            break;
                        case MEDIASTATUSPROPERTYTAG.MEDIA_LENGTH:
                            _mediaLength = (int)values[i];
                            break;
                        case MEDIASTATUSPROPERTYTAG.LIVE_TV:
                        case MEDIASTATUSPROPERTYTAG.MP3:
                        case MEDIASTATUSPROPERTYTAG.MUSIC_CD:
                        case MEDIASTATUSPROPERTYTAG.RECORDED_TV:
                        case MEDIASTATUSPROPERTYTAG.VCD:
                        case MEDIASTATUSPROPERTYTAG.DVD:
                            // A media type tag with a false value leaves the previous type in
                            // place.
                            if ((bool)values[i])
                                _mediaType = tags[i];
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A wrong value type for one tag is logged, and the loop goes on with the next
                    // tag.
                    if (MediaStatusSink.Logger != null)
                        MediaStatusSink.Logger.LogException("MediaStatusChange - MediaStatusChange error.", ex);
                }
            }
            if (MediaStatusSink.Logger != null)
                MediaStatusSink.Logger.AddToLog(string.Format("MediaStatusChange - {0} {1}", ToString(), sb));
        }
    }
}
