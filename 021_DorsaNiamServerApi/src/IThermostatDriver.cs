/*
 * Thermostat hooks an adapter driver implements for one device record.
 */
namespace DorsaNia.mServer.Api
{
	internal interface IThermostatDriver
	{
		void InitThermostat(DeviceBaseRecord devrec);
		void QueryThermostat(DeviceBaseRecord devrec);
	}
}
