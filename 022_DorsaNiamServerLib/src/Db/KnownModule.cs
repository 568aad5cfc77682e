/*
 * Describes one module type the server knows about, built from a parameter table and an optional
 * table of extra name/value pairs. The constructor reads typed settings out of the parameter table
 * and folds the boolean ones into a capability bit set. The getters expose these values, ToXml
 * writes the module back out as an XML element, and HasGroupMember checks a group name against the
 * parsed trigger-group list. ThemostatModule and CameraModule run the same constructor first and
 * then read extra settings from the same table; the camera one adds more bits to the shared flags.
 */
#region Includes

using System;
using System.Collections;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

#endregion

namespace DorsaNia.mServer.Lib.Db
{
    internal class KnownModule : IKnownModule, IToXmlStr
    {
        //--------------------------------------------------------------------------
        //
        //--------------------------------------------------------------------------
        #region Construction

        public KnownModule(string baseName, EModuleClass mclass, string AssemblyName, string classTypeName,
            bool useit, Hashtable parameters, Hashtable otherParams)
        {
            // Both tables are stored by reference, exposed again through Parameters and
            // OtherParams, and enumerated later by ToXml.
            _parameters = parameters;
            _otherParams = otherParams;

            _baseName = baseName;
            _modlClass = mclass;
            _modlPluginType = classTypeName;
            _assemblyName = AssemblyName;
            _isUsed = useit;
            // Each lookup passes the fallback value for its setting as the last argument, e.g.
            // "Blank.gif" for the image and 0 for the group trigger bounds.
            _dispName = SrvUtil.GetParamStr(_parameters, "DISPLAY-AS", string.Empty);
            _desc = SrvUtil.GetParamStr(_parameters, "Description", string.Empty);
            _modlProtocol = SrvUtil.GetParamStr(_parameters, "MProtocol", string.Empty);
            _isDimmable = SrvUtil.GetParamBool(_parameters, "Dimmable", false);
            _supportsPresetOn = SrvUtil.GetParamBool(_parameters, "SupportsPresetOn", false);
            _supportsRampRate = SrvUtil.GetParamBool(_parameters, "SupportsRampRate", false);
            _grpTrigSupported = SrvUtil.GetParamBool(_parameters, "SupportsGroupTrigger", false);
            _grpTrigMin = SrvUtil.GetParamInt(_parameters, "GroupTriggersMin", 0);
            _grpTrigMax = SrvUtil.GetParamInt(_parameters, "GroupTriggersMax", 0);
            _defaultImage = SrvUtil.GetParamStr(_parameters, "DefaultImage", "Blank.gif");
            // Group names are upper-cased here and the probe is upper-cased in HasGroupMember, so
            // matching ignores case; "a|B" becomes ["A","B"].
            _triggerGroups = SrvUtil.GetParamStr(_parameters, "TriggerGroups", string.Empty).ToUpper().Split('|');

            // Each true setting contributes its bit and each false one contributes 0, e.g. a used,
            // dimmable module gets IsUsed | Dimmable. Subclass constructors can OR further bits
            // into _flags afterwards.
            _flags = (_isUsed ? EModuleCaps.IsUsed : 0) |
                     (_isDimmable ? EModuleCaps.Dimmable : 0) |
                     (_supportsPresetOn ? EModuleCaps.SupportsPresetOn : 0) |
                     (_supportsRampRate ? EModuleCaps.SupportsRampRate : 0) |
                     (_grpTrigSupported ? EModuleCaps.SupportsGroupTrigger : 0);
        }

        #endregion

        //--------------------------------------------------------------------------
        //
        //--------------------------------------------------------------------------
        #region IKnownModule Members

        public string BaseName => _baseName;
        public string DriverAssemblyName => _assemblyName;
        public string ClassTypeName => _modlPluginType;
        public string Description => _desc;
        public string DisplayName => _dispName;
        public EModuleClass ModuleClass => _modlClass;
        public string ModuleProtocol => _modlProtocol;
        public string DefaultImage => _defaultImage;
        public bool IsDimmable => _isDimmable;
        public bool SupportsPresetOn => _supportsPresetOn;
        public bool SupportsRampRate => _supportsRampRate;
        public bool SupportsGroupTriggers => _grpTrigSupported;
        public int GroupTriggersMin => _grpTrigMin;
        public int GroupTriggersMax => _grpTrigMax;
        public bool IsUsed => _isUsed;
        public Hashtable Parameters => _parameters;
        public Hashtable OtherParams => _otherParams;

        /// <summary>
        /// Builds the element in a pooled buffer, which is handed back to the pool only after
        /// ToString has copied out its text.
        /// </summary>
        public string ToXml()
        {
            IPooledBuffer sb = BuffersManager.GetBuffer();
            // The base name is escaped, the driver type name is written as is, and use is written
            // as Y or N.
            sb.AppendFormat(
                "<module base='{0}' class='{1}' use='{2}' driver='{3}' assembly='{4}'>\n",
                SrvUtil.GetValidXmlText(_baseName),
                ModuleClass.ToString(),
                _isUsed ? "Y" : "N",
                _modlPluginType,
                string.Empty);
            try
            {
                // Each parameter value is inserted verbatim between the mparam tag name and the
                // closing '/>', with no escaping.
                foreach (object parm in _parameters.Values)
                    sb.AppendFormat("\t<{0} {1} />\n", "mparam", parm);
                // The object-params block is written only when a second table was supplied; its
                // keys and values are cast to string, so a non-string entry throws and is logged
                // by the catch below.
                if (_otherParams != null)
                {
                    sb.Append("<object-params>\n");
                    foreach (object key in _otherParams.Keys)
                    {
                        sb.AppendFormat("\t<{0} name='{1}' value='{2}' />\n",
                            "param",
                            SrvUtil.GetValidXmlText((string) key),
                            SrvUtil.GetValidXmlText((string) _otherParams[key]));
                    }
                    sb.Append("</object-params>\n");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged instead of propagated, so a partly written element is still
                // returned.
                mServerManager.LogEx(ex);
            }
            finally
            {
                // Appended in finally so the element is terminated even after an error.
                sb.Append("</module>\n");
            }
            string res = sb.ToString();
            BuffersManager.ReleaseBuffer(sb);
            return res;
        }
        #endregion

        //--------------------------------------------------------------------------
        //
        //--------------------------------------------------------------------------
        #region CheckGroupMembership() method

        public bool HasGroupTriggers => (_triggerGroups != null) && (_triggerGroups.Length > 0);

        /// <summary>
        /// Returns false when there are no trigger groups; otherwise compares the upper-cased name
        /// with each stored entry, e.g. "b" matches a list parsed from "A|B".
        /// </summary>
        internal bool HasGroupMember(string groupNum)
        {
            if (HasGroupTriggers)
            {
                groupNum = groupNum.ToUpper();
                foreach (string str in _triggerGroups)
                    if (str == groupNum)
                        return true;
            }
            return false;
        }
        #endregion

        //--------------------------------------------------------------------------
        //
        //--------------------------------------------------------------------------
        #region CapabilitiesFlag property

        public EModuleCaps CapabilitiesFlag => _flags;

        #endregion
        
        //--------------------------------------------------------------------------
        //
        //--------------------------------------------------------------------------
        protected EModuleCaps _flags;
        protected string _baseName;
        protected string _dispName;
        protected string _desc;
        protected string _modlProtocol;
        protected string _defaultImage;
        protected bool _isDimmable;
        protected bool _supportsPresetOn;
        protected bool _supportsRampRate;
        protected bool _grpTrigSupported;
        protected int _grpTrigMin;
        protected int _grpTrigMax;
        protected bool _isUsed;
        /// <summary>
        /// Upper-cased entries of the TriggerGroups setting.
        /// </summary>
        protected string[] _triggerGroups;
        protected EModuleClass _modlClass;
        private Hashtable _parameters;
        private Hashtable _otherParams;
        protected string _modlPluginType;
        protected string _assemblyName;
    }


    internal class ThemostatModule : KnownModule
    {
        public ThemostatModule(string baseName, EModuleClass modClass, string AssemblyName, string classTypeName,
            bool useit, Hashtable parameters, Hashtable otherParams)
            : base(baseName, modClass, AssemblyName, classTypeName, useit, parameters, otherParams)
        {
            // Split always returns at least one element, so with the empty-string fallback a
            // missing setting gives a single blank entry.
            var sysModes = SrvUtil.GetParamStr(Parameters, "SYSMODES", string.Empty).Split('|');
            var fanModes = SrvUtil.GetParamStr(Parameters, "FANMODES", string.Empty).Split('|');

            var ii = 0;
            _sysModes = new EThermoSysMode[sysModes.Length];
            foreach (string st in sysModes)
                _sysModes[ii++] = (st.Trim().Length == 0) ? EThermoSysMode.None : (EThermoSysMode) Enum.Parse(typeof (EThermoSysMode), st, true);

            ii = 0;
            _fanModes = new EFanMode[fanModes.Length];
            foreach (string st in fanModes)
                _fanModes[ii++] = (st.Trim().Length == 0) ? EFanMode.Auto : (EFanMode) Enum.Parse(typeof (EFanMode), st, true);
        }

        protected EThermoSysMode[] _sysModes;
        protected EFanMode[] _fanModes;
    }

    internal class CameraModule : KnownModule
    {
        public CameraModule(string baseName, EModuleClass modClass, string AssemblyName, string classTypeName,
            bool useit, Hashtable parameters, Hashtable otherParams)
            : base(baseName, modClass, AssemblyName, classTypeName, useit, parameters, otherParams)
        {
            // UseActiveX falls back to true, so a camera without that setting is flagged
            // NeedsUserControl; the other camera settings fall back to false.
            var useActiveX = SrvUtil.GetParamBool(Parameters, "UseActiveX", true);
            var canDetect = SrvUtil.GetParamBool(Parameters, "CanDetectMotion", false);
            var hasAudio = SrvUtil.GetParamBool(Parameters, "HasAudio", false);
            var canPan = SrvUtil.GetParamBool(Parameters, "CanPan", false);
            var canTilt = SrvUtil.GetParamBool(Parameters, "CanTilt", false);
            var canZoom = SrvUtil.GetParamBool(Parameters, "CanZoom", false);
            var canSendJpeg = SrvUtil.GetParamBool(Parameters, "CanSendJPeg", false);
            var canSendMJpeg = SrvUtil.GetParamBool(Parameters, "CanSendMJPeg", false);
            // ORed onto the flags the base constructor already computed, so IsUsed, Dimmable and
            // the other base bits are kept.
            _flags |= (useActiveX ? EModuleCaps.NeedsUserControl : 0) |
                      (canDetect ? EModuleCaps.DetectMotion : 0) |
                      (hasAudio ? EModuleCaps.HasAudio : 0) |
                      (canPan ? EModuleCaps.Pan : 0) |
                      (canTilt ? EModuleCaps.Tilt : 0) |
                      (canZoom ? EModuleCaps.Zoom : 0) |
                      (canSendJpeg ? EModuleCaps.SendJpeg : 0) |
                      (canSendMJpeg ? EModuleCaps.SendMJpeg : 0);
        }
    }
}
