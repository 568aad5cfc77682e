/*
 * Holds thermostat cool and heat setpoints plus fan and HVAC modes, and updates them from text
 * automation commands. ParseAutomationCommand splits off the verb, changes the matching fields and
 * returns false for unknown verbs or rejected values.
 */
using System;

using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
	internal class ThermostatSettings : IThermostatSettings
	{
		private double _coolSp;
		private double _heatSp;
		private EFanMode _fanMode;
		private EHvacMode _sysMode;

		public double CoolSp
		{
			get{ return _coolSp;}
			set{ _coolSp = value ;}
		}

		public double HeatSp
		{
			get{ return _heatSp;}
			set{ _heatSp = value ;}
		}

		public EFanMode FanMode
		{
			get{ return _fanMode;}
			set{ _fanMode = value ;}
		}

		public EHvacMode HvacMode
		{
			get{ return _sysMode;}
			set{ _sysMode = value ;}
		}

		public ThermostatSettings()
		{
			_coolSp = _heatSp = -999d;	
			_fanMode = (EFanMode)(-1);
			_sysMode = (EHvacMode)(-1);					
		}

		public bool ParseAutomationCommand(string command) 
		{
			bool res = true;

			// A split count of 2 keeps everything after the first space as one argument, e.g.
			// "SETALL 68|74|HEAT|AUTO" gives "SETALL" and "68|74|HEAT|AUTO".
			string[] items = command.Split(new char[]{' '}, 2);

			switch(items[0])
			{
				case "SETSPC": 
					// A non-numeric value throws here rather than returning false.
					_coolSp = Convert.ToDouble(items[1]);
					break;

				case "SETSPH": 
					_heatSp = Convert.ToDouble(items[1]);
					break;

				case "SETMODE":
					switch(items[1])
					{
						case "OFF":
						case "HEAT":
						case "COOL":
						case "AUTO":
							_sysMode = (EHvacMode)Enum.Parse(typeof(EHvacMode), items[1], true);
							break;
						default:
							res = false; break;
					}
					break;

				case "SETFAN": 
					switch(items[1])
					{
						case "OFF":
						case "AUTO":
						case "ON":
							_fanMode = (EFanMode)Enum.Parse(typeof(EFanMode), items[1], true);
							break;
						default:
							res = false; break;
					}					
					break;
	
				case "SETALL": 
					// Fields are heat|cool|mode|fan, and an empty field leaves that value
					// unchanged, so "|74||ON" sets only cool to 74 and fan to ON. A failed field
					// breaks out of the switch, but fields already applied stay set.
					items = items[1].Split('|');
					if (items[0].Length > 0) 
					{
						try { _heatSp = Convert.ToDouble(items[0]); }
						catch { res = false; break; }
					}
				
					if (items[1].Length > 0) 
					{				
						try { _coolSp = Convert.ToDouble(items[1]); }
						catch { res = false; break; }
					}

					if (items[2].Length > 0) 
					{
						try { _sysMode = (EHvacMode)Enum.Parse(typeof(EHvacMode), items[2], true); }
						catch { res = false; break; }
					}

					if (items[3].Length > 0)
					{
						try { _fanMode = (EFanMode)Enum.Parse(typeof(EFanMode), items[3], true); }
						catch { res = false; break; }
					}
					break;

				// MOVESP is rejected, while REFRESH and GET succeed without changing anything.
				case "MOVESP": res = false; break;
				case "REFRESH": break;
				case "GET": break;
				default: res = false; break;
			}

			return res;
		}
	}
}
