using System;
using DorsaNia.mServer.Api;
using ActiveHomeScriptLib;

namespace DorsaNia.mServer.Adapters
{
    public sealed partial class CM15AManager
    {
        /// <summary>
        /// creates the shared ActiveHome object once, hooks its events and asks whether an interface is attached
        /// </summary>
        private void CreateCm15Object()
        {
            // Already created: returning here keeps a second call from hooking RecvAction twice.
            if (m_cm15aObj != null)
                return;

            try
            {
                m_cm15aObj = new ActiveHomeClass();
                m_cm15aObj.RecvAction += new RecvActionEventHandler(cm15a_RecvAction);
                QueryCm15Adapter();
            }
            catch (Exception eX)
            {
                // Back to null on failure, so a later call tries to create it again.
                m_cm15aObj = null;
                SrvUtil.mServer.LogException("CM15A driver: can't create the ActiveHome object.", eX);
            }
        }

        private void DisposeCm15Object()
        {
            if (m_cm15aObj != null)
            {
                // Unhooking with a new delegate works because delegates of the same target and
                // method compare equal.
                m_cm15aObj.RecvAction -= new RecvActionEventHandler(cm15a_RecvAction);
                m_cm15aObj = null;
            }
            // Cleared even when no object existed.
            m_deviceConnected = false;
        }
    }
}
