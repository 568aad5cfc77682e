/*
 * Drives an X10 CM15A interface through the ActiveHome COM object held in a static field shared by
 * every instance. InternalSetParams picks the send channel (RF or power line), startup and
 * shutdown call CreateCm15Object and DisposeCm15Object, and SendCommand turns a device record and
 * command into an "address command level" string for SendAction. cm15a_RecvAction decodes received
 * actions: power-line traffic goes to X10Module, and RF device start/stop notices set the
 * connected flag. BackgroundQueryAdapter also sets that flag, and SendCommand sends only while the
 * COM object exists and the flag is set.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using ActiveHomeScriptLib;

namespace DorsaNia.mServer.Adapters
{
    public sealed partial class CM15AManager : AbstractAdapterDriver
    {
        #region Data elements

        /// <summary>
        /// Name of this driver module 
        /// </summary>
        private const string _driverName = "CM15A"; 

        private bool m_activateOnRelease = true;

        // object accessible by all instantiations of this class
        private static ActiveHomeClass m_cm15aObj;

        private bool m_activateOnPress;
        /// <summary>
        /// Set by device start/stop events and by the background query, possibly on different
        /// threads; when it is false, SendCommand logs an error and returns false instead of
        /// sending.
        /// </summary>
        private bool m_deviceConnected;
        /// <summary>
        /// Holds SENDRF or SENDPLC. It is passed as the action name to SendAction, and it decides
        /// whether a sent command is echoed back to X10Module.
        /// </summary>
        private string m_sendThrough;

        // constants
        private const string SENDRF = "sendrf";
        private const string SENDPLC = "sendplc";

        #endregion

        #region Overridables

        public override string PluginName
        {
            get { return _driverName; }
        }

        private static Version _version = new Version(1,19,0);
        public override Version PluginVersion
        {
            get { return _version; }
        }

        protected override void InternalSetParams()
        {
            // The comparison ignores case, so "rf" and "RF" both select RF. Any other value,
            // including the "PLC" default used when the parameter is absent, selects the power
            // line.
            m_sendThrough = string.Compare(GetParamStr("SendThrough", "PLC"), "RF", true) == 0 
                            ? SENDRF
                            : SENDPLC;

            if (DebugLevel >= 5)
                SrvUtil.mServer.LogDebug(string.Format(@"{0}: sending commands using {1}", PluginName, m_sendThrough));
        }

        protected override void InternalStartup()
        {
            CreateCm15Object();
        }

        protected override void InternalShutdown()
        {
            DisposeCm15Object();
        }

        /// <summary>
        /// to detect if an interface is connected and online or not.
        /// </summary>
        private void QueryCm15Adapter()
        {
            // Queues the COM query on a thread-pool thread so the caller is not blocked. The only
            // output is the m_deviceConnected flag.
            System.Threading.ThreadPool.QueueUserWorkItem(BackgroundQueryAdapter);
        }

        private void BackgroundQueryAdapter( object state )
        {
            try
            {
                object result = m_cm15aObj.SendAction( "queryplc", "P16 On", null, null );
                // A result of 0 or -1 counts as connected, and any other value as disconnected. A
                // null result throws here, which is logged below and leaves the flag unchanged.
                m_deviceConnected = result.Equals(0) || result.Equals(-1);
            }
            catch (Exception eX)
            {
                SrvUtil.mServer.LogException("CM15A driver exception.", eX);
            }
        }

        private void cm15a_RecvAction(
            object bszAction,
            object bszParm1,
            object bszParm2,
            object bszParm3,
            object bszParm4,
            object bszParm5,
            object bszReserved)
        {
            try
            {
                if ( DebugLevel >= 2 )
                    SrvUtil.mServer.LogDebug(
                        string.Format( @"CM15A event: [""{0}"", ""{1}"", ""{2}"", ""{3}"", ""{4}""]",
                            bszAction, bszParm1, bszParm2, bszParm3, bszParm4 ) );

                // Action names are lower-cased before matching, so "RecvPlc" and "recvplc" take
                // the same branch. Actions other than recvplc and recvrf are ignored.
                switch ( bszAction.ToString().ToLower() )
                {
                    case "recvplc":
                        // The repeat count defaults to 0 when the third parameter is missing or
                        // not a number. The conversion failure is swallowed, so the address and
                        // command are still forwarded.
                        int nRepeat = 0;
                        try
                        {
                            nRepeat = Convert.ToInt32( bszParm3 );
                        }
                        catch
                        {
                        }
                        // The address is handed over first, then the command with its repeat
                        // count.
                        X10Module.AcceptX10Address( this, bszParm1.ToString() );
                        X10Module.AcceptX10Command( this, bszParm2.ToString(), nRepeat);
                        break;

                    case "recvrf":
                        // Of the RF events, only devicestart and devicestop in the second
                        // parameter are acted on. Other RF traffic falls through with no effect.
                        switch ( bszParm2.ToString().ToLower() )
                        {
                            case "devicestart":
                                // connected
                                SrvUtil.mServer.LogInfo( "X10 CM15A adapter connected." );
                                m_deviceConnected = true;
                                break;

                            case "devicestop":
                                // disconnected
                                SrvUtil.mServer.LogInfo( "X10 CM15A adapter disconnected." );
                                m_deviceConnected = false;
                                break;
                        }
                        break;
                }
            }
            catch (Exception eX)
            {
                SrvUtil.mServer.LogException(eX);
            }
        }

        #endregion

        public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
        {
            bool bret = false;
            CreateCm15Object( );
            if ( m_cm15aObj != null && m_deviceConnected )
            {
                // Thermostats throw AuServerException instead of returning false, so callers see
                // an error rather than a failed send.
                if (devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
                    throw new AuServerException(AuServerError.NOT_SUPPORTED,
                        "X10 CM15 adapter doesn't suport thermostat modules; can't perform the requested operation.");

                if (devrec.DeviceModule.IsSwitchModule)
                {
                    // the dimmer data may be specified within the command or it can exist 
                    // in the device record
                    int nDim = devrec.DimBy;
                    bool dimging = false;

                    // Example: "ON 40" splits into "ON" and 40, and 40 is marked as an explicit
                    // level. For "ON abc", command is already "ON" when int.Parse throws, so
                    // dimging stays false and the ON case below falls back to GetNextOnLevel.
                    if (command.StartsWith("ON ") && command != "ON")
                    {
                        var commandInfo = command.Split(' ');
                        try
                        {
                            command = commandInfo[0];
                            nDim = int.Parse(commandInfo[1]);
                            dimging = true;
                        }
                        catch
                        {
                        }
                    }

                    switch (command)
                    {
                        case "DIM":
                        case "BRIGHT":
                            // DIM or BRIGHT on a device whose Level is -1 is sent as a full ON at
                            // 100 instead.
                            if (devrec.Level == -1 /*not turned ON*/)
                            {
                                command = "ON";
                                nDim = 100; /*full ON by default*/
                            }
                            break;
                        case "ON":
                            nDim = dimging ? nDim : devrec.GetNextOnLevel();
                            break;
                    }
                    // Example: address X with "ON 40" becomes "X ON 40". Non-switch modules get no
                    // level field.
                    command = String.Format("{0} {1} {2}", devrec.Address, command, nDim);
                }
                else command = String.Format("{0} {1}", devrec.Address, command);

                if (DebugLevel >= 7)
                    SrvUtil.mServer.LogDebug(String.Format(@"{0}: sending command [{1} {2}]",
                        PluginName, m_sendThrough, command));

                // Success means only that SendAction returned something non-null. The returned
                // value itself is not inspected.
                bret = (m_cm15aObj.SendAction( m_sendThrough, command, null, null ) != null);
                if (DebugLevel >= 7)
                    SrvUtil.mServer.LogDebug(String.Format(@"{0}: send command returned value [{1}]",
                        PluginName, bret));

                // RF sends are echoed back into X10Module as if they had been received. The first
                // token is treated as the address, the rest as the command, and devrec.DimBy is
                // passed as the numeric argument.
                if ( bret && m_sendThrough == SENDRF )
                {
                    var splitInfo = command.Split(" ".ToCharArray(), 2);
                    X10Module.AcceptX10Address(this, splitInfo[0]);
                    X10Module.AcceptX10Command(this, splitInfo[1], devrec.DimBy);
                }
                // It appears the CM15A doesn't handle its outgoing X10 messages asynchronously.. 
                // but delaying here isn't probably the way to go, either
                System.Threading.Thread.Sleep(650);
            }
            else
            {
                // Reached when the COM object is null or the connected flag is false. The method
                // then returns false.
                SrvUtil.mServer.LogError(
                    "X10 CM15 adapter not detected or disconnected - can't send the command.");
            }

            return bret;
        }
    } // end of main class
} // end of namespace
