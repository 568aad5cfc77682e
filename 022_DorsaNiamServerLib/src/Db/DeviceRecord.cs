/*
 * Declares a concrete device type whose only constructor passes its driver and module straight to
 * AbstractDevice.
 */
using System.Data.SqlTypes;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Db {
    class DeviceRecord : AbstractDevice {
        public DeviceRecord(AbstractAdapterDriver driver, IKnownModule module)
            : base(driver, module) {
        }
    }
}
