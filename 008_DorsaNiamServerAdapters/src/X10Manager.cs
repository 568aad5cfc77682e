/*
 * Base adapter for X10 interfaces. Subclasses create _x10Ctrl in their startup; this class
 * configures and opens it, sends commands and forwards received traffic to X10Module. A send goes
 * through LocalSendCommand, which builds the text command from device state, then DoSendCommand.
 * DoSendCommand opens the port under _syncLock, retries, and closes a serial port again unless
 * KeepPortOpen is set. Successful non-GET sends are fed back to X10Module as if they had been
 * received. Thermostats are initialized and queried through X10Module.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// Summary description for X10Manager.
    /// </summary>
    public abstract class X10Manager : AbstractAdapterDriver
    {
        private const string _driverName = "X10COMM";
        private static Version _version = new Version(1, 15, /*BUILD:*/ 0);
        /// <summary>
        /// Serializes port opening and sending. OpenPort takes this lock again inside
        /// DoSendCommand, which a C# lock allows on the same thread.
        /// </summary>
        private object _syncLock = new object();
        protected X10Controller _x10Ctrl;
        protected bool          _bKeepPortOpen;
        protected int           _iRespTimeout;
        /// <summary>
        /// Milliseconds to wait after a GET command for the thermostat to answer.
        /// </summary>
        private int             _x10ThermoRqWait;

        public override string PluginName
        {
            get { return _driverName; }
        }

        public override Version PluginVersion
        {
            get { return X10Manager._version; }
        }

        /// <summary>
        /// Finalizer that closes the controller if shutdown has not already cleared it.
        /// </summary>
        ~X10Manager()
        {
            if (_x10Ctrl != null)
            {
                _x10Ctrl.Close();
            }
        }

        protected override void InternalSetParams()
        {
            _bKeepPortOpen  = GetParamBool( "KeepPortOpen", false );
            _iRespTimeout   = GetParamInt(  "ResponseTimeout", 500 );
            _x10ThermoRqWait = GetParamInt( "X10ThermoRqWait", 6500);
        }

        /// <summary>
        /// Detaches the address and command callbacks before closing, then drops the controller.
        /// </summary>
        protected override void InternalShutdown()
        {
            if (_x10Ctrl != null)
            {
                _x10Ctrl.OnAsynchAddressReceived = null;
                _x10Ctrl.OnAsynchCommandReceived = null;
                _x10Ctrl.Close();
                _x10Ctrl = null;
            }
        }

        /// <summary>
        /// Requires _x10Ctrl to exist already. Initialize must run before IsSerial is read, because
        /// it sets the serial or USB mode from Port.
        /// </summary>
        protected override void InternalStartup()
        {
            string s = Port;
            if (s.Length > 0)
            {
                _x10Ctrl.CommPortName = s;
            }

            _x10Ctrl.Initialize();
            // USB is opened at startup. A serial port is opened here only when it is kept open;
            // otherwise DoSendCommand opens it for each send.
            if (!_x10Ctrl.IsSerial || (_x10Ctrl.IsSerial && _bKeepPortOpen))
            {
                OpenPort();
            }

            // init any thermostats
            if (!InputOnly && GetParamStr("Supports", string.Empty).IndexOf("X10PDIM") >= 0)
            {
                IEnumerator<AbstractDevice> aenum = SrvUtil.mServer.GetDevicesEnumerator(this);
                while (aenum.MoveNext())
                {
                    AbstractDevice devrec = aenum.Current;
                    // Only X10 devices owned by this adapter by name are touched, and InitDevice
                    // and QueryDevice act only on thermostats.
                    if (string.Compare(devrec.AProtocol, "X10") == 0 && devrec.Adapter == this.PluginName)
                    {
                        InitDevice(devrec);
                        QueryDevice(devrec);
                    }
                }
            }
        }

        public override void InitDevice(AbstractDevice devrec)
        {
            if (devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
            {
                X10Module.QueryX10Thermostat(this, devrec, X10Module.ThermostatInitCommands(devrec), DebugLevel);
            }
        }

        public override void QueryDevice(AbstractDevice devrec)
        {
            if (devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)
            {
                X10Module.QueryX10Thermostat(this, devrec, X10Module.ThermostatQueryCommands(devrec), DebugLevel);
            }
        }

        /// <summary>
        /// Throws if no controller exists. In serial mode it opens only when not online and the
        /// port reports Available, and returns Online either way. In USB mode it returns the result
        /// of Open.
        /// </summary>
        protected bool OpenPort()
        {
            lock (_syncLock)
            {
                if (_x10Ctrl == null)
                {
                    throw new ApplicationException("Must set a serial communication device first.");
                }

                // Make sure serial port is available...
                // Some devices (USB), the port does not appear
                // to be available at the beginning.
                if (_x10Ctrl.IsSerial)
                {
                    if (!_x10Ctrl.Online)
                    {
                        if (_x10Ctrl.PortStatus(_x10Ctrl.CommPortName) == EPortStatus.Available)
                        {
                            _x10Ctrl.Open();
                        }
                        else
                        {
                            SrvUtil.mServer.LogError(string.Format("Serial port {0} is not available!", _x10Ctrl.CommPortName));
                        }
                    }

                    return _x10Ctrl.Online;
                }
                else
                {
                    return _x10Ctrl.Open();
                }
            }
        }

        /// <summary>
        /// Called only from DoSendCommand's finally, for a serial port.
        /// </summary>
        private void ClosePort()
        {
            if (_x10Ctrl.Online)
            {
                _x10Ctrl.Close();
            }
        }

        protected void X10AddressReceived(string deviceAddress)
        {
            X10Module.AcceptX10Address(this, deviceAddress);
        }

        protected void X10CommandReceived(string command, int level)
        {
            X10Module.AcceptX10Command(this, command, level);
        }

        protected void X10ExtendedReceived(byte[] data, int length)
        {
            X10Module.AcceptX10Extended(this, data, length);
        }

        struct SendCmdData
        {
            private string PortName;
            private string command;

            public SendCmdData(string port, string cmd)
            {
                PortName = port;
                command = cmd;
            }
        }

        /// <summary>
        /// Returns false when no controller exists or the port cannot be opened. Up to three
        /// attempts are made. Only AuServerException with INVALID_CALL is retried and logged, and
        /// the third such failure is rethrown; any other exception propagates at once. The finally
        /// block runs on both return and throw.
        /// </summary>
        private bool DoSendCommand(AbstractDevice devrec, string cmd)
        {
            bool bSent;

            if (this._x10Ctrl == null)
            {
                SrvUtil.mServer.LogError("Must set a COM port using X10Controller.SetCommDevice() first");
                return false;
            }

            lock (_syncLock)
            {
                try
                {
                    if (OpenPort())
                    {
                        int retries = 3;

                        // retries is read as 3, 2 and 1, so after the third failure it is 0 and
                        // the exception is rethrown.
                        while (retries-- > 0)
                        {
                            try
                            {
                                bSent = _x10Ctrl.SendCommand(devrec, cmd);
                                return bSent;
                            }
                            catch (Exception XCept)
                            {
                                // Retry command only if the plug-in indicates that it is OK
                                if (XCept is AuServerException && ((AuServerException)XCept).ErrorCode == AuServerError.INVALID_CALL)
                                {
                                    if (retries == 0)
                                    {
                                        throw;
                                    }

                                    SrvUtil.mServer.LogError(XCept.Message);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                    }

                    return false;
                }
                finally
                {
                    // Closes a serial port after each send unless KeepPortOpen is set; USB stays
                    // open.
                    if (_x10Ctrl.IsSerial && !_bKeepPortOpen)
                    {
                        ClosePort();
                    }
                }
            }
        }

        /// <summary>
        /// Thermostats use X10Module's translation, switch modules get a level argument, and other
        /// modules get only address and function. A switch at A5 with function ON and PresetOn 80
        /// gives A5 ON 80.
        /// </summary>
        private bool LocalSendCommand(AbstractDevice devrec, string function)
        {
            string sCommand = string.Empty;

            if (devrec.DeviceModule.ModuleClass == EModuleClass.THERMOSTAT)  // Must be thermostat
            {
                sCommand = X10Module.TranslateToThermoCommand(devrec, function);
                if (sCommand.Length == 0) return false;
            }
            else if (devrec.DeviceModule.IsSwitchModule) // Must be dimmer module
            {
                // The default argument is DimBy; ON uses PresetOn, and ON n uses n as a specific
                // level.
                int fIdx = devrec.DimBy;

                bool specdim = false;

                // If we're turning on a device, we need to see if there
                // is an associated level with the command.
                if (function == "ON")
                {
                    fIdx = devrec.PresetOn;
                }
                else if (function.StartsWith("ON "))
                {
                    string[] s = function.Split(' ');
                    if (Int32.TryParse(s[1], out fIdx)) 
                    {
                        function = s[0];
                        specdim = true;
                    }
                    else
                    {
                        // For a non-numeric level, function keeps its full text and the level
                        // becomes 100.
                        fIdx = 100;
                    }
                }
                
                // A Level of -1 without extended support sends DIM or BRIGHT as full ON, and sends
                // ON without an explicit level at 100.
                if (devrec.Level == -1)
                {
                    if (!_x10Ctrl.SupportsX10Ext || string.Compare(devrec.DProtocol, "X10EXT") != 0)
                    {
                        switch (function)
                        {
                            case "DIM" :
                            case "BRIGHT":
                                function = "ON";
                                fIdx = 100;
                                break;
                            case "ON":
                                // if it's not a specific dim value, then use full brightness
                                if (!specdim)
                                {
                                    fIdx = 100;
                                }
                                break;
                        }
                    }
                }

                sCommand = string.Format("{0} {1} {2}", devrec.Address, function, fIdx);
            }
            else // The commands that follow don't take any parameters...
            {
                sCommand = string.Format("{0} {1}", devrec.Address, function);
            }

            bool bSent = DoSendCommand(devrec, sCommand);

            if (function.StartsWith("GET"))
            {
                // GET commands block for X10ThermoRqWait ms (6500 by default) and are not fed
                // back.
                Thread.Sleep(_x10ThermoRqWait);  // Wait for thermostat to respond
            }
            else
            {
                // You need to process this command internally...
                if (bSent)
                {
                    // Splits at the first space only: A5 ON 80 gives A5 and ON 80, which are
                    // passed as address and command with DimBy as the level.
                    string[] sParams = sCommand.Split(" ".ToCharArray(), 2);
                    X10Module.AcceptX10Address(this, sParams[0]);
                    X10Module.AcceptX10Command(this, sParams[1], devrec.DimBy);
                }
                
                // Pauses 650 ms after every non-GET command, whether it was sent or not.
                Thread.Sleep(650);
            }
            
            return bSent;
        }

        public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
        {
            return LocalSendCommand(devrec, command);
        }

    }
}
