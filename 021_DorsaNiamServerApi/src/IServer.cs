namespace DorsaNia.mServer.Api {
    using System.Collections.Generic;
    using mHome.Api;

    /// <summary>
    /// Represents the server implementation
    /// </summary>
    public interface IServer {
        /// <summary>
        /// indicates if server is running as a service
        /// </summary>
        bool IsService { get; }

        /// <summary>
        /// indicates if server is running
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// server version
        /// </summary>
        string AppVersion { get; }

        /// <summary>
        /// server build number
        /// </summary>
        int AppBuildNumber { get; }

        /// <summary>
        /// server unique name (computer name)
        /// </summary>
        string UniqueName { get; }

        /// <summary>
        /// server debug level
        /// </summary>
        int DebugLevel { get; }

        /// <summary>
        /// ServiceFolder is the folder the server service works from.
        /// </summary>
        string ServiceFolder { get; }

        /// <summary>
        /// Used for debugging only
        /// </summary>
        /// <param name="cmdId">command id</param>
        /// <returns>command object or null</returns>
        ICommand GetCommandItem(int cmdId);

        /// <summary>
        /// return device enumerator
        /// </summary>
        /// <param name="driver">driver object, if null all devices will be retrieved</param>
        /// <returns>enumerator</returns>
        IEnumerator<AbstractDevice> GetDevicesEnumerator(AbstractAdapterDriver driver);

        /// <summary>
        /// get device for Id
        /// </summary>
        /// <param name="driver">driver instance object or NULL</param>
        /// <param name="deviceId">device Id</param>
        /// <returns>device instance or null</returns>
        AbstractDevice GetDeviceById(AbstractAdapterDriver driver, int deviceId);

        /// <summary>
        /// get device for address
        /// </summary>
        /// <param name="driver">driver instance objector NULL</param>
        /// <param name="address">address string</param>
        /// <returns>device instance or null</returns>
        AbstractDevice GetDeviceByAddres(AbstractAdapterDriver driver, string address);

        /// <summary>
        /// get device for address and protocol
        /// </summary>
        /// <param name="driver">driver instance objector NULL</param>
        /// <param name="address">address string</param>
        /// <param name="dprotocol">protocol</param>
        /// <returns>device instance or null</returns>
        AbstractDevice GetDeviceByAddresAndProtocol(
            AbstractAdapterDriver driver, string address, string dprotocol);

        /// <summary>
        /// create a new device
        /// </summary>
        /// <param name="driver">driver instance object</param>
        /// <param name="moduleName">module name</param>
        /// <returns>device instance</returns>
        AbstractDevice CreateDeviceForModule(AbstractAdapterDriver driver, string moduleName);

        /// <summary>
        /// Returns the GUI field for a device
        /// </summary>
        /// <param name="moduleName">module Name</param>
        /// <returns>isControlField object or null if not found</returns>
        IModuleFields GetModuleFields(string moduleName);

        /// <summary>
        /// Returns the GUI field for a device
        /// </summary>
        /// <param name="module">module object to find ModuleFields for</param>
        /// <returns>isControlField object or null if not found</returns>
        IModuleFields GetModuleFields(IKnownModule module);

        // Config management helpers
        IConfigItem GetConfigItem(ECfgGroup g, string key);
        /// <summary>
        /// Adds a setting to a config group and returns an int result for the new item.
        /// </summary>
        int AddConfigItem(
            ECfgGroup group, ECfgItemAccess accessRight, ECfgItemType dataType,
            string title, string key, string val, string description, string selectList);

        /// <summary>
        /// Adds a device to the server's set of devices; RemoveDeviceFromSystem takes it out again.
        /// </summary>
        void InsertDeviceInSystem(AbstractDevice device);
        void RemoveDeviceFromSystem(AbstractDevice device);
        /// <summary>
        /// The delay applied between automation commands for the named protocol.
        /// </summary>
        int GetAutomationCmdDelay(string protocol);

        /// <summary>
        /// Sends a message with a reason code to connected clients.
        /// </summary>
        void NotifyClients(AuServerEventReason reason, string msg);

        // wrapper to Logger
        void LogInfo(string message);
        /// <summary>
        /// Each call forwards the message to the server logger at its own level.
        /// </summary>
        void LogDebug(string message);
        void LogWarning(string message);
        void LogError(string message);
        /// <summary>
        /// LogException has two overloads, with or without a leading message.
        /// </summary>
        void LogException(System.Exception ex);
        void LogException(string msg, System.Exception ex);

    }
}
