/*
 * Defines the trigger condition type codes and the anchors for a time-range condition. A range
 * bound is a fixed TIME or an offset from SUNRISE or SUNSET. SUNRISE and SUNSET also appear as
 * whole condition types with different values.
 */
using System;
using System.Xml.Serialization;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Type of conditions enumeration
    /// </summary>
    public enum ETrigConditionType
    {
        UNDEFINED = 0x0000,
        MANUAL = 0x0001,
        DEVICECHANGE = 0x0002, DEVICESTATUS = 0x0003,
        TIMEOFDAY = 0x0004, SUNRISE = 0x0005, SUNSET = 0x0006, ONETIMEONLY = 0x0007,
        TIMERANGE = 0x0008, RECURRINGTIMER = 0x0009,
        IR = 0x000A,
        MCE = 0x000B,
        CAMERA = 0x000C,
        EXTERNAL = 0x000D,
        MACROACTION = 0x000E,
    }
    //
    public enum EConditionTimeRangeType
    {
        TIME = 0x00, SUNRISE = 0x01, SUNSET = 0x02,

    }
}
