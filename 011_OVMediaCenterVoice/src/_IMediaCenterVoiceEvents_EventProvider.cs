/*
 * Connects managed GotCommand handlers to a COM connection point. The connection point is looked
 * up lazily on the first add. Each handler gets its own sink helper, which is advised separately
 * and kept in a list with its cookie. Removing the last handler releases the connection point and
 * resets the provider, so a later add looks it up again.
 */
namespace OVMediaCenterVoice
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    internal sealed partial class _IMediaCenterVoiceEvents_EventProvider : _IMediaCenterVoiceEvents_Event, IDisposable
    {
        /// <summary>
        /// Set by the constructor; the cast throws if the object passed is not a connection point
        /// container.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// This list and the connection point stay null until the first add, and both are nulled
        /// again after the last helper is removed.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;
        private IConnectionPoint m_ConnectionPoint;

        public _IMediaCenterVoiceEvents_EventProvider(object connectionPointContainer)
        {
            m_ConnectionPointContainer = (IConnectionPointContainer) connectionPointContainer;
        }

        private void Init()
        {
            IConnectionPoint connectionPoint = null;
            // Interface id of the outgoing event interface, requested from the container.
            Guid eventsIid = new Guid(new byte[]
            {
                0xF0, 0x42, 0xA6, 0xFD, 0x32, 0xC0, 0x3F, 0x44,
                0xA5, 0xAE, 0x2C, 0x54, 0x9F, 0xF0, 0xC6, 0x88
            });
            m_ConnectionPointContainer.FindConnectionPoint(ref eventsIid, out connectionPoint);
            m_ConnectionPoint = connectionPoint;
            m_aEventSinkHelpers = new ArrayList();
        }

        public event _IMediaCenterVoiceEvents_GotCommandEventHandler GotCommand
        {
            add
            {
                lock (this)
                {
                    if (m_ConnectionPoint == null)
                    {
                        Init();
                    }
                    _IMediaCenterVoiceEvents_SinkHelper sinkHelper = new _IMediaCenterVoiceEvents_SinkHelper();
                    int cookie = 0;
                    // Advise returns the cookie that Unadvise needs later, so it is stored on the
                    // helper next to the delegate.
                    m_ConnectionPoint.Advise(sinkHelper, out cookie);
                    sinkHelper.m_dwCookie = cookie;
                    sinkHelper.m_GotCommandDelegate = value;
                    m_aEventSinkHelpers.Add(sinkHelper);
                }
            }
            remove
            {
                lock (this)
                {
                    if (m_aEventSinkHelpers == null)
                    {
                        return;
                    }
                    int count = m_aEventSinkHelpers.Count;
                    for (int index = 0; index < count; index++)
                    {
                        _IMediaCenterVoiceEvents_SinkHelper sinkHelper = (_IMediaCenterVoiceEvents_SinkHelper) m_aEventSinkHelpers[index];
                        if (sinkHelper.m_GotCommandDelegate != null && sinkHelper.m_GotCommandDelegate.Equals(value))
                        {
                            m_aEventSinkHelpers.RemoveAt(index);
                            m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                            // The count was read before RemoveAt, so a value of 1 means the list
                            // is now empty and the connection can be released.
                            if (count > 1)
                            {
                                break;
                            }
                            Marshal.ReleaseComObject(m_ConnectionPoint);
                            m_ConnectionPoint = null;
                            m_aEventSinkHelpers = null;
                            break;
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            ReleaseSinks();
            GC.SuppressFinalize(this);
        }
    }
}
