using System;
using System.Xml.Serialization;

namespace DorsaNia.mHome.Api
{
    public enum ETemperatureScale
    {
        UNKNOWN = -1,
        Fahrenheit = 0,
        Centigrade = 1, // non-U.S. scale where water freezes at 0 and boils at 100.
    };

    /// <summary>
    /// Constants for package capabilities
    /// </summary>
    [FlagsAttribute]
    public enum EModuleCaps
    {
        /// <summary>
        /// Flag bits that may be combined; bits 0x02 to 0x10 and 0x200 to 0x800 are unused.
        /// </summary>
        None            = 0x00000000,
        Enabled         = 0x00000001,
        IsDimmable      = 0x00000020,
        HasPresetOn     = 0x00000040,
        HasRampRate     = 0x00000080,
        HasGrpTrigger   = 0x00000100,
        UsesActiveX     = 0x00001000,
        DetectsMotion   = 0x00002000,
        HasAudio        = 0x00004000,
        CanPan          = 0x00008000,
        CanTilt         = 0x00010000,
        CanZoom         = 0x00020000,
        CanJPeg         = 0x00040000,
        CanMJPeg        = 0x00080000,
        HasConditionParams = 0x00100000,
    }
    //
    public enum EModuleClass
    {
        /// <summary>
        /// Device class values; RELAY is also a toggle-type class, as its comment says.
        /// </summary>
        UNDEFINED  = 0,
        BINSWITCH  = 1, 
        MLVLSWITCH = 2,
        TOGGLE     = 3,   RELAY = 4, // toggle
        SENSOR     = 5,
        CAMERA     = 6,
        IRBLASTER  = 7, IRLEARNER = 8, 
        THERMOSTAT  = 9,
        THERMOMETER = 10,
        ALARMSYS    = 11,
        SPRINKLER   = 12,
        SHADES      = 13,
    };

        #region HVAC
    /// <summary>
    /// Supported home climate control modes. Some macros (actions) are available 
    /// only in specific mode.
    /// </summary>
    public enum EHvacMode
    {
        /// <summary>
        /// -1 marks an unread or unknown state, as it does in the other HVAC enums below.
        /// </summary>
        UNKNOWN = -1,
        OFF = 0, HEAT = 1, COOL = 2, AUTO = 3 
    };
    /// <summary>
    /// Currently running HVAC mode
    /// </summary>
    public enum EHvacState
    {
        UNKNOWN = -1,
        OFF = 0, HEAT = 1, COOL = 2, HEAT2 = 3, COOL2 = 4,
        FAN_ONLY = 5, PENDING_TOGGLE = 6 // Proliphix: fan without heat/cool; waiting to toggle
    };
    /// <summary>
    /// Supported fan modes
    /// </summary>
    public enum EFanMode
    {
        UNKNOWN = -1,
        AUTO = 0, ON = 1, SCHEDULE = 2,
        CIRCULATE = 3 // Proliphix: runs the fan part of each hour
    };
    /// <summary>
    /// Active fan status
    /// </summary>
    public enum EFanState
    {
        UNKNOWN = -1,
        OFF = 0, RunningLow = 1, RunningHigh = 2, RUNNING = 3
    }

    public enum EHvacSetPoint
    {
        UNKNOWN = -1,
        CURRENT_TEMP = 0, HEAT_SP = 1, COOL_SP = 2, CURRENT_SP = 3, DELTA_SP = 4,
        /// <summary>
        /// Counts the set points before it (5), so it can size arrays indexed by EHvacSetPoint.
        /// </summary>
        MAX_ESETPOINT
    }

    public enum EHvacSetPointStatus
    {
        UNKNOWN = -1,
        NORMAL = 0, HOLD = 1, OVERRIDE = 2
    }
    #endregion
}
