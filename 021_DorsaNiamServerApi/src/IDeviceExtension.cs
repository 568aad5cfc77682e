namespace DorsaNia.mServer.Api {

    /// <summary>
    /// Marks the adapter-private data that an adapter hangs on a device (AbstractDevice.DriverExtension).
    /// </summary>
    public interface IDeviceExtension {
    }
}
