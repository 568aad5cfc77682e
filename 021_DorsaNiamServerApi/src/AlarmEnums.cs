using DorsaNia.mHome.Api;

// Older copy of the alarm enums that 018/Status.cs also holds; kept out of the build (see the csproj).
namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// Backing values match character codes: 33 is '!', the Empty marker, and 48 onward run from
	/// '0' up.
	/// </summary>
	public enum EZoneDefinition : ushort
	{
        Empty = 33,
        Disabled = 48,
        Burglar_Entry_Exit_1 = 49,
        Burglar_Entry_Exit_2 = 50,
        Burglar_Perimeter_Instant = 51,
        Burglar_Interior = 52,
        Burglar_Interior_Follower = 53,
        Burglar_Interior_Night = 54,
        Burglar_Interior_Night_Delay = 55,
        Burglar_24_Hour = 56,
        Burglar_Box_Tamper = 57,
        Fire_Alarm = 58,
        Fire_Verified = 59,
        Fire_Supervisory = 60,
        Aux_Alarm_1 = 61,
        Aux_Alarm_2 = 62,
        Keyfob = 63,
        Non_Alarm = 64,
        Carbon_Monoxide = 65,
        Emergency_Alarm = 66,
        Freeze_Alarm = 67,
        Gas_Alarm = 68,
        Heat_Alarm = 69,
        Medical_Alarm = 70,
        Police_Alarm = 71,
        Police_No_Indication = 72,
        Water_Alarm = 73,
        Key_Momentary_Arm_Disarm = 74,
        Key_Momentary_Arm_Away = 75,
        Key_Momentary_Arm_Stay = 76,
        Key_Momentary_Disarm = 77,
        Key_On_Off = 78,
        Mute_Audibles = 79,
        Power_Supervisory = 80,
        Temperature = 81,
        Analog_Zone = 82,
        Phone_Key = 83,
        Intercom_Key = 84,
        Burglar_Alarm = 97,
        Other_Alarm = 98
	}
	
	/// <summary>
	/// Normal and Normal_Unconfigured share 48, so converting 48 to text may give either name.
	/// </summary>
	public enum EZoneStatus : ushort
	{
        Unconfigured = 0,
        Open = 1,
        EOL = 2,
        Short = 3,
        /// <summary>
        /// Combined states lay out as base plus physical state: Normal 48, Trouble 52 and Violated
        /// 56 each followed by Open, EOL and Short.
        /// </summary>
        Normal = 48,
        Trouble = 52,
        Violated = 56,
        Bypassed = 67,
        Empty = 33,
        Normal_Unconfigured = 48,
        Normal_Open = 49,
        Normal_EOL = 50,
        Normal_Short = 51,
        Trouble_Open = 53,
        Trouble_EOL = 54,
        Trouble_Short = 55,
        Violated_Open = 57,
        Violated_EOL = 65,
        Violated_Short = 66,
        Bypassed_Open = 68,
        Bypassed_EOL = 69,
        Bypassed_Short = 70
	}
	
	/// <summary>
	/// Each value is a single character code; '!' marks Empty, matching the other panel enums.
	/// </summary>
	public enum EArmState : ushort
	{
		Empty												= '!',
        No_Alarm_Active                                     = '0',
        Entrance_Delay_is_Active                            = '1',
        Alarm_Abort_Delay_Active                            = '2',
        Fire_Alarm                                          = '3',
        Medical_Alarm                                       = '4',
        Police_Alarm                                        = '5',
        Burglar_Alarm                                       = '6',
        Aux1_Alarm                                          = '7',
        Aux2_Alarm                                          = '8',
        Aux3_Alarm                                          = '9',
        Aux4_Alarm                                          = ':',
        Carbon_Monoxide_Alarm                               = ';',
        Emergency_Alarm                                     = '<',
        Freeze_Alarm                                        = '=',
        Gas_Alarm                                           = '>',
        Heat_Alarm                                          = '?',
        Water_Alarm                                         = '@',
        Fire_Supervisory                                    = 'A',
        Verify_Fire                                         = 'B'
	}
	
	/// <summary>
	/// Character-coded like EArmState; '!' means no value.
	/// </summary>
	public enum EArmingStatus : ushort
	{
		Empty												= '!',
		Disarmed											= '0',
        Armed_Away											= '1',
        Armed_Stay											= '2',
        Armed_Stay_Instant									= '3',
        Armed_to_Night										= '4',
        Armed_to_Night_Instant								= '5',
        Armed_to_Vacation									= '6',
        Armed												= '7',
        Armed_Away_Instant									= '8'
	}
	
	/// <summary>
	/// Character-coded arm-up readiness states; '!' means no value.
	/// </summary>
	public enum EArmUpState : ushort
	{
		Empty												= '!',
        Not_Ready_To_Arm									= '0',
        Ready_To_Arm										= '1',
        Ready_To_Arm_but_a_zone_is_violated_and_can_be_Force_Armed	= '2',
        Armed_with_Exit_Timer_working						= '3',
        Armed_Fully											= '4',
        Force_Armed_with_a_force_arm_zone_violated			= '5',
        Armed_with_a_bypass									= '6'
	}
}
