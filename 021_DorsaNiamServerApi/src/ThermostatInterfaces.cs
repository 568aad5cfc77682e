namespace DorsaNia.mServer.Api {
    using mHome.Api;

    /// <summary>
    /// Thermostat device state and control; two set points, heat and cool, are kept apart.
    /// </summary>
    public interface IThermostat {
        EHvacSetPoint CurrentSp { get; }
        /// <summary>
        /// SetPointToChange picks which set point the one-argument SetTempValue writes.
        /// </summary>
        EHvacSetPoint SetPointToChange { get; set; }
        /// <summary>
        /// Temperatures are in the units given by TempScale.
        /// </summary>
        double CurrentTemp { get; set; }
        double HeatSpTemp { get; set; }
        double CoolSpTemp { get; set; }
        ETemperatureScale TempScale { get; set; }
        EHvacMode HvacMode { get; set; }
        EFanMode FanMode { get; set; }
        EHvacState HvacState { get; set; }
        EFanState FanState { get; set; }
        /// <summary>
        /// SpStatus gives the state of the current set point.
        /// </summary>
        EHvacSetPointStatus SpStatus { get; set; }


        // Set the working thermostat temp
        void SetTempValue(double newTemp);

        // Set the named temp values
        void SetTempValue(EHvacSetPoint sp, double newTemp);

        // Set all params of a thermostat
        void SetAll(IThermostatSettings setting);

        // force a device refresh
        void Refresh();

        // Get the named temp value
        double GetTempValue(EHvacSetPoint sp);
    }

    // device reported thermostat settings
    public interface IThermostatReadings {
        /// <summary>
        /// Values the device last reported; HvacState and FanState show what it is doing now.
        /// </summary>
        double HeatSp {get; set; }
        double CoolSp { get; set; }
        EHvacMode HvacMode { get; set; }
        EHvacState HvacState { get; set; }
        EFanMode FanMode { get; set; }
        EFanState FanState { get; set; }
        ETemperatureScale TempScale { get; set; }
    }

    // settable thermostat settings
    public interface IThermostatSettings {
        /// <summary>
        /// Settings a caller may change together through SetAll; state fields are left out because
        /// only the device reports them.
        /// </summary>
        double HeatSp { get; set; }
        double CoolSp { get; set; }
        EHvacMode HvacMode { get; set; }
        EFanMode FanMode { get; set; }
    }
}
