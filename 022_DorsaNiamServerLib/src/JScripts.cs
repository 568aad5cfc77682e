/*
 * Builds JavaScript source text for the browser, as global variables holding the server's
 * configuration and runtime data. GetJsConfigSet and GetJsDataSet each take a pooled buffer and
 * run a fixed sequence of private Prep...Js writers. They return the buffer's text, log and wrap
 * any exception, and release the buffer in finally. Each writer reads one shared collection on
 * mServerManager or UserAccount, several of them while locking it, and emits an array declaration
 * followed by one "Name[i] = new myX(...)" assignment per emitted item. Text values are escaped by
 * GetValidJsText, and JSFormatter lays out the constructor arguments.
 */
namespace DorsaNia.mServer.Lib
{
    using System;
    using System.Data.Common;
    using System.Collections;
    using System.Collections.Generic;
    using DorsaNia.mHome.Api;
    using DorsaNia.mServer.Api;
    using DorsaNia.mServer.Lib.Db;
    
    internal static class JScripts
    {
        /// <summary>
        /// Formats a single constructor argument as one line: two spaces of indent, the value, then
        /// a comma unless isLast is true. Callers must therefore pass true only for the final
        /// argument of each call, or the emitted argument list gets a trailing comma.
        /// </summary>
        private class JSFormatter {
            /// <summary>
            /// Wraps the escaped text in single quotes, so PrepLineTxt("a'b", true) yields "
            /// 'a\'b'\n". If the escaping throws a NullReferenceException, the line falls back to
            /// an empty quoted string ''.
            /// </summary>
            internal static string PrepLineTxt(string var, bool isLast) {
                try {
                    return String.Format("  '{0}'{1}\n", JScripts.GetValidJsText(var), isLast ? String.Empty : ",");
                } catch (NullReferenceException) {
                    return String.Format("  '{0}'{1}\n", String.Empty, isLast ? String.Empty : ",");
                }
            }
            /// <summary>
            /// Writes the value without quotes. A bool goes through ApiUtil.BoolToStr and anything
            /// else through ToString, so PrepLineVal(5, false) gives "  5,\n". A null value makes
            /// var.ToString() throw NullReferenceException, and the catch then writes only the
            /// indent and the optional comma.
            /// </summary>
            internal static string PrepLineVal(object var, bool isLast) {
                try {
                    if(var is bool) {
                        return String.Format("  {0}{1}\n", ApiUtil.BoolToStr((bool)var), isLast ? String.Empty : ",");
                    }
                    else {
                        return String.Format("  {0}{1}\n", var.ToString(), isLast ? String.Empty : ",");
                    }
                } catch (NullReferenceException) {
                    return String.Format("  {0}{1}\n", String.Empty, isLast ? String.Empty : ",");
                }
            }
            internal static string PrepLineRegx(string var, bool isLast) {
                // The value is written unescaped as a regular expression literal between slashes;
                // null is replaced by a default pattern, and an empty string by (?:), which
                // matches anything, as two slashes would start a comment.
                return String.Format("  /{0}/{1}\n", (var == null) ? "^.{0,30}$" : (var.Length == 0 ? "(?:)" : var), isLast ? String.Empty : ",");
            }
        }

        /// <summary>
        /// Escapes text so it can sit inside a JavaScript single-quoted literal. Backslash, single
        /// quote, double quote, tab, CR and LF each become a backslash sequence, and the pooled
        /// buffer is returned in finally.
        /// </summary>
        private static string GetValidJsText(string s)
        {
            IPooledBuffer tmpBuf = BuffersManager.GetBuffer(s);
            try {
                // Doubling backslashes first keeps the backslashes inserted by the later
                // replacements from being doubled again. Run later, a ' would become \' and then
                // \\', which closes the literal early.
                tmpBuf.Replace( @"\", @"\\" );	// must be first
                tmpBuf.Replace( @"'", @"\'" );
                tmpBuf.Replace( "\"", "\\\"" );
                tmpBuf.Replace( "\t", "\\t" );
                tmpBuf.Replace( "\r", "\\r" );
                tmpBuf.Replace( "\n", "\\n" );
                
                // The result is read from the buffer before the finally block hands the buffer
                // back to the pool.
                return tmpBuf.ToString();
            } finally {
            	BuffersManager.ReleaseBuffer(tmpBuf);
            }
        }
        // ------------------------------- JS for Config ------------------------
        public static string GetJsConfigSet() {
			// The progress message is logged only when the debug level is 2 or higher.
			if(mServerManager._debugLevel >= 2)
	        	mServerManager.Log("Creating JavaScript configuration for the browser.", ELogMsgType.INFO);

            // The buffer is released in finally on both the success and the failure path. Its text
            // is read by ToString before that release runs.
            IPooledBuffer sb = BuffersManager.GetBuffer();
            
            try {
                PrepConfigJs(sb);
                
                return sb.ToString();
            }
            catch (Exception ex) {
                mServerManager.LogEx(ex);
                // Callers always see a plain Exception whose message embeds the full text of the
                // original exception, which is kept as InnerException. The original has already
                // been logged through LogEx by this point.
                throw new Exception("General Error in JS create config data.\n" + ex.ToString(), ex);
            }

			finally {
				BuffersManager.ReleaseBuffer(sb);
			}
        }

        // -------------------- JS for misc data stuff --------------------------
        
        public static string GetJsDataSet() {
			if(mServerManager._debugLevel >= 2)
	        	mServerManager.Log("Creating JavaScript data for the browser.", ELogMsgType.INFO);

			IPooledBuffer sb = BuffersManager.GetBuffer();
			
            // The sections are appended in this fixed order between BEGIN and END comment markers.
            // Each writer only appends to the shared buffer, so changing the order moves its
            // declarations within the emitted script.
            try {
                sb.Append("\n\n// mServer generated data -- BEGIN\n\n");
                     
                PrepGeneralJs(sb);
                PrepProtocolsJs(sb);
                PrepAdaptersJs(sb);
                PrepModuleCmdsJs(sb);
                PrepModuleCondGrpsJs(sb);
                PrepModuleFieldsJs(sb);
                PrepModulesJs(sb);
                PrepAccountsJs(sb);
                PrepZonesJs(sb);
                PrepDevicesJs(sb);
                PrepMacrosJs(sb);
                PrepTriggersJs(sb);
                PrepConditionsJs(sb);
                PrepActionsJs(sb);
                PrepCommandsJs(sb);
                
                sb.Append("\n// mServer generated data -- END\n\n");
                
                return sb.ToString();
            }
            catch (Exception ex) {
                mServerManager.LogEx(ex);
                throw new Exception("General Error in JS create data.\n" + ex.ToString(), ex );
            }
			finally {
				BuffersManager.ReleaseBuffer(sb);
			}
		}
		
        /// <summary>
        /// Emits parallel arrays, one per field, for config groups and then config items, indexed
        /// together by i. Both collections stay locked, groups first, for the whole method, so the
        /// count in each new Array(n) is read under the same locks as the loop that writes the n
        /// elements.
        /// </summary>
        private static void PrepConfigJs(IPooledBuffer jsBuffer) {
			int i;
        	lock(mServerManager.CfgGrpList)
        	lock(mServerManager.ConfigList) {
            jsBuffer.AppendFormat("var CfgGrpId = new Array({0});\n" +
                "var CfgGrpOrder = new Array({0});\n" +
                "var CfgGrpVisible = new Array({0});\n" +
                "var CfgGrpTitle = new Array({0});\n" +
                "var CfgGrpDescription = new Array({0});\n" +
                "\n"
                , mServerManager.CfgGrpList.Count);
            i = 0;
            foreach(ConfigGroupRecord v in mServerManager.CfgGrpList.Values) {
                // IsVisible is concatenated as the character '1' or '0', so the script receives a
                // bare numeric 1 or 0 rather than a boolean.
                jsBuffer.Append( "CfgGrpId["+ i +"] = "+ v.ID +";\n" +
                    "CfgGrpOrder["+ i +"] = "+ v.Order +";\n" +
                    "CfgGrpVisible["+ i +"] = "+ (v.IsVisible ?'1' :'0') +";\n" );
                jsBuffer.Append( "CfgGrpTitle["+ i +"] = '"+ GetValidJsText(v.Name) +"';\n" +
                    "CfgGrpDescription["+ i +"] = '"+ GetValidJsText(v.Description) +"';\n\n\n" );
                ++i;
            }
            jsBuffer.AppendFormat( "var CfgItemId = new Array({0});\n" +
                "var CfgItemGrpId = new Array({0});\n" +
                "var CfgItemOrder = new Array({0});\n" +
                "var CfgItemAccess = new Array({0});\n" +
                "var CfgItemType = new Array({0});\n" +
                "var CfgItemTitle = new Array({0});\n" +
                "var CfgItemKey = new Array({0});\n" +
                "var CfgItemValue = new Array({0});\n" +
                "var CfgItemDescription = new Array({0});\n" +
                "var CfgItemSelectList = new Array({0});\n\n"
                , mServerManager.ConfigList.Count);
            i = 0;
            // i restarts at zero, so item indices are independent of the group indices. The link
            // between an item and its group is kept by CfgItemGrpId, which holds the group's ID
            // and not its array index.
            foreach(ConfigItemRecord v in mServerManager.ConfigList.Values) {
                // cfg_access and cfg_type are put between quotes as they are, while the title,
                // key, value, description and select list pass through GetValidJsText.
                jsBuffer.Append( "CfgItemId["+ i +"] = "+ v.ID +";\n" +
                    "CfgItemGrpId["+ i +"] = "+ v.grp_id +";\n" +
                    "CfgItemOrder["+ i +"] = "+ v.Order +";\n" +
					"CfgItemAccess["+ i +"] = '"+ v.cfg_access +"';\n" +
                    "CfgItemType["+ i +"] = '"+ v.cfg_type +"';\n" +
                    "CfgItemTitle["+ i +"] = '"+ GetValidJsText(v.cfg_title) +"';\n" +
                    "CfgItemKey["+ i +"] = '"+ GetValidJsText(v.cfg_key) +"';\n" +
                    "CfgItemValue["+ i +"] = '"+ GetValidJsText(v.Value) +"';\n" +
                    "CfgItemDescription["+ i +"] = '"+ GetValidJsText(v.cfg_description) +"';\n" +
                    "CfgItemSelectList["+ i +"] = '"+ GetValidJsText(v.select_list) +"';\n\n" );
                ++i;
            }
            }
        }

        /// <summary>
        /// Writes scalar globals: instance name, versions, sun times, time zone, uptime, theme,
        /// several configuration strings, and UI state counters that start at zero.
        /// </summary>
        private static void PrepGeneralJs(IPooledBuffer jsBuffer) {
			// If _getConfigItem returns null, reading uiStyle.Value below throws, and GetJsDataSet
			// then logs and wraps that exception.
			IConfigItem uiStyle = mServerManager._getConfigItem( ECfgGroup.Preferences, "UI_STYLESHEET" );

            jsBuffer.Append(String.Format("var UniqueInstanceName = '{0}';\n", GetValidJsText(mServerManager.GetInstanceName())));
            jsBuffer.Append(String.Format("var CurrentVersion = '{0}';\n", mServerManager.GetVersion().ToString()));
            jsBuffer.Append(String.Format("var WebVersion = '{0}';\n", mServerManager.GetWebVersion().ToString()));
            jsBuffer.Append(String.Format("var Today_Sunrise = '{0}';\n", SunRiseAndSet.strNextSunRise));
            jsBuffer.Append(String.Format("var Today_Sunset  = '{0}';\n", SunRiseAndSet.strNextSunSet));
            jsBuffer.Append(String.Format("var Server_TimeZone = '{0}';\n", GetValidJsText(SunRiseAndSet.CurrentTimeZoneName)));
            jsBuffer.Append(String.Format("var Server_UpTime  = '{0}';\n", GetValidJsText(ApiUtil.ElapsedTimeSpan().ToString())));
            jsBuffer.Append(String.Format("var ApplicationTheme = '{0}';\n", uiStyle.Value));
			jsBuffer.Append(String.Format("var MceMedia = '{0}';\n", mServerManager.GetConfigString("msas-media", String.Empty)));
			jsBuffer.Append(String.Format("var MceTrigs = '{0}';\n", mServerManager.GetConfigString("mce-triggers", String.Empty)));
			jsBuffer.Append(String.Format("var MsasActs = '{0}';\n", mServerManager.GetConfigString("msas-action", String.Empty)));
			// nDelay is built from three appends: the opening quote, the remaining-days text and
			// the closing quote. The third append also begins the block of UI state variables.
			jsBuffer.Append("var nDelay = '");
			jsBuffer.Append(mServerManager.GetRemainingDaysStr());
            jsBuffer.Append("';\nvar EAHomeCurrentRoom = 0;\n" +
                "var EAHomeCurrentRoomElements = 0;\n" +
                "var EAHomeCurrentNavElements = 0;\n" +
                "var EADEVOFFSET = 5;\n" +
                "var EARoomBtnCount = 0;\n" +
                "var MacroOrderAction = new Array();\n" +
                "var devInCurZone = 0;\n");
            jsBuffer.Append("\n");
        }

        /// <summary>
        /// Emits one myUserAcct(UserId, UserName, Image) per account, all three as escaped text.
        /// The accounts list stays locked so its count and its entries agree.
        /// </summary>
        private static void PrepAccountsJs(IPooledBuffer jsBuffer) {
            int i;
            lock(UserAccount.AccountsList) {
            i = 0;
            jsBuffer.AppendFormat( "var SystemUsers = new Array({0});\n\n"
                , UserAccount.AccountsList.Count
            );
            foreach(UserAccount uAct in UserAccount.AccountsList.Values) {
                jsBuffer.Append(
                    "SystemUsers["+ i +"] = new myUserAcct(\n"+
                      JSFormatter.PrepLineTxt(uAct.UserId, false)
                    + JSFormatter.PrepLineTxt(uAct.UserName, false)
                    + JSFormatter.PrepLineTxt(uAct.Image, true)
                    +");\n\n"
                );
                ++i;
            }
            }
        }

        private static void PrepZonesJs(IPooledBuffer jsBuffer) {
			int i;
        	lock(mServerManager.ZonesList) {
            i = 0;
            // nZones is the zone count minus two, while SystemZones still receives every zone.
            // With 5 zones, nZones is 3 and the script gets SystemZones[0] through SystemZones[4].
            // With fewer than two zones, nZones is negative.
            jsBuffer.AppendFormat("var nZones = {0};\n", mServerManager.ZonesList.Count-2);
            jsBuffer.AppendFormat( "var SystemZones = new Array({0});\n\n"
                , mServerManager.ZonesList.Count
            );
            foreach(Db.ZoneRecord itm in mServerManager.ZonesList.Values) {
                jsBuffer.Append(
                    "SystemZones["+ i +"] = new myZone(\n"+
                      JSFormatter.PrepLineVal(itm.ID, false)
                    + JSFormatter.PrepLineTxt(itm.Name, false)
                    + JSFormatter.PrepLineVal(itm.Order, true)
                    +");\n\n"
                );
                ++i;
            }
            }
        }

        /// <summary>
        /// Emits one myDevice per device while the devices list is locked. The scratch buffer
        /// modOpts is cleared for each device and released in finally. Non-camera devices, or
        /// devices without a module, get an empty last argument ''.
        /// </summary>
        private static void PrepDevicesJs(IPooledBuffer jsBuffer) {
			int i;
			IPooledBuffer modOpts;
			string[] opts;
			object[] parmsArr;
			string strVal;
			IDictionaryEnumerator en2;
			string otherVal;
        	lock( mServerManager.DevicesList ) {
            
            i = 0;
            modOpts = BuffersManager.GetBuffer();
            try {
                jsBuffer.AppendFormat( "var SystemDevices = new Array({0});\n\n"
                    , mServerManager.DevicesList.Count
                );
                foreach( AbstractDevice itm in mServerManager.DevicesList.Values) {
                    modOpts.Clear();
                    if(itm.DeviceModule != null && itm.DeviceModule.ModuleClass == EModuleClass.CAMERA) {
                        // Camera devices need Options to contain at least two '|' separators. With
                        // fewer, Split returns fewer than three parts and opts[2] throws
                        // IndexOutOfRangeException.
                        opts = itm.Options.Split( '|' );
                        // parmsArr fills the module's URL templates through String.Format: {0} is
                        // the device address and {1} to {3} are the first three Options parts. For
                        // example, a template "{0}/{1}" with Options "u|p|q" gives the address
                        // followed by "/u".
                        parmsArr = new object[] { itm.Address, opts[0], opts[1], opts[2] };
                        modOpts.AppendFormat( "{0}|", itm.DeviceModule.GetParamStr("WidthSML", "160,320,640") );
                        modOpts.AppendFormat( "{0}|", itm.DeviceModule.GetParamStr("HeightSML", "120,240,480") );
                        strVal = String.Format(itm.DeviceModule.GetParamStr( "JpegImageUrl", String.Empty ), parmsArr);
                        modOpts.AppendFormat( "{0}|", strVal );
                        strVal = String.Format(itm.DeviceModule.GetParamStr( "FrameCamUrl", String.Empty ), parmsArr );
                        modOpts.AppendFormat( "{0}|", strVal );
                        // CODEBASE is formatted here but written after CLASSID. The fixed part of
                        // modOpts therefore reads
                        // WidthSML|HeightSML|JpegImageUrl|FrameCamUrl|CLASSID|CODEBASE.
                        strVal = String.Format(itm.DeviceModule.GetParamStr( "CODEBASE", String.Empty ), parmsArr );
                        modOpts.AppendFormat( "{0}|{1}", itm.DeviceModule.GetParamStr( "CLASSID", String.Empty ), strVal );
                        
                        // Unless _disableAutomation is true for the device, each extra module
                        // parameter is formatted with the same arguments and appended as
                        // "|key<TAB>value". The cast to KnownModule throws InvalidCastException if
                        // the module is of another type.
                        if(!mServerManager._disableAutomation(itm)) {
	                        en2 = ((KnownModule)itm.DeviceModule).OtherParamsEnumerator;
	                        while(en2.MoveNext()) {
	                            otherVal = String.Format((string)en2.Value, parmsArr);
	                            modOpts.AppendFormat( "|{0}\t{1}", en2.Key, otherVal);
	                        }
                        }
                    }
                    // Arguments are written in the positional order of the emitted call, and only
                    // the final one, the modOpts text, carries isLast true. Any argument added or
                    // moved here changes the positions of all the later ones.
                    jsBuffer.Append( "SystemDevices["+ i +"] = new myDevice(\n"+
                          JSFormatter.PrepLineVal(itm.ID, false)
                        + JSFormatter.PrepLineVal(itm.ZoneID, false)
                        + JSFormatter.PrepLineTxt(itm.Name, false)
                        + JSFormatter.PrepLineTxt(itm.Address, false)
                        + JSFormatter.PrepLineTxt(itm.SplitAddress, false)
                        + JSFormatter.PrepLineTxt(itm.Module, false)
                        + JSFormatter.PrepLineTxt(itm.DProtocol, false)
                        + JSFormatter.PrepLineTxt(itm.ImageUrl, false)
                        + JSFormatter.PrepLineVal(itm.NotifyFlags, false)
                        + JSFormatter.PrepLineVal(itm.Visible, false)
                        + JSFormatter.PrepLineTxt(itm.Adapter, false)
                        + JSFormatter.PrepLineTxt(itm.CurrentStatus, false)
                        + JSFormatter.PrepLineVal(itm.Order, false)
                        + JSFormatter.PrepLineTxt(itm.Options, false)
                        + JSFormatter.PrepLineTxt(modOpts.ToString(), true)
                        +");\n\n"
                    );
                    ++i;
                }
            } finally {
                BuffersManager.ReleaseBuffer( modOpts );
            }
            }
        }

        /// <summary>
        /// Emits one myMacro per macro, ending with Enabled, while the macros list is locked.
        /// </summary>
        private static void PrepMacrosJs(IPooledBuffer jsBuffer) {
			int i;
        	lock( mServerManager.MacrosList ) {
            i = 0;
            jsBuffer.AppendFormat("var SystemMacros = new Array({0});\n\n"
                , mServerManager.MacrosList.Count
            );
            foreach(MacroRecord itm in mServerManager.MacrosList.Values) {
                jsBuffer.Append(
                    "SystemMacros["+ i +"] = new myMacro(\n"+
                    JSFormatter.PrepLineVal(itm.ID, false) +
                    JSFormatter.PrepLineTxt(itm.Name, false) +
                    JSFormatter.PrepLineTxt(itm.Image, false) +
                    JSFormatter.PrepLineVal(itm.Order, false) +
                    JSFormatter.PrepLineVal(itm.MZoneID, false) +
                    JSFormatter.PrepLineVal(itm.ShowInZone, false) +
                    JSFormatter.PrepLineVal(itm.Enabled, true) +
                    ");\n\n"
                );
                ++i;
            }
            }
        }

        /// <summary>
        /// Emits one myTrigger per trigger, carrying the trigger's MacroID, while the triggers list
        /// is locked.
        /// </summary>
        private static void PrepTriggersJs(IPooledBuffer jsBuffer) {
			int i;
        	lock(mServerManager.TriggersList) {
            i = 0;
            jsBuffer.AppendFormat("var SystemTriggers = new Array({0});\n\n"
                , mServerManager.TriggersList.Count
            );
            foreach(Db.TriggerRecord itm in mServerManager.TriggersList.Values) {
                jsBuffer.Append(
                    "SystemTriggers["+ i +"] = new myTrigger(\n"+
                    JSFormatter.PrepLineVal(itm.ID, false) +
                    JSFormatter.PrepLineTxt(itm.Name, false) +
                    JSFormatter.PrepLineVal(itm.MacroID, false) +
                    JSFormatter.PrepLineVal(itm.Order, false) +
                    JSFormatter.PrepLineVal(itm.Enabled, true) +
                    ");\n\n"
                );
                ++i;
            }
            }
        }

        /// <summary>
        /// Emits one myCondition per condition. The condition type is written as its enum name in
        /// quotes, and the condition text comes last.
        /// </summary>
        private static void PrepConditionsJs(IPooledBuffer jsBuffer) {
			int i;
        	lock(mServerManager.ConditionsList) {
            i = 0;
            jsBuffer.AppendFormat("var SystemConditions = new Array({0});\n\n"
                , mServerManager.ConditionsList.Count
            );
            foreach(Conditions.ConditionRecord itm in mServerManager.ConditionsList.Values) {
                jsBuffer.Append(
                    "SystemConditions["+ i +"] = new myCondition(\n"+
                    JSFormatter.PrepLineVal(itm.ID, false) +
                    JSFormatter.PrepLineTxt(itm.Name, false) +
                    JSFormatter.PrepLineVal(itm.TriggerID, false) +
                    JSFormatter.PrepLineTxt(itm.ConditionType.ToString(), false) +
                    JSFormatter.PrepLineTxt(itm.Condition, true) +
                    ");\n\n"
                );
                ++i;
            }
            }
        }

        /// <summary>
        /// Emits one myAction per action. ActionType is written as its enum name in quotes, and
        /// Order is the last argument.
        /// </summary>
        private static void PrepActionsJs(IPooledBuffer jsBuffer) {
			int i;
        	lock(mServerManager.ActionsList) {
            i = 0;
            jsBuffer.AppendFormat("var SystemActions = new Array({0});\n\n"
                , mServerManager.ActionsList.Count
            );
            foreach( Actions.ActionRecord itm in mServerManager.ActionsList.Values) {
                jsBuffer.Append(
                    "SystemActions["+ i +"] = new myAction(\n"+
                    JSFormatter.PrepLineVal(itm.ID, false) +
                    JSFormatter.PrepLineVal(itm.MacroID, false) +
                    JSFormatter.PrepLineTxt(itm.Name, false) +
                    JSFormatter.PrepLineTxt(itm.ActionType.ToString(), false) +
                    JSFormatter.PrepLineTxt(itm.Command, false) +
                    JSFormatter.PrepLineVal(itm.Enabled, false) +
                    JSFormatter.PrepLineVal(itm.Order, true) +
                    ");\n\n"
                );
                ++i;
            }
            }
        }
        /// <summary>
        /// Emits one myActionCommand per command. The fourth argument is the ActionType name when
        /// OfType is Action, and the ConditionType name for any other OfType.
        /// </summary>
        private static void PrepCommandsJs(IPooledBuffer jsBuffer) {
			int i;
        	lock(mServerManager.CommandsList) {
            i = 0;
            jsBuffer.AppendFormat("var SystemActCommands = new Array({0});\n\n"
                , mServerManager.CommandsList.Count
            );
            foreach(CommandRecord itm in mServerManager.CommandsList.Values) {
                jsBuffer.Append(
                    "SystemActCommands["+ i +"] = new myActionCommand(\n"+
                    JSFormatter.PrepLineVal(itm.ID, false) +
                    JSFormatter.PrepLineTxt(itm.Name, false) +
                    JSFormatter.PrepLineTxt(itm.Code, false) +
                    (itm.OfType == ECmdRecType.Action ?
                     JSFormatter.PrepLineTxt(itm.ActionType.ToString(), false) :
                     JSFormatter.PrepLineTxt(itm.ConditionType.ToString(), false)) +
                    JSFormatter.PrepLineVal(itm.Order, true) +
                    ");\n\n"
                );
                ++i;
            }
            }
        }

        /// <summary>
        /// Emits only adapters whose IsLoaded is true. The array is declared without a size, and i
        /// advances only for emitted adapters, so indices stay dense: loaded, unloaded, loaded
        /// gives indices 0 and 1. This method takes no lock on LoadedAdapters.
        /// </summary>
        private static void PrepAdaptersJs(IPooledBuffer jsBuffer) {
        	int i = 0;
        	jsBuffer.Append("var SystemAdapters = new Array();\n\n");
	        foreach (AbstractAdapterDriver ippt in mServerManager.LoadedAdapters.Values) {
	            if (ippt.IsLoaded) {
	                jsBuffer.Append(
	                    "SystemAdapters["+ i +"] = new myAdapterRecord(\n"+
	                    JSFormatter.PrepLineTxt(ippt.PluginName, false) +
						JSFormatter.PrepLineTxt( ippt.GetParamStr( "DISPLAY-AS", String.Empty ), false ) +
						JSFormatter.PrepLineTxt( ippt.GetParamStr( "DESCRIPTION", String.Empty ), false ) +
						JSFormatter.PrepLineTxt( ippt.GetParamStr( "APROTOCOL", String.Empty ), false ) +
						JSFormatter.PrepLineTxt( ippt.Port, false ) +
						JSFormatter.PrepLineTxt( ippt.PortsList, false ) +
						JSFormatter.PrepLineTxt( ippt.GetParamStr( "SUPPORTS", String.Empty ), false ) +
	                    JSFormatter.PrepLineVal(ippt.CanEnroll, false ) +
						JSFormatter.PrepLineTxt( ippt.DevicesAddressList, true ) +
	                    ");\n\n"
	                );
	                ++i;
	            }
	        }
        } // PrepAdaptersJs
        
		/// <summary>
		/// Emits only modules whose IsUsed is true, with i dense as in PrepAdaptersJs.
		/// CapabilitiesFlag is cast to int so that its numeric value is written instead of the enum
		/// name.
		/// </summary>
		private static void PrepModulesJs(IPooledBuffer jsBuffer) {
			int i = 0;
        	jsBuffer.Append("var SystemModules = new Array();\n\n");
	        foreach (KnownModule ippt in mServerManager.KnownModules.Values) {
	            if (ippt.IsUsed) {
	                jsBuffer.Append(
	                    "SystemModules["+ i +"] = new myModuleRecord(\n"+
	                    JSFormatter.PrepLineTxt(ippt.BaseName, false) +
						JSFormatter.PrepLineTxt(ippt.ModuleClass.ToString(), false) +
						JSFormatter.PrepLineTxt(ippt.DisplayName, false) +
						JSFormatter.PrepLineTxt(ippt.Description, false) +
						JSFormatter.PrepLineTxt(ippt.ProtocolName, false) +
						JSFormatter.PrepLineTxt(ippt.DefaultImage, false) +
	                    JSFormatter.PrepLineVal((int)ippt.CapabilitiesFlag, false) +
	                    JSFormatter.PrepLineVal(ippt.GroupTriggersMin, false) +
	                    JSFormatter.PrepLineVal(ippt.GroupTriggersMax, false) +
						JSFormatter.PrepLineTxt(ippt.FieldsGrpName, false) +
						JSFormatter.PrepLineTxt(ippt.CondPropsGrpName, false) +
						JSFormatter.PrepLineTxt(ippt.CmdUiBtnGrpName, true) +
	                    ");\n\n"
	                );
	                ++i;
	            }
	        }
        } // PrepModulesJs

        /// <summary>
        /// Emits every protocol with no filter. ForcedAddressList goes through PrepLineVal, so its
        /// ToString text is written without quotes.
        /// </summary>
        private static void PrepProtocolsJs(IPooledBuffer jsBuffer) {
			int i = 0;
        	jsBuffer.Append("var SystemProtocols = new Array();\n\n");
            foreach (IProtocol ippt in mServerManager.ProtocolsList.Values) {
                jsBuffer.Append(
                    "SystemProtocols["+ i +"] = new myProtocolRecord(\n"+
                    JSFormatter.PrepLineTxt(ippt.Name, false) +
                    JSFormatter.PrepLineVal(ippt.CanEnroll, false) +
                    JSFormatter.PrepLineVal(ippt.ForcedAddressList, true) +
                    ");\n\n"
                );
                ++i;
            }
        }
        
        /// <summary>
        /// Flattens all groups' commands into a single ModuleCommands list, with i running across
        /// the groups. Each entry is an array of one plus the component count. For example, a
        /// command with 2 components gets new Array(3), with the command record in slot 0 and the
        /// components in slots 1 and 2. A null Components list gives new Array(1).
        /// </summary>
        private static void PrepModuleCmdsJs(IPooledBuffer jsBuffer)
        {
			int i = 0;
        	jsBuffer.Append("var ModuleCommands = new Array();\n\n");
            foreach (IModuleCmdsGrp grp in mServerManager.ModuleButtons.Values) {
                foreach (IModuleCommand cmd in grp.Commands) {
                    jsBuffer.AppendFormat("ModuleCommands[{0}] = new Array({1});\n", i, (1 + (cmd.Components == null ? 0 : cmd.Components.Count)));
                    // The last four arguments of the command record are fixed empty strings.
                    jsBuffer.Append(
                        "ModuleCommands["+ i +"][0] = new myModuleCmdRecord(\n"+
                        JSFormatter.PrepLineTxt(grp.Name, false) +
                        JSFormatter.PrepLineTxt(cmd.Command, false) +
                        JSFormatter.PrepLineTxt(cmd.UiClass, false) +
                        JSFormatter.PrepLineTxt(cmd.UrlPage, false) +
                        JSFormatter.PrepLineTxt("", false) +
                        JSFormatter.PrepLineTxt("", false) +
                        JSFormatter.PrepLineTxt("", false) +
                        JSFormatter.PrepLineTxt("", true) +
                        ");\n\n"
                    );
					PrepModuleItemComponentsJs( jsBuffer, cmd.Components, i, "ModuleCommands" );
                    ++i;
                }
            }
        }

		/// <summary>
		/// Flattens every property of every condition group into a single ConditionProps list. Each
		/// record carries the name of its group, and i continues counting across groups.
		/// </summary>
		private static void PrepModuleCondGrpsJs(IPooledBuffer jsBuffer)
		{
			int i = 0;
			jsBuffer.Append("var ConditionProps = new Array();\n\n");
	        foreach (IModuleCondPropGrp grp in mServerManager.ConditionGroups.Values) {
	            foreach (IModuleCondProperty prp in grp.Properties.Values) {
	                jsBuffer.Append(
	                    "ConditionProps["+ i +"] = new myCondPropRecord(\n"+
	                    JSFormatter.PrepLineTxt(grp.Name, false) +
	                    JSFormatter.PrepLineTxt(prp.Name, false) +
						JSFormatter.PrepLineTxt(prp.AllowedOperations, false) +
	                    JSFormatter.PrepLineTxt( prp.AllowedPropVals, false ) +
	                    JSFormatter.PrepLineVal(prp.IsChangeProp, false) +
	                    JSFormatter.PrepLineVal(prp.IsStatusProp, true) +
	                    ");\n\n"
	                );
	                ++i;
	            }
	        }
	    }

		/// <summary>
		/// The address and options arrays are both sized by ModuleFieldsList.Count and share the
		/// index i, so entry i of each belongs to the same module. ModuleAddress and its Components
		/// must not be null here, because Components.Count is read without a check.
		/// </summary>
		private static void PrepModuleFieldsJs(IPooledBuffer jsBuffer)
		{
			int i = 0;
			int cnt;
			jsBuffer.AppendFormat(
				"var AddressModulesFields = new Array({0});\n"+
				"var OptionsModulesFields = new Array({0});\n\n",
				mServerManager.ModuleFieldsList.Count
			);

	        foreach (IModuleFields mf in mServerManager.ModuleFieldsList.Values)
			{
				//**** ADDRESS FIELDS *****************
                jsBuffer.AppendFormat("AddressModulesFields[{0}] = new Array({1});\n", i, (1 + mf.ModuleAddress.Components.Count));
				// The fourth argument becomes the regex literal /(?:)/, because PrepLineRegx turns
				// the empty string into (?:).
				jsBuffer.Append(
	                "AddressModulesFields["+ i +"][0] = new myModuleFieldGroup(\n"+
                    JSFormatter.PrepLineTxt(mf.Name, false) +
                    JSFormatter.PrepLineTxt(mf.ModuleAddress.Name, false) +
					JSFormatter.PrepLineTxt( mf.ModuleAddress.AddressJoiner, false ) +
					JSFormatter.PrepLineRegx(String.Empty, false) +
	                JSFormatter.PrepLineVal(false, false) +
	                JSFormatter.PrepLineVal(mf.ModuleAddress.EnrollTimeout, false) +
	                JSFormatter.PrepLineVal(mf.ModuleAddress.UnenrollTimeout, false) +
                    JSFormatter.PrepLineTxt(mf.ModuleAddress.InvalidAddressMsg, true) +
	                ");\n\n"
	            );
				PrepModuleItemComponentsJs(jsBuffer, mf.ModuleAddress.Components, i, "AddressModulesFields");

				//**** OPTIONS FIELDS *****************
				if(mf.ModuleOptions == null) {
					jsBuffer.AppendFormat("OptionsModulesFields[{0}] = null;\n", i);
				}
				else {
					cnt = (mf.ModuleOptions.Components == null ? 0 : mf.ModuleOptions.Components.Count);
					jsBuffer.AppendFormat("OptionsModulesFields[{0}] = new Array({1});\n", i, (1 + cnt));
					// The options group record uses fixed placeholders: empty joiner and pattern,
					// false, zero for both timeouts, and an empty message.
					jsBuffer.Append(
		                "OptionsModulesFields["+ i +"][0] = new myModuleFieldGroup(\n"+
	                    JSFormatter.PrepLineTxt(mf.Name, false) +
	                    JSFormatter.PrepLineTxt(mf.ModuleOptions.Name, false) +
						JSFormatter.PrepLineTxt(String.Empty, false) +
						JSFormatter.PrepLineTxt(String.Empty, false) +
		                JSFormatter.PrepLineVal(false, false) +
		                JSFormatter.PrepLineVal(0, false) +
		                JSFormatter.PrepLineVal(0, false) +
		                JSFormatter.PrepLineTxt(String.Empty, true) +
		                ");\n\n"
		            );
		            if(mf.ModuleOptions.Components != null) {
						PrepModuleItemComponentsJs(jsBuffer, mf.ModuleOptions.Components, i, "OptionsModulesFields");
					}
				}

                ++i;
            }
        }
        
        /// <summary>
        /// Writes components into slots arrayName[index][1] onward, because slot 0 already holds
        /// the group or command record. It does nothing for a null or empty list.
        /// </summary>
        private static void PrepModuleItemComponentsJs(IPooledBuffer jsBuffer, IList<IModuleComponent> components, int index, string arrayName) {
			if(components == null || components.Count == 0)
				return;

			int i = 1;
			foreach(IModuleComponent comp in components) {
				jsBuffer.Append(
					arrayName +"["+ index +"]["+ i +"] = new myModuleFieldRecord(\n" +
					JSFormatter.PrepLineTxt(comp.Label, false) +
					JSFormatter.PrepLineTxt(comp.CompType.ToString(), false) +
					(comp.CompType == EComponentType.Static ?
					 JSFormatter.PrepLineRegx(comp.CompVals, false) : JSFormatter.PrepLineTxt(comp.CompVals, false)) +
		            JSFormatter.PrepLineTxt(comp.InvalidValueMsg, true) +
		            ");\n\n"
	            );
	            ++i;
			} // foreach
        }
    }
}
