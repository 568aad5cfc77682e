using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// delegates used by device events
	/// </summary>
	public class DeviceEvents
	{
		/// <summary>
		/// delegate for the device change event fired to adapters
		/// </summary>
		/// <param name="devrec"></param>
		/// <param name="devEvent"></param>
		public delegate void TriggerEventHandler(AbstractDevice devrec, DeviceChangeEvent devEvent);

		/// <summary>
		/// delegate for the Device's multi-instance event 
		/// </summary>
		/// <param name="devrec"></param>
		public delegate void UpdateEventHandler(AbstractDevice devrec);
	}
}
