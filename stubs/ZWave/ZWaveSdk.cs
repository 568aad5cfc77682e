// Plain stand-in for the ControlThink Z-Wave SDK (a commercial .NET library that talks to a Z-Wave USB
// controller), which can't be had here. Only the members LocalZwDevice (023) calls; the objects hold the
// values a controller would have read from the Z-Wave network.
using System;
using System.Collections.Generic;

namespace ControlThink.ZWave
{
	public enum ThermostatMode { Off, Heat, Cool, Auto }
	public enum ThermostatFanMode { AutoLow, OnLow, AutoHigh, OnHigh }
	public enum ThermostatFanState { Idle, Running, RunningHigh }
	public enum ThermostatOperatingState { Idle, Heating, Cooling, FanOnly }
	public enum ThermostatSetpointType { Heating_1 = 1, Cooling_1 = 2 }

	public class Temperature
	{
		public decimal Value { get; set; }
	}

	public class ConfigurationParameter
	{
		public byte Length { get; set; }
		public int Value { get; set; }
	}

	public class DeviceNotRespondingException : Exception
	{
		public DeviceNotRespondingException(string message) : base(message) { }
	}

	/// <summary>
	/// association groups by number
	/// </summary>
	public class AssociationGroups : Dictionary<int, List<ZWaveDevice>>
	{
	}

	public class ZWaveDevice
	{
		public byte NodeID { get; set; }
		public byte Level { get; set; }
		public bool PollEnabled { get; set; }
		public TimeSpan PollInterval { get; set; }
		public AssociationGroups Groups { get; set; }
		public Dictionary<byte, ConfigurationParameter> ConfigurationParameters { get; set; }
	}

	public class ZWaveController
	{
		public byte NodeID { get; set; }
		public bool IsPrimaryController { get; set; }
		public bool IsStaticUpdateController { get; set; }
		public uint HomeID { get; set; }
	}
}

namespace ControlThink.ZWave.Devices
{
	public class Controller : ZWaveDevice
	{
		public bool IsPrimaryController { get; set; }
	}

	public class StaticController : Controller
	{
		public bool IsStaticUpdateController { get; set; }
	}
}

namespace ControlThink.ZWave.Devices.Specific
{
	public class ThermostatSetpoint
	{
		public Temperature Temperature { get; set; }
	}

	public class GeneralThermostat : ZWaveDevice
	{
		public Temperature ThermostatTemperature { get; set; }
		public Dictionary<ThermostatSetpointType, ThermostatSetpoint> ThermostatSetpoints { get; set; }
		public ThermostatMode ThermostatMode { get; set; }
		public ThermostatFanMode ThermostatFanMode { get; set; }
		public ThermostatFanState ThermostatFanState { get; set; }
		public ThermostatOperatingState ThermostatOperatingState { get; set; }
	}
}
