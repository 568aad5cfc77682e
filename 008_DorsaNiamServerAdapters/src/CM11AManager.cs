/*
 * Runs the X10 adapter with a Cm11aController. Startup builds the controller and hooks its address
 * and command callbacks into the shared X10Manager handlers. It then lets the base startup set the
 * port and initialize the controller. At midnight the controller's clock is set.
 */
using DorsaNia.mServer.Api;
using ActiveHomeScriptLib;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// Domain Layer for X10Manager
    /// </summary>
    public sealed class CM11AManager : X10Manager
    {
        private const string _driverName = "CM11A";

        public override string PluginName
        {
            get { return _driverName; }
        }

        protected override void InternalStartup()
        {
            State = EAdapterState.Initializing;
            // Must exist before base.InternalStartup, which dereferences _x10Ctrl to assign its
            // port and call Initialize.
            _x10Ctrl = new Cm11aController(this, _iRespTimeout);
            _x10Ctrl.OnAsynchAddressReceived += new X10Controller.AsyncAddressReceived(X10AddressReceived);
            _x10Ctrl.OnAsynchCommandReceived += new X10Controller.AsyncCommandReceived(X10CommandReceived);
            base.InternalStartup();
            State = EAdapterState.Initialized;
        }

        public override void MidnightEvent()
        {
            if (_x10Ctrl != null)
            {
                ((Cm11aController)_x10Ctrl).X10SetClock();
            }
        }
    }
}
