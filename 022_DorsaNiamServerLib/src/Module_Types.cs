/*
 * Three KnownModule subclasses turn string parameters, read through the inherited GetParamStr and
 * GetParamBool, into typed fields during construction. A thermostat parses pipe-separated HVAC and
 * fan mode lists into enum arrays. A camera folds its capability switches into the inherited
 * _flags set. An alarm keeps pipe-separated command and display strings. All parsing runs in the
 * constructors, after the base constructor has received the parameter tables.
 */
using System;
using System.Collections;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib
{
	/// <summary>
	/// Thermostat module
	/// </summary>
	internal class ThemostatModule : KnownModule
	{
		/// <summary>
		/// Holds one entry per pipe-separated item of HVACMODES, in configured order, so
		/// "Heat||Cool" gives three entries with the middle one UNKNOWN.
		/// </summary>
		protected EHvacMode[] _hvacModes;
		protected EFanMode[] _fanModes;

		public ThemostatModule(string baseName, EModuleClass modClass,
            string AssemblyName,
			string classTypeName, bool useit,
			Hashtable parameters, Hashtable otherParams) :
			base(baseName, modClass, AssemblyName, classTypeName, useit, parameters, otherParams)
		{            
            // A missing parameter yields the empty default, which Split turns into one empty item,
            // so each array then holds a single UNKNOWN rather than being empty.
            string[] strHModes = GetParamStr("HVACMODES", string.Empty).Split('|');
            string[] strFModes = GetParamStr("FANMODES", string.Empty).Split('|');

            int j = 0;
            _hvacModes = new EHvacMode[strHModes.Length];            
            foreach (string str in strHModes)
            {
                // Blank detection uses the trimmed text. Parsing ignores case, and text that names
                // no EHvacMode member makes Enum.Parse throw out of the constructor.
                if (str.Trim().Length == 0)
                    _hvacModes[j++] = EHvacMode.UNKNOWN;
                else
                    _hvacModes[j++] = (EHvacMode)Enum.Parse(typeof(EHvacMode), str, true);
            }

            // j is reset because it indexes the second array from zero.
            j = 0;
            _fanModes = new EFanMode[strFModes.Length];
            foreach (string str in strFModes)
            {
                if (str.Trim().Length == 0)
                    _fanModes[j++] = EFanMode.UNKNOWN;
                else
                    _fanModes[j++] = (EFanMode)Enum.Parse(typeof(EFanMode), str, true);
            }
		}
	}

	/// <summary>
	/// Represents a camera module
	/// </summary>
	internal class CameraModule : KnownModule
	{
		public CameraModule(string baseName, EModuleClass modClass,
			string AssemblyName, string classTypeName, bool useit,
			Hashtable parameters, Hashtable otherParams) : 
			base(baseName, modClass, AssemblyName, classTypeName, useit, parameters, otherParams)
		{
			// These defaults apply when a parameter is absent; only UseActiveX defaults to true.
			bool useActiveX = GetParamBool("UseActiveX", true);
			bool canDetectMotion = GetParamBool("CanDetectMotion", false);
			bool audio = GetParamBool("HasAudio", false);
            bool pan = GetParamBool("CanPan", false);
            bool tilt = GetParamBool("CanTilt", false);
            bool zoom = GetParamBool("CanZoom", false);
            bool sendJPeg = GetParamBool("CanSendJPeg", false);
            bool sendMJPeg = GetParamBool("CanSendMJPeg", false);
            
            // Summing acts as a bitwise OR only while each EModuleCaps member used is a distinct
            // single bit. For example, UseActiveX and CanPan alone give UsesActiveX|CanPan. The
            // result is ORed in, so bits already in _flags are kept.
            _flags |= (EModuleCaps)
				((useActiveX ? (int)EModuleCaps.UsesActiveX : 0) +
				(canDetectMotion ? (int)EModuleCaps.DetectsMotion : 0) +
				(audio ? (int)EModuleCaps.HasAudio : 0) +
                (pan ? (int)EModuleCaps.CanPan : 0) +
                (tilt ? (int)EModuleCaps.CanTilt : 0) +
                (zoom ? (int)EModuleCaps.CanZoom : 0) +
                (sendJPeg ? (int)EModuleCaps.CanJPeg : 0) +
                (sendMJPeg ? (int)EModuleCaps.CanMJPeg : 0));
		}
	}

	internal class AlarmModule : KnownModule
	{
		/// <summary>
		/// Both arrays come from separate parameters split on '|'. An absent parameter gives a
		/// one-element array holding an empty string.
		/// </summary>
		protected string[]	_modeCmd;
        protected string[]	_modeDisp;
        
		public AlarmModule(string baseName, EModuleClass modClass,
            string AssemblyName, 
			string classTypeName, bool useit,
			Hashtable parameters, Hashtable otherParams) : 
			base(baseName, modClass, AssemblyName, classTypeName, useit, parameters, otherParams)
		{
			_modeCmd = GetParamStr("ModesCmd", string.Empty).Split('|');
			_modeDisp = GetParamStr("ModesDisp", string.Empty).Split('|');
		}
	}
}
