namespace OVMediaCenterVoice
{
    using System.Runtime.InteropServices;

    internal sealed partial class _IMediaCenterVoiceEvents_EventProvider
    {
        /// <summary>Unadvises every sink still attached and releases the connection point.</summary>
        private void ReleaseSinks()
        {
            lock (this)
            {
                // Never advised or already released: returning makes a second call harmless.
                if (m_ConnectionPoint == null)
                {
                    return;
                }
                foreach (_IMediaCenterVoiceEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
                {
                    // Every cookie is unadvised before the connection point itself is released.
                    m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                }
                Marshal.ReleaseComObject(m_ConnectionPoint);
                m_ConnectionPoint = null;
                // Nulling both fields sends later calls out at the null check.
                m_aEventSinkHelpers = null;
            }
        }
    }
}
