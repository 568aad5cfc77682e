using System.Xml.XPath;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api {
  /// <summary>
  /// links the module with the control plugin that tells us how to
  /// produce UI for the device configuration - in the provider-consumer scheme, 
  /// the DeviceManager is the consumer and the control plugin is the 
  /// provider
  /// </summary>
  internal interface IDeviceBaseRecord : IBaseRecord, IWithId, IWithName, IWithOrder, IToXmlStr, IPlugin, IWithVersion
  {
    string Module { get; }
    string DProtocol { get; }
    string Address { get; set; }
    string SplitAddress { get; }
    string ImageUrl { get; set; }
    /// <summary>
    /// Level is an int, while DimBy, PresetOn and RampRate are shorts. Values assigned to those
    /// must fit in 16 bits, at most 32767.
    /// </summary>
    int    Level { get; set; }
    short  DimBy { get; set; }
    short  PresetOn { get; set; }
    short  RampRate { get; set; }
    string CurrentStatus { get; }
    IDeviceExtension DriverExtension { get; set; }
    IKnownModule DeviceModule { get; set; }

    string Adapter { get; }
    int ZoneID { get; }

    string StatusChangeXml ();

    void DeviceCommandReceived (DeviceChangeEvent devEvent);

    int GetNextOnLevel();
  }
}
