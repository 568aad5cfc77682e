using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Text.RegularExpressions;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib.Actions;
using DorsaNia.mServer.Lib.Conditions;
using DorsaNia.mServer.Lib.Db;

namespace DorsaNia.mServer.Lib
{
	/// <summary>
	/// Server side of the remote API's data jobs: each save, delete or reorder writes the
	/// database, updates the in-memory lists and tells the clients. An id of -999999 asks for a
	/// new record; -999999 is also the answer when nothing was done.
	/// </summary>
	internal static class Command
	{
		/// <summary>
		/// This value both asks for a new record and reports failure, so a caller that gets it back
		/// knows nothing was stored.
		/// </summary>
		private const int NEW_ID = -999999;

		#region Helpers

		/// <summary>
		/// Runs one statement with positional '?' parameters; false (and logged) on error.
		/// </summary>
		private static bool ExecSql(string sql, params object[] values)
		{
			// Each statement gets its own connection, given back in finally whether it worked or
			// not.
			OleDbConnection oc = mServerManager.GetDbConnection();
			try
			{
				using (OleDbCommand oa = new OleDbCommand(sql, oc))
				{
					// OleDb binds parameters by position and ignores their names, so values must
					// come in the same order as the '?' marks.
					foreach (object v in values)
						oa.Parameters.AddWithValue("@p", v);
					oa.ExecuteNonQuery();
				}
				return true;
			}
			catch (Exception ex)
			{
				mServerManager.LogEx("Database update failed: " + sql, ex);
				return false;
			}
			finally
			{
				mServerManager.DisposeDbConnection(oc);
			}
		}

		/// <summary>
		/// Ids in a list such as "z1,z4,z2" or "1|4|2"; anything but the number is dropped.
		/// </summary>
		private static List<int> ParseIds(string ids)
		{
			List<int> res = new List<int>();
			// Every run of digits, with an optional minus, is an id: "z1,z4,z2" gives [1, 4, 2].
			// Null or empty gives an empty list.
			if (!string.IsNullOrEmpty(ids))
				foreach (Match m in Regex.Matches(ids, @"-?\d+"))
					res.Add(int.Parse(m.Value));
			return res;
		}

		/// <summary>
		/// One flag for each id ("true,false,..."), or a single flag for all of them.
		/// </summary>
		private static bool GetFlag(string[] flags, int i)
		{
			// With a single flag every index reads flags[0]; otherwise the array needs an entry at
			// index i. Only "true" in any case or "1" counts as true, so "yes" or an empty entry
			// is false.
			string f = flags[flags.Length == 1 ? 0 : i].Trim();
			return string.Compare(f, "true", true) == 0 || f == "1";
		}

		private static string SafeName(IWithName rec)
		{
			// A Name getter that throws must not stop the row from being built; the name is then
			// stored empty.
			try { return rec.Name; }
			catch { return string.Empty; }
		}

		private static void LogMissing(string what, int id)
		{
			mServerManager.LogErr(string.Format("The specified {0} (id={1}) does not exist.", what, id));
		}

		private static void AppendXml(IPooledBuffer buf, string name, IEnumerable values)
		{
			buf.AppendFormat("<{0}>\n", name);
			if (values != null)
				foreach (object v in values)
					buf.Append(v is IToXmlStr ? ((IToXmlStr)v).ToXml() : v is ConfigGroupRecord ? ((ConfigGroupRecord)v).ToXml() : ((ConfigItemRecord)v).ToXml());
			buf.AppendFormat("</{0}>\n", name);
		}

		#endregion

		/// <summary>
		/// The whole system as one XML document, in the layout the clients read
		/// (/mControlDatabase/Zones/Zone, ...).
		/// </summary>
		public static string GetXmlDataSet()
		{
			IPooledBuffer buf = BuffersManager.GetBuffer("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mControlDatabase>\n");
			try
			{
				buf.Append("<SystemItems>\n");
				buf.AppendFormat("\t<{0}>{1}</{0}>\n", "mce-triggers", SrvUtil.GetValidXmlText(mServerManager.GetConfigString("mce-triggers", string.Empty)));
				buf.AppendFormat("\t<{0}>{1}</{0}>\n", "msas-action", SrvUtil.GetValidXmlText(mServerManager.GetConfigString("msas-action", string.Empty)));
				buf.AppendFormat("\t<{0}>{1}</{0}>\n", "msas-media", SrvUtil.GetValidXmlText(mServerManager.GetConfigString("msas-media", string.Empty)));
				buf.AppendFormat("\t<{0}>{1}</{0}>\n", "SunRiseTime", SunRiseAndSet.strNextSunRise);
				buf.AppendFormat("\t<{0}>{1}</{0}>\n", "SunSetTime", SunRiseAndSet.strNextSunSet);
				buf.AppendFormat("\t<{0}>{1}</{0}>\n", "WebServerURL", SrvUtil.GetValidXmlText(mServerManager.WebServerURL));
				buf.Append("</SystemItems>\n");
				AppendXml(buf, "UserAccount", UserAccount.AccountsList == null ? null : UserAccount.AccountsList.Values);
				AppendXml(buf, "Protocols", mServerManager.ProtocolsList.Values);
				AppendXml(buf, "Adapters", mServerManager.LoadedAdapters.Values);
				AppendXml(buf, "Modules", mServerManager.KnownModules.Values);
				AppendXml(buf, "ModuleCommands", mServerManager.ModuleButtons.Values);
				AppendXml(buf, "ModuleProps", mServerManager.ConditionGroups.Values);
				AppendXml(buf, "ModuleFields", mServerManager.ModuleFieldsList.Values);
				AppendXml(buf, "Zones", mServerManager.ZonesList.Values);
				AppendXml(buf, "Devices", mServerManager.DevicesList.Values);
				AppendXml(buf, "Macros", mServerManager.MacrosList.Values);
				AppendXml(buf, "Triggers", mServerManager.TriggersList.Values);
				AppendXml(buf, "Conditions", mServerManager.ConditionsList.Values);
				AppendXml(buf, "Actions", mServerManager.ActionsList.Values);
				AppendXml(buf, "Commands", mServerManager.CommandsList.Values);
				AppendXml(buf, "ConfigGroups", mServerManager.CfgGrpList.Values);
				AppendXml(buf, "ConfigItems", mServerManager.ConfigList.Values);
				buf.Append("</mControlDatabase>\n");
				// The text is taken before finally returns the pooled buffer.
				return buf.ToString();
			}
			finally
			{
				BuffersManager.ReleaseBuffer(buf);
			}
		}

		/// <summary>
		/// Hands a command to the device's adapter. Once the evaluation has expired, devices that
		/// mServerManager._disableAutomation names are left alone.
		/// </summary>
		public static void SendCommand(int devId, string cmd, int repeat, ELogMsgType logType, string arg)
		{
			AbstractDevice dev = mServerManager.DevicesList[devId];
			if (dev == null)
			{
				LogMissing("device", devId);
				return;
			}
			if (mServerManager._disableAutomation(dev))
			{
				mServerManager.DisplayDemoExpired();
				return;
			}
			AbstractAdapterDriver drv = mServerManager._getAdapter(dev.Adapter);
			// If the device's adapter is missing or not loaded, the fallback is an alternate
			// adapter for the device's protocol, else the unloaded driver itself, else the adapter
			// registered under the empty name.
			if (drv == null || !drv.IsLoaded)
				drv = mServerManager._getAlternateAdapter(drv, dev.DProtocol) ?? drv ?? mServerManager._getAdapter(string.Empty);
			// The driver masks the command for the log. TrimEnd drops the trailing space when arg
			// is empty.
			mServerManager.Log(string.Format("[{0}] {1} {2}", dev.Name, drv.MaskedLogCommand(cmd), arg).TrimEnd(), logType);
			drv.SendCommand(dev, cmd, repeat);
		}

		#region Zones

		public static int SaveZone(int id, string name)
		{
			ZoneRecord zone;
			if (id == NEW_ID)
			{
				// Id and order both come from the current zones, and the new zone goes last.
				id = BaseRecord.GetNextID(mServerManager.ZonesList.GetValuesList());
				zone = new ZoneRecord(id, name, BaseRecord.GetNextOrder(mServerManager.ZonesList.GetValuesList()));
				// The row is written before the zone joins the list, so a failed insert leaves
				// memory and clients untouched.
				if (!ExecSql("INSERT INTO [tblZone] ([zoneID], [zname], [zorder]) VALUES (?, ?, ?);", id, name, zone.Order))
					return NEW_ID;
				lock (mServerManager.ZonesList)
					mServerManager.ZonesList.Add(id, zone);
				mServerManager._notifyClients(AuServerEventReason.INSERT_ZONE, zone.ToXml());
				return id;
			}
			zone = mServerManager.ZonesList[id];
			if (zone == null)
			{
				LogMissing("zone", id);
				return NEW_ID;
			}
			if (!ExecSql("UPDATE [tblZone] SET [zname]=? WHERE [zoneID]=?;", name, id))
				return NEW_ID;
			zone.Name = name;
			mServerManager._notifyClients(AuServerEventReason.CHANGE_ZONE, zone.ToXml());
			return id;
		}

		/// <summary>
		/// The zones in the list take the order of their place in it.
		/// </summary>
		public static bool SaveZoneOrder(string ordering)
		{
			List<int> ids = ParseIds(ordering);
			// The order is the place in the list: "3,1,2" gives zone 3 order 0, zone 1 order 1 and
			// zone 2 order 2. The first unknown id or failed update stops the loop; zones before
			// it keep their new order and no notification goes out. An empty list only notifies.
			for (int i = 0; i < ids.Count; i++)
			{
				ZoneRecord zone = mServerManager.ZonesList[ids[i]];
				if (zone == null || !ExecSql("UPDATE [tblZone] SET [zorder]=? WHERE [zoneID]=?;", i, zone.ID))
					return false;
				zone.Order = i;
			}
			mServerManager._notifyClients(AuServerEventReason.CHANGE_BULK);
			return true;
		}

		/// <summary>
		/// A zone may go only when no device and no macro is in it.
		/// </summary>
		public static bool IsDeleteZoneAllowed(int zoneId)
		{
			if (!mServerManager.ZonesList.ContainsKey(zoneId))
				return false;
			foreach (AbstractDevice d in mServerManager.DevicesList.Values)
				if (d.ZoneID == zoneId)
					return false;
			foreach (MacroRecord m in mServerManager.MacrosList.Values)
				if (m.MZoneID == zoneId)
					return false;
			return true;
		}

		public static int DeleteZone(int id)
		{
			if (!IsDeleteZoneAllowed(id))
			{
				mServerManager.LogErr(string.Format("The zone (id={0}) can't be deleted: it does not exist or still holds devices or macros.", id));
				return NEW_ID;
			}
			if (!ExecSql("DELETE FROM [tblZone] WHERE [zoneID]=?;", id))
				return NEW_ID;
			// The record is fetched before removal so its XML can still go to the clients.
			ZoneRecord zone = mServerManager.ZonesList[id];
			lock (mServerManager.ZonesList)
				mServerManager.ZonesList.Remove(id);
			mServerManager._notifyClients(AuServerEventReason.DELETE_ZONE, zone.ToXml());
			return id;
		}

		#endregion

		#region Devices

		public static int SaveDevice(int id, string name, string address, string module, string image, int zoneId,
			string adapter, string protocol, string notify, string options)
		{
			try
			{
				AbstractDevice dev = id == NEW_ID ? null : mServerManager.DevicesList[id];
				if (id != NEW_ID && dev == null)
				{
					LogMissing("device", id);
					return NEW_ID;
				}
				AbstractAdapterDriver drv = mServerManager._getAdapter(adapter) ?? mServerManager._getAdapter(string.Empty);
				// A new device, or one whose adapter or module changes, gets a new object of the
				// module's device class.
				AbstractDevice old = dev;
				// The adapter is compared by the resolved driver's PluginName and the module
				// ignoring case, so "X10" and "x10" keep the same object.
				if (dev == null || dev.Adapter != drv.PluginName || string.Compare(dev.Module, module, true) != 0)
					dev = mServerManager._createDeviceForModule(adapter, module);
				dev.Name = name;
				dev.Address = address;
				dev.ImageUrl = image;
				int notifyFlags;
				// A notify value that is not a number keeps the device's current flags.
				if (int.TryParse(notify, out notifyFlags))
					dev.NotifyFlags = notifyFlags;
				dev.Options = options;
				if (old == null)
				{
					dev.ZoneID = zoneId;
					Insert(dev, adapter, protocol);
					// Insert sets IsPersistent only when the row was written, so this is the
					// success check. Only then is the device initialised and handed to its
					// adapter.
					if (!dev.IsPersistent)
						return NEW_ID;
					dev.InitDevice();
					drv.DeviceAdded(dev);
					return dev.ID;
				}
				// The replacement takes over the old id, order and visibility. It counts as stored
				// because its row already exists.
				if (dev != old)
				{
					dev.ID = old.ID;
					dev.Order = old.Order;
					dev.Visible = old.Visible;
					dev.IsPersistent = true;
				}
				// In the same zone the device keeps its old place; in another zone it goes last
				// there. NextDeviceOrder still sees old in the list, but old is in the other zone
				// and is not counted.
				if (dev.ZoneID != zoneId || dev != old)
					dev.Order = old.ZoneID == zoneId ? old.Order : NextDeviceOrder(zoneId);
				if (!ExecSql("UPDATE [tblDevice] SET [dname]=?, [address]=?, [module]=?, [image]=?, [zone]=?, [dorder]=?, [adapter]=?, [adptprotocol]=?, [notify_flags]=?, [options]=? WHERE [deviceID]=?;",
						name, dev.Address, module, image, zoneId, dev.Order, adapter, protocol, dev.NotifyFlags, options, id))
					return NEW_ID;
				dev.ZoneID = zoneId;
				// The old object goes back to its adapter and out of the list only after the row
				// is updated. A failed update leaves the old device in service.
				if (dev != old)
				{
					DeviceRemoved(old);
					lock (mServerManager.DevicesList)
						mServerManager.DevicesList[id] = dev;
					dev.InitDevice();
					drv.DeviceAdded(dev);
				}
				mServerManager._notifyClients(AuServerEventReason.CHANGE_DEVICE, dev.ToXml());
				return id;
			}
			catch (Exception ex)
			{
				mServerManager.LogEx("Error saving device " + name, ex);
				return NEW_ID;
			}
		}

		/// <summary>
		/// Tells the device's adapter, before the device leaves the server.
		/// </summary>
		private static void DeviceRemoved(AbstractDevice dev)
		{
			AbstractAdapterDriver drv = mServerManager._getAdapter(dev.Adapter);
			if (drv != null)
				drv.DeviceRemoved(dev);
		}

		private static int NextDeviceOrder(int zoneId)
		{
			return BaseRecord.GetNextOrder(new List<AbstractDevice>(mServerManager.DevicesList.Filter(d => d.ZoneID == zoneId)));
		}

		public static bool MoveDeviceToNewZone(int devId, int newZoneId)
		{
			AbstractDevice dev = mServerManager.DevicesList[devId];
			if (dev == null || !mServerManager.ZonesList.ContainsKey(newZoneId))
			{
				LogMissing(dev == null ? "device" : "zone", dev == null ? devId : newZoneId);
				return false;
			}
			// The device goes last in the new zone.
			int order = NextDeviceOrder(newZoneId);
			if (!ExecSql("UPDATE [tblDevice] SET [zone]=?, [dorder]=? WHERE [deviceID]=?;", newZoneId, order, devId))
				return false;
			dev.ZoneID = newZoneId;
			dev.Order = order;
			mServerManager._notifyClients(AuServerEventReason.CHANGE_DEVICE, dev.ToXml());
			return true;
		}

		/// <summary>
		/// The devices in the list take the order of their place in it.
		/// </summary>
		public static bool SaveDeviceOrder(int zoneId, string ordering)
		{
			List<int> ids = ParseIds(ordering);
			for (int i = 0; i < ids.Count; i++)
			{
				AbstractDevice dev = mServerManager.DevicesList[ids[i]];
				if (dev == null || !ExecSql("UPDATE [tblDevice] SET [dorder]=? WHERE [deviceID]=?;", i, dev.ID))
					return false;
				dev.Order = i;
			}
			mServerManager._notifyClients(AuServerEventReason.CHANGE_BULK);
			return true;
		}

		/// <summary>
		/// A device may go only when no condition and no action uses it.
		/// </summary>
		public static bool IsDeleteDeviceAllowed(int devId)
		{
			if (!mServerManager.DevicesList.ContainsKey(devId))
				return false;
			foreach (ICondition c in mServerManager.ConditionsList.Values)
				try
				{
					if (c is DeviceChangeCondition && ((DeviceChangeCondition)c).DeviceID == devId)
						return false;
				}
				catch { }
			foreach (IAction a in mServerManager.ActionsList.Values)
				if (a is DeviceActionRecord && ((DeviceActionRecord)a).DeviceID == devId)
					return false;
			return true;
		}

		public static int DeleteDevice(AbstractDevice dev)
		{
			if (dev == null || !IsDeleteDeviceAllowed(dev.ID))
			{
				mServerManager.LogErr("The device can't be deleted: it does not exist or a condition or action uses it.");
				return NEW_ID;
			}
			// The adapter is told before the row and the list entry go.
			DeviceRemoved(dev);
			RemoveDeviceFromSystem(dev);
			return dev.ID;
		}

		/// <summary>
		/// Stores a device that a user or an adapter made, and adds it to the server's devices.
		/// </summary>
		public static void InsertDeviceInSystem(AbstractDevice dev)
		{
			Insert(dev, dev.Adapter, dev.DProtocol);
		}

		private static void Insert(AbstractDevice dev, string adapter, string protocol)
		{
			// A device that already has an id keeps it. Its order is always recomputed to the end
			// of its zone.
			if (dev.ID == NEW_ID)
				dev.ID = BaseRecord.GetNextID(mServerManager.DevicesList.GetValuesList());
			dev.Order = NextDeviceOrder(dev.ZoneID);
			if (!ExecSql("INSERT INTO [tblDevice] ([deviceID], [dname], [address], [module], [image], [zone], [dorder], [adapter], [adptprotocol], [notify_flags], [visible], [options]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);",
					dev.ID, dev.Name, dev.Address, dev.Module, dev.ImageUrl, dev.ZoneID, dev.Order, adapter, protocol, dev.NotifyFlags, dev.Visible, dev.Options))
				return;
			// IsPersistent is the only sign of success a caller gets, and it is set only once the
			// row exists.
			dev.IsPersistent = true;
			lock (mServerManager.DevicesList)
				mServerManager.DevicesList.Add(dev.ID, dev);
			mServerManager._notifyClients(AuServerEventReason.INSERT_DEVICE, dev.ToXml());
		}

		public static void RemoveDeviceFromSystem(AbstractDevice dev)
		{
			// If the row can't be deleted, the device stays in the list and stays initialised.
			if (!ExecSql("DELETE FROM [tblDevice] WHERE [deviceID]=?;", dev.ID))
				return;
			// The device is marked not persistent before UninitDevice runs.
			dev.IsPersistent = false;
			lock (mServerManager.DevicesList)
				mServerManager.DevicesList.Remove(dev.ID);
			dev.UninitDevice();
			mServerManager._notifyClients(AuServerEventReason.DELETE_DEVICE, dev.ToXml());
		}

		#endregion

		#region Macros

		public static int SaveMacro(int id, string name, int zoneId, string image, bool manual)
		{
			MacroRecord macro;
			if (id == NEW_ID)
			{
				id = BaseRecord.GetNextID(mServerManager.MacrosList.GetValuesList());
				// The order counts all macros, not only those in the zone. A new macro starts
				// enabled with no triggers.
				macro = new MacroRecord(id, zoneId, name, image, manual, true, BaseRecord.GetNextOrder(mServerManager.MacrosList.GetValuesList()));
				if (!ExecSql("INSERT INTO [tblMacro] ([macroID], [mname], [zone], [image], [manual], [enabled], [morder], [triggers]) VALUES (?, ?, ?, ?, ?, ?, ?, ?);",
						id, name, zoneId, image, manual, true, macro.Order, 0))
					return NEW_ID;
				lock (mServerManager.MacrosList)
					mServerManager.MacrosList.Add(id, macro);
				mServerManager._notifyClients(AuServerEventReason.INSERT_MACRO, macro.ToXml());
				return id;
			}
			macro = mServerManager.MacrosList[id];
			if (macro == null)
			{
				LogMissing("macro", id);
				return NEW_ID;
			}
			if (!ExecSql("UPDATE [tblMacro] SET [mname]=?, [zone]=?, [image]=?, [manual]=? WHERE [macroID]=?;", name, zoneId, image, manual, id))
				return NEW_ID;
			macro.Name = name;
			macro.MZoneID = zoneId;
			macro.Image = image;
			macro.ShowInZone = manual;
			mServerManager._notifyClients(AuServerEventReason.CHANGE_MACRO, macro.ToXml());
			return id;
		}

		/// <summary>
		/// Enables or disables the listed macros; a non-empty ordering also reorders them.
		/// </summary>
		public static bool SaveMacroEnab(string ids, string enab, string ordering)
		{
			List<int> idList = ParseIds(ids);
			// Flags may be split by ',', '|' or ';'. A null enab gives one empty flag, which means
			// false for every id.
			string[] flags = (enab ?? string.Empty).Split(',', '|', ';');
			for (int i = 0; i < idList.Count; i++)
			{
				MacroRecord macro = mServerManager.MacrosList[idList[i]];
				bool on = GetFlag(flags, i);
				if (macro == null || !ExecSql("UPDATE [tblMacro] SET [enabled]=? WHERE [macroID]=?;", on, macro.ID))
					return false;
				macro.Enabled = on;
			}
			// Reordering runs only after every flag was stored, and an empty ordering skips it.
			List<int> order = ParseIds(ordering);
			for (int i = 0; i < order.Count; i++)
			{
				MacroRecord macro = mServerManager.MacrosList[order[i]];
				if (macro == null || !ExecSql("UPDATE [tblMacro] SET [morder]=? WHERE [macroID]=?;", i, macro.ID))
					return false;
				macro.Order = i;
			}
			mServerManager._notifyClients(AuServerEventReason.CHANGE_BULK);
			return true;
		}

		/// <summary>
		/// Stops the macro and deletes it with its triggers, their conditions, and its actions.
		/// </summary>
		public static int DeleteMacro(MacroRecord macro)
		{
			if (macro == null)
			{
				mServerManager.LogErr("The specified macro does not exist.");
				return NEW_ID;
			}
			// The triggers are copied first because deleting one removes it from TriggersList
			// during the walk. Triggers go before actions, and each trigger takes its conditions
			// with it.
			foreach (ITrigger t in new List<ITrigger>(mServerManager.TriggersList.Filter(t => t.MacroID == macro.ID)))
				DeleteTrigger(t.ID);
			foreach (IAction a in new List<IAction>(mServerManager.ActionsList.Filter(a => a.MacroID == macro.ID)))
				DeleteAction(a.ID);
			if (!ExecSql("DELETE FROM [tblMacro] WHERE [macroID]=?;", macro.ID))
				return NEW_ID;
			// The macro is disposed only once its row is gone.
			macro.Dispose();
			lock (mServerManager.MacrosList)
				mServerManager.MacrosList.Remove(macro.ID);
			mServerManager._notifyClients(AuServerEventReason.DELETE_MACRO, macro.ToXml());
			return macro.ID;
		}

		#endregion

		#region Triggers and conditions

		public static int SaveTrigger(int id, string name, int macroId)
		{
			// The macro must exist on an update too, and an update may move the trigger to another
			// macro.
			if (!mServerManager.MacrosList.ContainsKey(macroId))
			{
				LogMissing("macro", macroId);
				return NEW_ID;
			}
			ITrigger trig;
			if (id == NEW_ID)
			{
				id = BaseRecord.GetNextID(mServerManager.TriggersList.GetValuesList());
				// The order counts only this macro's triggers.
				int order = BaseRecord.GetNextOrder(new List<ITrigger>(mServerManager.TriggersList.Filter(t => t.MacroID == macroId)));
				if (!ExecSql("INSERT INTO [tblTrigger] ([trigID], [tname], [macroID], [torder], [enabled]) VALUES (?, ?, ?, ?, ?);", id, name, macroId, order, true))
					return NEW_ID;
				trig = new TriggerRecord(id, name, macroId, order, true);
				lock (mServerManager.TriggersList)
					mServerManager.TriggersList.Add(id, trig);
				mServerManager._notifyClients(AuServerEventReason.INSERT_TRIGGER, trig.ToXml());
				return id;
			}
			trig = mServerManager.TriggersList[id];
			if (trig == null)
			{
				LogMissing("trigger", id);
				return NEW_ID;
			}
			if (!ExecSql("UPDATE [tblTrigger] SET [tname]=?, [macroID]=? WHERE [trigID]=?;", name, macroId, id))
				return NEW_ID;
			((TriggerRecord)trig).Name = name;
			trig.MacroID = macroId;
			mServerManager._notifyClients(AuServerEventReason.CHANGE_TRIGGER, trig.ToXml());
			return id;
		}

		/// <summary>
		/// Enables or disables the listed triggers of a macro; a non-empty ordering also reorders
		/// them.
		/// </summary>
		public static bool SaveTriggerOrder(int macroId, string ids, string enab, string ordering)
		{
			List<int> idList = ParseIds(ids);
			string[] flags = (enab ?? string.Empty).Split(',', '|', ';');
			for (int i = 0; i < idList.Count; i++)
			{
				ITrigger trig = mServerManager.TriggersList[idList[i]];
				bool on = GetFlag(flags, i);
				// A trigger of another macro ends the call with false, just like an unknown id.
				if (trig == null || trig.MacroID != macroId || !ExecSql("UPDATE [tblTrigger] SET [enabled]=? WHERE [trigID]=?;", on, trig.ID))
					return false;
				trig.Enabled = on;
			}
			List<int> order = ParseIds(ordering);
			for (int i = 0; i < order.Count; i++)
			{
				ITrigger trig = mServerManager.TriggersList[order[i]];
				if (trig == null || trig.MacroID != macroId || !ExecSql("UPDATE [tblTrigger] SET [torder]=? WHERE [trigID]=?;", i, trig.ID))
					return false;
				trig.Order = i;
			}
			mServerManager._notifyClients(AuServerEventReason.CHANGE_BULK);
			return true;
		}

		public static int DeleteTrigger(int id)
		{
			ITrigger trig = mServerManager.TriggersList[id];
			if (trig == null)
			{
				LogMissing("trigger", id);
				return NEW_ID;
			}
			// The conditions are copied because DeleteCondition takes each one off
			// trig.Conditions. They are deleted before the trigger row.
			foreach (ICondition c in new List<ICondition>(trig.Conditions))
				DeleteCondition(c.ID);
			if (!ExecSql("DELETE FROM [tblTrigger] WHERE [trigID]=?;", id))
				return NEW_ID;
			lock (mServerManager.TriggersList)
				mServerManager.TriggersList.Remove(id);
			mServerManager._notifyClients(AuServerEventReason.DELETE_TRIGGER, trig.ToXml());
			return id;
		}

		/// <summary>
		/// The condition is built (and parsed) before anything is stored, so a bad type or
		/// expression changes nothing.
		/// </summary>
		public static int SaveCondition(int id, string type, int trigId, string expr)
		{
			ICondition old = null;
			// On an update the new object reuses the id, so "old" is what tells the two apart when
			// cleaning up below.
			if (id != NEW_ID && (old = mServerManager.ConditionsList[id]) == null)
			{
				LogMissing("condition", id);
				return NEW_ID;
			}
			ITrigger trig = mServerManager.TriggersList[trigId];
			if (trig == null)
			{
				LogMissing("trigger", trigId);
				return NEW_ID;
			}
			// The id is fixed before the factory runs, because the condition is built with it.
			int newId = id == NEW_ID ? BaseRecord.GetNextID(mServerManager.ConditionsList.GetValuesList()) : id;
			ICondition cond;
			try
			{
				// The factory hooks the new condition into trigger trigId as it builds it, so both
				// the catch and the failed-store branch below take it out again.
				cond = ConditionsFactory.CreateCondition(type, newId, trigId, expr);
			}
			catch (Exception ex)
			{
				// The condition joined its trigger before its expression was parsed.
				foreach (ICondition c in new List<ICondition>(trig.Conditions))
					if (c.ID == newId && c != old)
						trig.RemoveCondition(c);
				mServerManager.LogEx(string.Format("Invalid condition [{0}] of type [{1}].", expr, type), ex);
				return NEW_ID;
			}
			bool stored = id == NEW_ID
				? ExecSql("INSERT INTO [tblCondition] ([condID], [trigID], [ctype], [condition]) VALUES (?, ?, ?, ?);", newId, trigId, type, expr)
				: ExecSql("UPDATE [tblCondition] SET [trigID]=?, [ctype]=?, [condition]=? WHERE [condID]=?;", trigId, type, expr, id);
			// The old condition stays on its trigger and in the list until the new row is stored.
			// Only then does it leave its trigger and lose its list entry.
			if (!stored)
			{
				cond.Trigger.RemoveCondition(cond);
				return NEW_ID;
			}
			if (old != null && old.Trigger != null)
				old.Trigger.RemoveCondition(old);
			lock (mServerManager.ConditionsList)
				mServerManager.ConditionsList[newId] = cond;
			mServerManager._notifyClients(old == null ? AuServerEventReason.INSERT_CONDITION : AuServerEventReason.CHANGE_CONDITION, cond.ToXml());
			return newId;
		}

		public static int DeleteCondition(int id)
		{
			ICondition cond = mServerManager.ConditionsList[id];
			if (cond == null)
			{
				LogMissing("condition", id);
				return NEW_ID;
			}
			if (!ExecSql("DELETE FROM [tblCondition] WHERE [condID]=?;", id))
				return NEW_ID;
			if (cond.Trigger != null)
				cond.Trigger.RemoveCondition(cond);
			lock (mServerManager.ConditionsList)
				mServerManager.ConditionsList.Remove(id);
			mServerManager._notifyClients(AuServerEventReason.DELETE_CONDITION, cond.ToXml());
			return id;
		}

		#endregion

		#region Actions

		public static int SaveAction(int id, string type, int macroId, string command)
		{
			IAction old = null;
			if (id != NEW_ID && (old = mServerManager.ActionsList[id]) == null)
			{
				LogMissing("action", id);
				return NEW_ID;
			}
			if (!mServerManager.MacrosList.ContainsKey(macroId))
			{
				LogMissing("macro", macroId);
				return NEW_ID;
			}
			IAction action;
			try
			{
				// The type name is matched ignoring case. An unknown name throws and is logged
				// below.
				EMacroActionType atype = (EMacroActionType)Enum.Parse(typeof(EMacroActionType), type, true);
				// An update keeps the action's order and enabled state. A new action goes last
				// among its macro's actions and starts enabled.
				int order = old != null ? old.Order : BaseRecord.GetNextOrder(new List<IAction>(mServerManager.ActionsList.Filter(a => a.MacroID == macroId)));
				action = ActionsFactory.CreateAction(atype, id == NEW_ID ? BaseRecord.GetNextID(mServerManager.ActionsList.GetValuesList()) : id,
					macroId, order, old == null || old.Enabled, command);
			}
			catch (Exception ex)
			{
				mServerManager.LogEx(string.Format("Invalid action [{0}] of type [{1}].", command, type), ex);
				return NEW_ID;
			}
			// An update writes neither order nor enabled, since both carried over from the old
			// action.
			bool stored = old == null
				? ExecSql("INSERT INTO [tblAction] ([actID], [aname], [macroID], [aorder], [enabled], [atype], [command]) VALUES (?, ?, ?, ?, ?, ?, ?);",
					action.ID, SafeName(action), macroId, action.Order, action.Enabled, type, command)
				: ExecSql("UPDATE [tblAction] SET [aname]=?, [macroID]=?, [atype]=?, [command]=? WHERE [actID]=?;", SafeName(action), macroId, type, command, id);
			if (!stored)
				return NEW_ID;
			// The indexer adds a new action or replaces the old object under the same id.
			lock (mServerManager.ActionsList)
				mServerManager.ActionsList[action.ID] = action;
			mServerManager._notifyClients(old == null ? AuServerEventReason.INSERT_ACTION : AuServerEventReason.CHANGE_ACTION, action.ToXml());
			return action.ID;
		}

		/// <summary>
		/// Enables or disables the listed actions of a macro; a non-empty ordering also reorders
		/// them.
		/// </summary>
		public static bool SaveActionOrder(int macroId, string ids, string enab, string ordering)
		{
			List<int> idList = ParseIds(ids);
			string[] flags = (enab ?? string.Empty).Split(',', '|', ';');
			for (int i = 0; i < idList.Count; i++)
			{
				IAction action = mServerManager.ActionsList[idList[i]];
				bool on = GetFlag(flags, i);
				if (action == null || action.MacroID != macroId || !ExecSql("UPDATE [tblAction] SET [enabled]=? WHERE [actID]=?;", on, action.ID))
					return false;
				action.Enabled = on;
			}
			List<int> order = ParseIds(ordering);
			for (int i = 0; i < order.Count; i++)
			{
				IAction action = mServerManager.ActionsList[order[i]];
				if (action == null || action.MacroID != macroId || !ExecSql("UPDATE [tblAction] SET [aorder]=? WHERE [actID]=?;", i, action.ID))
					return false;
				action.Order = i;
			}
			mServerManager._notifyClients(AuServerEventReason.CHANGE_BULK);
			return true;
		}

		public static int DeleteAction(int id)
		{
			IAction action = mServerManager.ActionsList[id];
			if (action == null)
			{
				LogMissing("action", id);
				return NEW_ID;
			}
			if (!ExecSql("DELETE FROM [tblAction] WHERE [actID]=?;", id))
				return NEW_ID;
			lock (mServerManager.ActionsList)
				mServerManager.ActionsList.Remove(id);
			mServerManager._notifyClients(AuServerEventReason.DELETE_ACTION, action.ToXml());
			return id;
		}

		#endregion

		#region Commands

		public static int SaveCommand(int id, string name, char ofType, string typeName, string code)
		{
			ICommand old = null;
			if (id != NEW_ID && (old = mServerManager.CommandsList[id]) == null)
			{
				LogMissing("command", id);
				return NEW_ID;
			}
			CommandRecord cmd;
			try
			{
				// A new command's order is one past the highest: orders 0, 2 and 5 give 6, and an
				// empty list gives 0.
				int order = 0;
				if (old != null)
					order = old.Order;
				else
					foreach (ICommand c in mServerManager.CommandsList.Values)
						order = Math.Max(order, c.Order + 1);
				// The type char is cast straight to ECmdRecType, and it is stored as a one-char
				// string in cmd_is.
				cmd = new CommandRecord(id == NEW_ID ? CommandRecord.NextID : id, name, code, (ECmdRecType)ofType, typeName, order);
				cmd.Code = code;
			}
			catch (Exception ex)
			{
				mServerManager.LogEx(string.Format("Invalid command [{0}] of type [{1}] {2}.", name, ofType, typeName), ex);
				return NEW_ID;
			}
			bool stored = old == null
				? ExecSql("INSERT INTO [tblCommand] ([cmd_id], [cmd_name], [cmd_code], [cmd_trigger], [cmd_order], [cmd_is]) VALUES (?, ?, ?, ?, ?, ?);",
					cmd.ID, name, cmd.Code, typeName, cmd.Order, ofType.ToString())
				: ExecSql("UPDATE [tblCommand] SET [cmd_name]=?, [cmd_code]=?, [cmd_trigger]=?, [cmd_is]=? WHERE [cmd_id]=?;", name, cmd.Code, typeName, ofType.ToString(), id);
			if (!stored)
				return NEW_ID;
			lock (mServerManager.CommandsList)
				mServerManager.CommandsList[cmd.ID] = cmd;
			mServerManager._notifyClients(old == null ? AuServerEventReason.INSERT_COMMAND : AuServerEventReason.CHANGE_COMMAND, cmd.ToXml());
			return cmd.ID;
		}

		/// <summary>
		/// A command may go only when no IR action, IR-code or external condition uses it.
		/// </summary>
		public static bool IsDeleteCommandAllowed(int cmdId)
		{
			if (!mServerManager.CommandsList.ContainsKey(cmdId))
				return false;
			foreach (IAction a in mServerManager.ActionsList.Values)
				try
				{
					// An action whose CmdId can't be read is passed over.
					if (a is IrActionRecord && ((IrActionRecord)a).CmdId == cmdId)
						return false;
				}
				catch { }
			foreach (ICondition c in mServerManager.ConditionsList.Values)
				if ((c is IrCodeCondition || c is ExternalEventCondition) && c.Condition.Trim() == cmdId.ToString())
					return false;
			return true;
		}

		public static int DeleteCommand(int id)
		{
			if (!IsDeleteCommandAllowed(id))
			{
				mServerManager.LogErr(string.Format("The command (id={0}) can't be deleted: it does not exist or an action or condition uses it.", id));
				return NEW_ID;
			}
			if (!ExecSql("DELETE FROM [tblCommand] WHERE [cmd_id]=?;", id))
				return NEW_ID;
			// The command is looked up after its row is gone but before removal, so its XML can go
			// to the clients.
			ICommand cmd = mServerManager.CommandsList[id];
			lock (mServerManager.CommandsList)
				mServerManager.CommandsList.Remove(id);
			mServerManager._notifyClients(AuServerEventReason.DELETE_COMMAND, ((IToXmlStr)cmd).ToXml());
			return id;
		}

		#endregion
	}
}
