/*
 * Turns a `module` XML node into a module descriptor and writes it back in the same shape.
 * LoadFromXml reads the node's attributes, puts its `mparam` children into a case-insensitive
 * table of ConfigParam, and puts any `object-params/param` children into a second table, which
 * stays null when there are none. It then passes everything to createModule, which parses the
 * class name and picks the KnownModule subclass. The KnownModule constructor runs SetParams once,
 * caching settings and capability flags from that table. GetAddressParts splits an address string
 * using the address fields that mServerManager holds for the module.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib {
	static class ModulesFactory {
		/// <summary>
		/// Enum.Parse ignores case here, so "camera" and "CAMERA" both select CAMERA. A name that
		/// doesn't parse is rethrown as an AuServerException with NOT_SUPPORTED. Classes with no
		/// dedicated branch get a plain KnownModule.
		/// </summary>
		public static IKnownModule createModule(string baseName, string className, string assemblyName, string driverClass, string use, Hashtable parameters, Hashtable otherParamsParams) {
			EModuleClass modlClass;
			try {
				modlClass = (EModuleClass)Enum.Parse(typeof(EModuleClass), className, true);
			} catch(Exception) {
				throw new mHome.Api.AuServerException(mHome.Api.AuServerError.NOT_SUPPORTED, "Error parsing module class type: " + className);
			}
			// Only "Y" or "y" marks the module as used; any other value, including an empty or
			// missing attribute, leaves it unused.
			bool isUsed = string.Compare(use, "Y", true) == 0;
			if(modlClass == DorsaNia.mHome.Api.EModuleClass.THERMOSTAT) {
				return new ThemostatModule(baseName, modlClass, assemblyName, driverClass, isUsed, parameters, otherParamsParams);
			} else if(modlClass == DorsaNia.mHome.Api.EModuleClass.CAMERA) {
				return new CameraModule(baseName, modlClass, assemblyName, driverClass, isUsed, parameters, otherParamsParams);
			} else if(modlClass == DorsaNia.mHome.Api.EModuleClass.ALARMSYS) {
				return new AlarmModule(baseName, modlClass, assemblyName, driverClass, isUsed, parameters, otherParamsParams);
			} else {
				return new KnownModule(baseName, modlClass, assemblyName, driverClass, isUsed, parameters, otherParamsParams);
			}
		}
		/// <summary>
		/// Returns null when the node has no attributes or when createModule throws. Creation
		/// errors are logged, not rethrown, so a caller loading many modules can skip a bad one.
		/// Missing attributes come back from GetAttribute as empty strings, not null.
		/// </summary>
		public static IKnownModule LoadFromXml(System.Xml.XPath.XPathNavigator xnav) {
			if(xnav.HasAttributes) {
				string use = xnav.GetAttribute("use", xnav.NamespaceURI);
				string baseName = xnav.GetAttribute("base", xnav.NamespaceURI);
				string className = xnav.GetAttribute("class", xnav.NamespaceURI);
				string assemblyName = xnav.GetAttribute("assembly", xnav.NamespaceURI);
				string driverClass = xnav.GetAttribute("driver", xnav.NamespaceURI);
				Hashtable others = null;
				Hashtable parameters = new Hashtable(ApiUtil.NonGenCaseLessComparer);
				System.Xml.XPath.XPathNodeIterator iter = xnav.SelectChildren("mparam", xnav.NamespaceURI);
				if(iter.Count > 0) {
					System.Xml.XPath.XPathNavigator childNav;
					while(iter.MoveNext()) {
						childNav = iter.Current;
						string key = childNav.GetAttribute("name", childNav.NamespaceURI);
						string val = childNav.GetAttribute("value", childNav.NamespaceURI);
						string note = childNav.GetAttribute("note", childNav.NamespaceURI);
						string persistent = childNav.GetAttribute("persistent", childNav.NamespaceURI);
						// The table ignores case, so "Display-As" and "DISPLAY-AS" count as the
						// same key. The first entry is kept; each later duplicate throws
						// ArgumentException, which is logged and the entry dropped.
						try {
							parameters.Add(key, new ConfigParam(key, val, note, persistent));
						} catch(ArgumentException ex) {
							mServerManager.LogEx(string.Format("Duplicate key: '{0}' in 'mparam' for module '{1}'.", key, baseName), ex);
						}
					}
				}
				// If an `object-params` child exists, the iterator is replaced by its `param`
				// children. Otherwise it stays on the empty `object-params` selection, so the
				// Count check below sees 0 and others stays null.
				iter = xnav.SelectChildren("object-params", xnav.NamespaceURI);
				if(iter.MoveNext()) {
					iter = iter.Current.SelectChildren("param", xnav.NamespaceURI);
				}
				// When there are no params, others stays null, and ToXml then writes no
				// `object-params` block at all.
				if(iter.Count > 0) {
					others = new Hashtable(ApiUtil.NonGenCaseLessComparer);
					while(iter.MoveNext()) {
						System.Xml.XPath.XPathNavigator childNav = iter.Current;
						string key = childNav.GetAttribute("name", childNav.NamespaceURI);
						string val = childNav.GetAttribute("value", childNav.NamespaceURI);
						try {
							others.Add(key, val);
						} catch(ArgumentException ex) {
							mServerManager.LogEx(string.Format("Duplicate key: '{0}' in 'object-params' for module '{1}'.", key, baseName), ex);
						}
					}
				}
				try {
					return createModule(baseName, className, assemblyName, driverClass, use, parameters, others);
				} catch(Exception ex) {
					mServerManager.LogEx(string.Format("Error creating module [{0} - {1}]", baseName, className), ex);
				}
			}
			return null;
		}
		private static IKnownModule _nullModule;
		/// <summary>
		/// The placeholder is built on first access and the same instance is returned afterwards.
		/// Its base name "UNKNOWN" makes GetAddressParts return any address unsplit. Its empty (not
		/// null) others table makes ToXml emit an empty `object-params` element.
		/// </summary>
		public static IKnownModule NullModule {
			get {
				if(_nullModule == null) {
					Hashtable prms = new Hashtable(ApiUtil.NonGenCaseLessComparer);
					prms.Add("DISPLAY-AS", "NULL MODULE");
					prms.Add("DESCRIPTION", "Any unknown/unloaded module in DB");
					prms.Add("MPROTOCOL", "NULL");
					prms.Add("DEFAULTIMAGE", "Blank.gif");
					Hashtable others = new Hashtable(ApiUtil.NonGenCaseLessComparer);
					_nullModule = createModule("UNKNOWN", EModuleClass.UNDEFINED.ToString(), string.Empty, string.Empty, "Y", prms, others);
				}
				return _nullModule;
			}
		}
	}
	/// <summary>
	/// Holds one module definition. Every cached field and _flags is derived once, in the
	/// constructor, from the parameters table; later changes to that table don't update them.
	/// </summary>
	class KnownModule : IKnownModule, IParamsHolder {
		protected EModuleCaps _flags;
		protected string _baseName, _dispName, _desc, _modlProtocol, _defaultImage;
		protected bool _supportsPresetOn, _supportsRampRate, _grpTrigSupported;
		protected int _grpTrigMin, _grpTrigMax;
		protected bool _isUsed;
		protected EModuleClass _modlClass;
		Hashtable _parameters;
		Hashtable _otherParams;
		protected string _modlPluginType, _assemblyName;
		protected string _cmdUiBtnGrpName, _fieldsGrpName, _condPrmsGrpName;

		#region constructor
		public KnownModule(string baseName, EModuleClass mclass, string AssemblyName, string classTypeName,
			bool useit, Hashtable parameters, Hashtable otherParams
		) {
			this._baseName = baseName;
			this._modlClass = mclass;
			this._assemblyName = AssemblyName;
			this._modlPluginType = classTypeName;
			this._isUsed = useit;
			this._parameters = parameters;
			this._otherParams = otherParams;
			SetParams();
		}
		/// <summary>
		/// Lookups go through the parameters table's comparer. With the case-insensitive tables
		/// built by ModulesFactory, "Description" finds a "DESCRIPTION" entry. Each missing key
		/// falls back to the default given beside it.
		/// </summary>
		private void SetParams() {
			this._dispName = GetParamStr("DISPLAY-AS", string.Empty);
			this._desc = GetParamStr("Description", string.Empty);
			this._modlProtocol = GetParamStr("MProtocol", string.Empty);
			this._supportsPresetOn = GetParamBool("SupportsPresetOn", false);
			this._supportsRampRate = GetParamBool("SupportsRampRate", false);
			this._defaultImage = GetParamStr("DefaultImage", "Blank.gif");
			this._grpTrigSupported = GetParamBool("SupportsGroupTrigger", false);
			this._grpTrigMin = GetParamInt("GroupTriggersMin", 0);
			this._grpTrigMax = GetParamInt("GroupTriggersMax", 0);
			this._cmdUiBtnGrpName = GetParamStr("CommandsGrp", this._modlClass.ToString());
			this._fieldsGrpName = GetParamStr("FieldsGrp", "UNDEFINED");
			this._condPrmsGrpName = GetParamStr("ParamsGrp", "UNDEFINED");

			// Both the multi-level and the binary switch classes count as dimmable here.
			bool isDimmer =
				ModuleClass == EModuleClass.MLVLSWITCH
					|| ModuleClass == EModuleClass.BINSWITCH;
			// Builds the capability bits from the cached values. HasConditionParams is set
			// whenever the ParamsGrp name is non-empty, and that includes the default "UNDEFINED"
			// used when no ParamsGrp entry is given.
			this._flags = (this._isUsed ? EModuleCaps.Enabled : 0)
							| (isDimmer ? EModuleCaps.IsDimmable : 0)
							| (_supportsPresetOn ? EModuleCaps.HasPresetOn : 0)
							| (_supportsRampRate ? EModuleCaps.HasRampRate : 0)
							| (_grpTrigSupported ? EModuleCaps.HasGrpTrigger : 0)
							| (string.IsNullOrEmpty(_condPrmsGrpName) ? 0 : EModuleCaps.HasConditionParams);
		}
		#endregion

		#region IKnownModule Members

		#region IToXmlStr Members
		public string XmlElementName {
			get {
				return "module";
			}
		}

		/// <summary>
		/// Writes the element shape that LoadFromXml reads. Each mparam entry is written through
		/// its value's own string form, placed inside the tag as attribute text.
		/// </summary>
		public string ToXml() {
			IPooledBuffer buffer = BuffersManager.GetBuffer();
			buffer.AppendFormat("<{0} base='{1}' class='{2}' use='{3}' driver='{4}' assembly='{5}'>\n",
				XmlElementName, SrvUtil.GetValidXmlText(this._baseName), this.ModuleClass.ToString(),
				this._isUsed ? "Y" : "N", this._modlPluginType, string.Empty);
			try {
				IDictionaryEnumerator enumer = this._parameters.GetEnumerator();
				while(enumer.MoveNext()) {
					buffer.AppendFormat("\t<{0} {1} />\n", "mparam", enumer.Value);
				}
				if(this._otherParams != null) {
					buffer.Append("<object-params>\n");
					enumer = this._otherParams.GetEnumerator();
					while(enumer.MoveNext()) {
						buffer.AppendFormat("\t<{0} name='{1}' value='{2}' />\n", "param",
							SrvUtil.GetValidXmlText((string)enumer.Key), SrvUtil.GetValidXmlText((string)enumer.Value));
					}
					buffer.Append("</object-params>\n");
				}
			} catch(Exception ex) {
				mServerManager.LogEx(ex);
			} finally {
				// The closing tag is appended in finally, so the element is still closed after an
				// enumeration error has been logged.
				buffer.AppendFormat("</{0}>\n", XmlElementName);
			}
			string xml = buffer.ToString();
			BuffersManager.ReleaseBuffer(buffer);
			return xml;
		}
		#endregion

		public string BaseName {
			get {
				return this._baseName;
			}
		}
		public string DriverAssemblyName {
			get {
				return this._assemblyName;
			}
		}
		public string ClassTypeName {
			get {
				return this._modlPluginType;
			}
		}
		
		public string Description {
			get {
				return _desc;
			}
		}
		
		public string DisplayName {
			get {
				return _dispName;
			}
		}
		public EModuleClass ModuleClass {
			get {
				return _modlClass;
			}
		}
		public string ProtocolName {
			get {
				return _modlProtocol;
			}
		}
		/// <summary>
		/// Looked up in mServerManager.ProtocolsList by protocol name on every call, not cached.
		/// </summary>
		public IProtocol ModuleProtocol {
			get {
				return mServerManager.ProtocolsList[_modlProtocol];
			}
		}
		public string DefaultImage {
			get {
				return _defaultImage;
			}
		}

		/// <summary>
		/// Wider than IsDimmable: sensors and relays count as switch modules too.
		/// </summary>
		public bool IsSwitchModule {
			get {
				return ModuleClass == EModuleClass.BINSWITCH || ModuleClass == EModuleClass.MLVLSWITCH
					|| ModuleClass == EModuleClass.SENSOR || ModuleClass == EModuleClass.RELAY;
			}
		}
		public bool IsDimmable {
			get {
				return (_flags & EModuleCaps.IsDimmable) != 0;
			}
		}
		public bool SupportsPresetOn {
			get {
				return _supportsPresetOn;
			}
		}
		public bool SupportsRampRate {
			get {
				return _supportsRampRate;
			}
		}

		public bool SupportsGroupTriggers {
			get {
				return _grpTrigSupported;
			}
		}
		public int GroupTriggersMin {
			get {
				return this._grpTrigMin;
			}
		}
		public int GroupTriggersMax {
			get {
				return this._grpTrigMax;
			}
		}

		public bool IsUsed {
			get {
				return this._isUsed;
			}
		}
		#endregion
		protected Hashtable Parameters {
			get {
				return _parameters;
			}
		}
		protected Hashtable OtherParams {
			get {
				return _otherParams;
			}
		}

		public bool HasConditionParams {
			get {
				return (_flags & EModuleCaps.HasConditionParams) != 0;
			}
		}
		public string CondPropsGrpName {
			get {
				return _condPrmsGrpName;
			}
		}

		/// <summary>
		/// Checks group membership against an inclusive range. With min 1 and max 16, "5" gives
		/// true and "17" gives false. When group triggers are unsupported it returns false without
		/// parsing; otherwise a non-numeric groupNum makes int.Parse throw.
		/// </summary>
		internal bool HasGroupMember(string groupNum) {
			if(_grpTrigSupported) {
				int grp = int.Parse(groupNum);
				return _grpTrigMin <= grp && grp <= _grpTrigMax;
			} else {
				return false;
			}
		}
		public string CmdUiBtnGrpName {
			get {
				return _cmdUiBtnGrpName;
			}
		}
		public string FieldsGrpName {
			get {
				return _fieldsGrpName;
			}
		}
		public EModuleCaps CapabilitiesFlag {
			get {
				return _flags;
			}
		}

		/// <summary>
		/// Splits an address into one string per address component. There are three ways to do it.
		/// If the address has fewer than two components, the whole string is returned. If a joiner
		/// is set, the string is split on the joiner's characters, limited to the component count
		/// so the last part keeps any extra joiners: with joiner "." and 3 components, "A.1.2.3"
		/// gives ["A","1","2.3"]. Otherwise each component but the last takes a prefix off the
		/// upper-cased address, and the last part gets the remainder.
		/// </summary>
		public string[] GetAddressParts(string address) {
			if(_baseName == "UNKNOWN") {
				return new string[] { address };
			}
			// Requires mServerManager to hold module fields for this module, since the result is
			// dereferenced directly.
			IModuleAddress addrGrp = mServerManager._getModuleFields(this).ModuleAddress;
			if(addrGrp.Components.Count < 2) {
				return new string[] { address };
			}
			if(addrGrp.AddressJoiner.Length > 0) {
				return address.Split(addrGrp.AddressJoiner.ToCharArray(), addrGrp.Components.Count);
			}
			List<string> Parts = new List<string>(addrGrp.Components.Count);
			address = address.ToUpper();
			for(int i = 0; i < addrGrp.Components.Count - 1; i++) {
				IModuleComponent comp = addrGrp.Components[i];
				string part = string.Empty;
				switch(comp.CompType) {
					// The first listed value that prefixes the address wins, so order matters:
					// with "A|AB", the address "AB1" yields "A". If nothing matches, the part
					// stays empty, nothing is consumed and an empty part is added.
					case EComponentType.LIST: {
						string[] vals = comp.CompVals.ToUpper().Split('|');
						foreach(string val in vals) {
							if(address.StartsWith(val)) {
								part = val;
								break;
							}
						}
						break;
					}
					// The pattern runs against the upper-cased address, and the match must start
					// at index 0. Otherwise the component is logged and skipped, and no part is
					// added for it.
					case EComponentType.TEXT: {
						Regex expr = new Regex(comp.CompVals);
						Match mtch = expr.Match(address);
						if(mtch.Captures.Count == 0 || mtch.Index > 0) {
							SrvUtil.mServer.LogError(string.Format("Couldn't find a match for TEXT values [{0}]", comp.CompVals));
							continue;
						}
						part = mtch.Captures[0].Value;
						break;
					}
					// Drops one leading character, logs, and adds no part for this component.
					case EComponentType.NUM:
						address = address.Substring(1);
						SrvUtil.mServer.LogError(string.Format("Unknown/Unsupported field component type [{0}] for address component with more than 1 component.", comp.CompType));
						continue;
					case EComponentType.RegExpBinaryList:
					default:
						SrvUtil.mServer.LogError(string.Format("Unknown/Unsupported field component type [{0}] for address component with more than 1 component.", comp.CompType));
						continue;
				}
				// Consumes the matched prefix so the next component matches from where this one
				// ended. With LIST "A|B|C" and address "b12", the address becomes "B12", "B" is
				// taken, and the result is ["B","12"].
				address = address.Substring(part.Length);
				Parts.Add(part);
			}
			Parts.Add(address);
			return Parts.ToArray();
		}

		public bool IsValidAddress(string addressParts) {
			return true;
		}

		public bool AreValidOptions(string options) {
			return
				true;
		}

		bool AreValidComponents(string joinedStr, IList<IModuleComponent> components, bool allowMissing) {
			bool isMatch;
			string xJoinedStr = joinedStr;
			string[] parts = xJoinedStr.Split(new char[]{'|'}, StringSplitOptions.None);
			for(int i = 0; i < components.Count; i++) {
				if(i >= parts.Length && !allowMissing) {
					throw new ArgumentException(string.Format("Missing parts for the address [{0}]. It has {1} element(s) while it should have {2} element(s)",
						joinedStr, parts.Length, components.Count));
				}
				IModuleComponent comp = components[i];
				switch(comp.CompType) {
					case EComponentType.TEXT:
					case EComponentType.RegExpBinaryList:
						if(comp.CompVals.Length > 0) {
							Regex expr = new Regex(comp.CompVals);
							Match mtch = expr.Match(parts[i]);
							if(!mtch.Success) {
								return false;
							}
						}
						break;
					case EComponentType.LIST: {
						isMatch = false;
						string[] choices = comp.CompVals.Split('|');
						foreach(string choice in choices) {
							if(string.Compare(choice, parts[i], true) == 0) {
								isMatch = true;
								break;
							}
						}
						if(!isMatch) {
							return false;
						}
						break;
					}
					case EComponentType.CHECK:
						if("0" != parts[i] && "1" != parts[i]) {
							return false;
						}
						break;
					case EComponentType.NUM:
						ModuleComponent impl = comp as ModuleComponent;
						try {
							object val = Convert.ChangeType(parts[i], impl._valType);
							if(Comparer.Default.Compare(impl._lower, val) > 0
								|| Comparer.Default.Compare(impl._upper, val) < 0) {

								return false;
							}
						}catch {
							return false;
						}
						break;
				}
			}
			return true;
		}
		public string GetParamStr(string key, string defaultVal) {
			return SrvUtil.GetParamAsStr(_parameters, key, defaultVal);
		}

		public bool GetParamBool(string key, bool defaultVal) {
			return SrvUtil.GetParamAsBool(_parameters, key, defaultVal);
		}

		public int GetParamInt(string key, int defaultVal) {
			return SrvUtil.GetParamAsInt(_parameters, key, defaultVal);
		}
		/// <summary>
		/// Gives an empty enumerator when the module has no object params, so callers need no null
		/// check.
		/// </summary>
		internal IDictionaryEnumerator OtherParamsEnumerator {
			get {
				return (_otherParams ?? new Hashtable()).GetEnumerator();
			}
		}
	}
}
