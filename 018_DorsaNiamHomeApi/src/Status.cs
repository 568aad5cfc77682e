using System;
using System.Xml.Serialization;

namespace DorsaNia.mHome.Api
{
    #region Zone/Device Status Enum
    /// <summary>
    /// Device Event Types
    /// </summary>
    public enum EArmingStatus
    {
        /// <summary>
        /// Values are the ASCII characters shown; Empty is the '!' of ApiUtil.EMPTY_CHAR. The
        /// binary notes beside them do not equal these values.
        /// </summary>
        Empty         = 0x21, // '!' 0b00100000
        Disarmed      = 0x30, // '0' 0b01000010
        Armed_Away    = 0x31, // '1' 0b01000100
        Armed_Stay    = 0x32, // '2' 0b01000110
        Armed_Stay_Instant = 0x33, // '3' 0b01001110, 1000
        Armed_to_Night      = 0x34, // '4' 0b01001100
        Armed_to_Night_Instant = 0x35, // '5' 0b01010010, 1001
        Armed_to_Vacation      = 0x36, // '6' 0b01010000
        Armed                  = 0x37, // '7' 0b01010100, generic armed
        Armed_Away_Instant     = 0x38, // '8' 0b01011110, 1010
    }

    /// <summary>
    /// Device Event Types
    /// </summary>
    public enum EArmState
    {
        /// <summary>
        /// ASCII codes from '0' to 'B', one per alarm state, with '!' marking empty.
        /// </summary>
        Empty           = 0x21, // '!' 0b00100000
        No_Alarm_Active = 0x30, // '0' 0b00001000
        Entrance_Delay_is_Active        = 0x31, // '1' 0b00001100
        Alarm_Abort_Delay_Active        = 0x32, // '2' 0b00001110
        Fire_Alarm      = 0x33, // '3' 0b00011110
        Medical_Alarm   = 0x34, // '4' 0b00011000
        Police_Alarm    = 0x35, // '5' 0b00010100
        Burglar_Alarm   = 0x36, // '6' 0b00010110
        Aux1_Alarm      = 0x37, // '7' 0b00010001
        Aux2_Alarm      = 0x38, // '8' 0b00011011
        Aux3_Alarm      = 0x39, // '9' 0b00011101
        Aux4_Alarm      = 0x3A, // ':' 0b00011111
        Carbon_Monoxide_Alarm = 0x3B, // ';' 0b00011110
        Emergency_Alarm       = 0x3C, // '<' 0b00010010
        Freeze_Alarm          = 0x3D, // '=' 0b00010000
        Gas_Alarm             = 0x3E, // '>' 0b00010110
        Heat_Alarm            = 0x3F, // '?' 0b00010000
        Water_Alarm           = 0x40, // '@' 0b00011010
        Fire_Supervisory      = 0x41, // 'A' 0b01010000
        Verify_Fire           = 0x42, // 'B' 0b01011100
    }

    /// <summary>
    /// Device Event Types
    /// </summary>
    public enum EArmUpState
    {
        /// <summary>
        /// Codes are ASCII '0' to '6'; the trailing numbers in the notes are not the enum values.
        /// </summary>
        Empty         = 0x21,          // '!' 0b00100000 288
        Not_Ready_To_Arm = 0x30,            // '0' 0b00000000 0
        Ready_To_Arm = 0x31,            // '1' 0b00000001 1
        Ready_To_Arm_but_a_zone_is_violated_and_can_be_Force_Armed = 0x32, // '2' 0b00000101 5
        Armed_with_Exit_Timer_working = 0x33,  // '3' 0b00000010 2
        Armed_Fully = 0x34,  // '4' 0b00000011 3
        Force_Armed_with_a_force_arm_zone_violated = 0x35, // '5' 0b00000110 6
        Armed_with_a_bypass = 0x36 // '6' 0b00001100 12
    }
    #endregion

    #region Zone Status Enum
    /// <summary>
    /// Zone Event Types
    /// </summary>
    public enum EZoneDefinition
    {        
        /// <summary>
        /// The sequence runs in ASCII order from '0' onward; Burglar_Alarm and Other_Alarm move to
        /// 0x61 and up as group codes.
        /// </summary>
        Empty                        = 0x21,          // '!' 0b00100000
        Disabled                     = 0x30,            // '0' 0b01000000, 
        Burglar_Entry_Exit_1         = 0x31,    // '1' 0b01000001
        Burglar_Entry_Exit_2         = 0x32,    // '2' 0b01000011
        Burglar_Perimeter_Instant    = 0x33,    // '3' 0b01000010
        Burglar_Interior             = 0x34,    // '4' 0b01000111
        Burglar_Interior_Follower    = 0x35,    // '5' 0b01000110
        Burglar_Interior_Night       = 0x36,    // '6' 0b01000101
        Burglar_Interior_Night_Delay = 0x37,    // '7' 0b01000100
        Burglar_24_Hour              = 0x38,    // '8' 0b01001011
        Burglar_Box_Tamper           = 0x39,    // '9' 0b01001010
        Fire_Alarm                   = 0x3A,    // ':' 0b01001101
        Fire_Verified                = 0x3B,    // ';' 0b01001100
        Fire_Supervisory             = 0x3C,    // '<' 0b01001111
        Aux_Alarm_1                  = 0x3D,    // '=' 0b10010110
        Aux_Alarm_2                  = 0x3E,    // '>' 0b10010111
        Keyfob                       = 0x3F, //'?'
        Non_Alarm                    = 0x40,                 //'@'
        Carbon_Monoxide              = 0x41,           //'A'
        Emergency_Alarm              = 0x42,                   //'B'
        Freeze_Alarm                 = 0x43,                      //'C'
        Gas_Alarm                    = 0x44,                         //'D'
        Heat_Alarm                   = 0x45,                        //'E'
        Medical_Alarm                = 0x46,                       //'F'
        Police_Alarm                 = 0x47,                        //'G' 0b01000001
        Police_No_Indication         = 0x48,                // 'H' 0b01000010
        Water_Alarm                  = 0x49,            // 'I' 0b01000011
        Key_Momentary_Arm_Disarm     = 0x4A,
        Key_Momentary_Arm_Away       = 0x4B,
        Key_Momentary_Arm_Stay       = 0x4C,
        Key_Momentary_Disarm         = 0x4D,
        Key_On_Off                   = 0x4E,
        Mute_Audibles                = 0x4F,
        Power_Supervisory            = 0x50,
        Temperature                  = 0x51,
        Analog_Zone                  = 0x52,
        Phone_Key                    = 0x53,
        Intercom_Key                 = 0x54,
        Burglar_Alarm                = 0x61,	  // 'a' all burglar group
		Other_Alarm                  = 0x62
    }

    /// <summary>
    /// Zone Event Types
    /// </summary>
    public enum EZoneStatus // make sure each in the inner group follows the outer group constant value
    {
        /// <summary>
        /// The base values carry the condition, and the low two bits OR'ed in carry the line state:
        /// 1 open, 2 EOL, 3 short.
        /// </summary>
        Normal  = 0x30, Trouble = 0x34, Violated = 0x38, Bypassed = 0x43,
        // combinations of status/eol
        Empty        = 0x21,          // '!'
        // Normal; get OR'ed; 00, 01, 10, 11
        Normal_Unconfigured = Normal | 0x00, // '0' 0000 0000 0
        Normal_Open = Normal | 0x01, // '1' 0000 0001 1
        Normal_EOL = Normal | 0x02, // '2' 0000 0010 2
        Normal_Short = Normal | 0x03, // '3' 0000 0011 3
        // Trouble; get OR'ed;
        Trouble_Open = Trouble | 0x01, // '5' 0000 0101 5
        Trouble_EOL = Trouble | 0x02, // '6' 0000 0110 6
        Trouble_Short = Trouble | 0x03, // '7' 0000 0111 7
        // Violated;
        Violated_Open = Violated | 0x01, // '9' 0000 1001 9
        Violated_EOL = 0x41, // 'A'
        Violated_Short = 0x42, // 'B'
        // Bypassed;
        Bypassed_Open = 0x44, // 'D'
        Bypassed_EOL = 0x45, // 'E'
        Bypassed_Short = 0x46, // 'F'
    }
    #endregion
}
