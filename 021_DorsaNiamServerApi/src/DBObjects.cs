/*
 * Declares the record contracts that DeviceBaseRecord implements: the adapter name and protocol,
 * and the internal device view with identity, levels, module, driver object and a hook for
 * commands received.
 */
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
	public interface IAdapterRecord
	{
	    string Adapter { get; set; }
	    string AProtocol { get; set; }
	}

	internal interface IDeviceRecord : IBaseRecord, IWithId, IWithName, IWithOrder
	{
		string Module { get; }
		string DProtocol { get; }
		string Address { get; set; }
		string ImageUrl { get; set; }
		int Level { get; set; }
		short DimValue { get; set; }
		short PresetOn { get; set; }
		short RampRate { get; set; }
		string CurrentStatus { get; }
		object DriverObject { get; set; }
		IKnownModule DeviceModule { get; set; }
		string LevelChangeXml();
        void DeviceCommandReceived(string devCmd);
	}
}
