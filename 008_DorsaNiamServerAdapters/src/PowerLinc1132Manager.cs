/*
 * Runs the X10 adapter with a PowerLinc132Controller and wires its address, command and
 * extended-data callbacks into X10Manager's handlers. Startup initializes the controller itself
 * rather than calling X10Manager.InternalStartup, so the port is opened later by OpenPort on the
 * send path.
 */
using System;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// Summary description for PowerLinc1132Manager.
    /// </summary>
    public sealed class PowerLinc1132Manager : X10Manager
    {
        private const string _driverName = "1132X";
        private static Version _version = new Version(1, 3, /*BUILD:*/ 0);

        public override string PluginName
        {
            get { return _driverName; }
        }

        public override Version PluginVersion
        {
            get { return _version; }
        }

        protected override void InternalStartup()
        {
            State = EAdapterState.Initializing;
            _x10Ctrl = new PowerLinc132Controller(this);
            _x10Ctrl.OnAsynchAddressReceived += new X10Controller.AsyncAddressReceived(X10AddressReceived);
            _x10Ctrl.OnAsynchCommandReceived += new X10Controller.AsyncCommandReceived(X10CommandReceived);
            _x10Ctrl.OnAsynchExtendedReceived += new X10Controller.AsyncExtendedReceived(X10ExtendedReceived);
            // Initialize decides between serial and USB from the configured Port.
            _x10Ctrl.Initialize();
            State = EAdapterState.Initialized;
        }

        public override void DeviceAdded(AbstractDevice devrec)
        {
            InitDevice(devrec);
            // In X10Manager both calls act only on thermostat modules.
            QueryDevice(devrec);
        }

        public override void MidnightEvent()
        {
            if (_x10Ctrl != null)
            {
                // Re-running Initialize re-evaluates the serial or USB choice from Port.
                _x10Ctrl.Initialize();
            }
        }
    }
}
