/*
 * Plugs the CM17A into the shared X10Manager logic. Startup assigns a Cm17aController before the
 * base startup runs, then marks the adapter Initialized.
 */
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    public sealed class CM17AManager : X10Manager
    {
        private const string _driverName = "CM17A";
        public override string PluginName { get { return _driverName; } }

        protected override void InternalStartup()
        {
			_x10Ctrl = new Cm17aController (this);
			base.InternalStartup ();
            State = EAdapterState.Initialized;
        }
    }
}
