/*
 * Opens the server's OLE DB database, builds it from the schema script beside the assembly when
 * its data file is missing, and updates it. It then loads the config groups and items, zones,
 * commands, devices, macros, triggers, conditions and actions into keyed lists in memory. Open
 * must run before those lists are read. Its own connection is handed to disposeConnection at the
 * end, so it may stay in the pool. Later queries borrow connections through getConnection and
 * return them through disposeConnection, which keeps at most _maxPoolSize idle ones on a stack
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.IO;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib.Actions;
using DorsaNia.mServer.Lib.Conditions;
using DorsaNia.mServer.Lib.Db;

namespace DorsaNia.mServer.Lib
{
	/// <summary>
	/// The server's database: opens the file named by mAuServer.ConnectionString (created from the
	/// schema file shipped with the server when missing), keeps a pool of open connections and holds
	/// the records loaded from it.
	/// </summary>
	public class DbManager : IDisposable
	{
		private const string SCHEMA_FILE = "mHome.schema.sql";
		private readonly string _connectionString;
		/// <summary>
		/// Upper bound on idle connections kept in _pool. It is 1 when the setting is missing or
		/// not a number; 0 or less makes disposeConnection close every returned connection.
		/// </summary>
		private int _maxPoolSize;
		/// <summary>
		/// Idle open connections, handed out newest first; every access is made under lock (_pool).
		/// </summary>
		private readonly Stack<OleDbConnection> _pool = new Stack<OleDbConnection>();

		/// <summary>
		/// Each list is keyed by the ID of its record and is filled by LoadLists during Open.
		/// </summary>
		internal readonly mSortedList<int, ICommand> CommandsList = new mSortedList<int, ICommand>("Commands");
		internal readonly mSortedList<int, IAction> ActionsList = new mSortedList<int, IAction>("Actions");
		internal readonly mSortedList<int, AbstractDevice> DevicesList = new mSortedList<int, AbstractDevice>("Devices");
		internal readonly mSortedList<int, MacroRecord> MacrosList = new mSortedList<int, MacroRecord>("Macros");
		internal readonly mSortedList<int, ITrigger> TriggersList = new mSortedList<int, ITrigger>("Triggers");
		internal readonly mSortedList<int, ICondition> ConditionsList = new mSortedList<int, ICondition>("Conditions");
		internal readonly mSortedList<int, ZoneRecord> ZonesList = new mSortedList<int, ZoneRecord>("Zones");
		internal readonly mSortedList<int, ConfigGroupRecord> ConfigGroups = new mSortedList<int, ConfigGroupRecord>("ConfigGroups");
		/// <summary>
		/// Config items are keyed by their FullKey string, not by cfg_id.
		/// </summary>
		internal readonly mSortedList<string, IConfigItem> ConfigList = new mSortedList<string, IConfigItem>("ConfigItems");

		public DbManager()
		{
			_connectionString = ConfigurationManager.AppSettings["mAuServer.ConnectionString"];
			if (!int.TryParse(ConfigurationManager.AppSettings["mAuServer.MaxDbPoolSize"], out _maxPoolSize))
				_maxPoolSize = 1;
		}

		/// <summary>
		/// Creates the database when its file does not exist, brings it up to date (DbUpdater), then
		/// loads the users and every list. Devices are built through the adapters and known modules,
		/// so the definitions file must be read before this runs.
		/// </summary>
		public void Open()
		{
			OleDbConnection oc = new OleDbConnection(_connectionString);
			// DataSource is the file path taken from the connection string. The database counts as
			// new only when that file is absent, and its folder is created before the connection
			// opens.
			bool isNew = !File.Exists(oc.DataSource);
			if (isNew)
				Directory.CreateDirectory(Path.GetDirectoryName(oc.DataSource));
			oc.Open();
			try
			{
				if (isNew)
				{
					mServerManager.Log("Creating the database " + oc.DataSource);
					// The script is looked up next to the DbManager assembly, not in the working
					// directory. The whole file goes in as a single statement inside one
					// transaction, so a failure rolls it all back and Open throws.
					string schemaFile = Path.Combine(Path.GetDirectoryName(typeof(DbManager).Assembly.Location), SCHEMA_FILE);
					if (!execNonQuery(oc, File.ReadAllText(schemaFile)))
						throw new AuServerException(AuServerError.FAIL_DBUPDATE, "Failed to create the database " + oc.DataSource);
				}
				// The schema must be current before UserAccount and LoadLists read its tables.
				DbUpdater.CheckDbUpdates(oc);
				UserAccount.LoadUsers(oc);
				LoadLists(oc);
			}
			finally
			{
				// The connection is offered to the pool instead of being closed, so the first
				// query after Open can reuse it.
				disposeConnection(oc);
			}
		}

		#region Queries
		/// <summary>
		/// Borrows a connection for the statements and gives it back even when one of them throws.
		/// </summary>
		internal bool execNonQuery(params string[] sqlStrings)
		{
			OleDbConnection oc = getConnection();
			try
			{
				return execNonQuery(oc, sqlStrings);
			}
			finally
			{
				disposeConnection(oc);
			}
		}

		/// <summary>
		/// Runs the statements in one transaction: all of them are kept, or none.
		/// </summary>
		internal bool execNonQuery(OleDbConnection oc, params string[] sqlStrings)
		{
			// The empty command text is replaced statement by statement in the three-argument
			// overload.
			using (OleDbCommand oa = new OleDbCommand(string.Empty, oc))
			{
				// OleDb requires a command on a connection with a pending local transaction to
				// carry that transaction, or ExecuteNonQuery throws.
				oa.Transaction = oc.BeginTransaction();
				if (!execNonQuery(oa, null, sqlStrings))
				{
					// Example: with statements A, B and C where B fails, C never runs and A is
					// undone here.
					oa.Transaction.Rollback();
					return false;
				}
				oa.Transaction.Commit();
				return true;
			}
		}

		/// <summary>
		/// Runs the statements on the caller's command (and its transaction); stops at the first
		/// failure, which is logged.
		/// </summary>
		internal bool execNonQuery(OleDbCommand oa, OleDbDataAdapter a, params string[] sqlStrings)
		{
			// An empty array runs nothing and returns true.
			foreach (string sql in sqlStrings)
			{
				try
				{
					oa.CommandText = sql;
					oa.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					mServerManager.LogEx("Error executing query: " + sql, ex);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// An open connection from the pool, or a new one.
		/// </summary>
		internal OleDbConnection getConnection()
		{
			// The lock covers only the pop; a new connection is created and opened outside it.
			lock (_pool)
				if (_pool.Count > 0)
					return _pool.Pop();
			OleDbConnection oc = new OleDbConnection(_connectionString);
			oc.Open();
			return oc;
		}

		/// <summary>
		/// Puts the connection back into the pool, or closes it when the pool holds mAuServer.MaxDbPoolSize.
		/// </summary>
		internal void disposeConnection(OleDbConnection oc)
		{
			// Example: with MaxDbPoolSize 2 and two idle connections, a third returned connection
			// is disposed instead of pushed.
			lock (_pool)
				if (_pool.Count < _maxPoolSize)
				{
					_pool.Push(oc);
					return;
				}
			oc.Dispose();
		}

		/// <summary>
		/// Only idle connections are closed; connections borrowed at this moment are not in the
		/// stack.
		/// </summary>
		public void Dispose()
		{
			lock (_pool)
				while (_pool.Count > 0)
					_pool.Pop().Dispose();
		}
		#endregion

		#region Loading
		/// <summary>
		/// Fill leaves an already open connection open. The rows of the first result table are
		/// returned.
		/// </summary>
		private static DataRowCollection Select(OleDbConnection oc, string sql)
		{
			DataSet ds = new DataSet();
			using (OleDbDataAdapter a = new OleDbDataAdapter(new OleDbCommand(sql, oc)))
				a.Fill(ds);
			return ds.Tables[0].Rows;
		}

		/// <summary>
		/// Database NULL gives 0 and false. Any other value goes through Convert, which throws on
		/// text that is not a number, so the row's catch logs it and skips the row.
		/// </summary>
		private static int ToInt(object o) { return o is DBNull ? 0 : Convert.ToInt32(o); }
		private static bool ToBool(object o) { return !(o is DBNull) && Convert.ToBoolean(o); }

		/// <summary>
		/// Loads the lists in the order their records look each other up: macros before triggers,
		/// triggers before conditions, devices and macros before actions. A bad row is logged and skipped.
		/// </summary>
		private void LoadLists(OleDbConnection oc)
		{
			// Each row has its own try, so a row that throws is logged and skipped while the rest
			// still load.
			foreach (DataRow row in Select(oc, "SELECT * FROM [tblCfgGrp] ORDER BY [sort_order];"))
				try
				{
					ConfigGroupRecord g = new ConfigGroupRecord(ToInt(row["grp_id"]), ToInt(row["sort_order"]), ToBool(row["visible"]),
						row["grp_title"].ToString(), row["grp_description"].ToString());
					ConfigGroups.Add(g.ID, g);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			foreach (DataRow row in Select(oc, "SELECT * FROM [tblCfgItem] ORDER BY [grp_id], [sort_order];"))
				try
				{
					ConfigItemRecord ci = new ConfigItemRecord(ToInt(row["cfg_id"]));
					ci.grp_id = ToInt(row["grp_id"]);
					ci.Order = ToInt(row["sort_order"]);
					// Access and type are stored as the first character of their text column, cast
					// to the enum. Empty text or NULL (whose ToString is empty) throws
					// IndexOutOfRangeException, and the item is skipped.
					ci.cfg_access = (ECfgItemAccess)row["cfg_access"].ToString()[0];
					ci.cfg_type = (ECfgItemType)row["cfg_type"].ToString()[0];
					ci.cfg_title = row["cfg_title"].ToString();
					ci.cfg_key = row["cfg_key"].ToString();
					ci.cfg_value = row["cfg_value"].ToString();
					ci.cfg_description = row["cfg_description"].ToString();
					ci.select_list = row["select_list"].ToString();
					ConfigList.Add(ci.FullKey, ci);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			foreach (DataRow row in Select(oc, "SELECT * FROM [tblZone] ORDER BY [zorder];"))
				try
				{
					ZoneRecord z = new ZoneRecord(ToInt(row["zoneID"]), row["zname"].ToString(), ToInt(row["zorder"]));
					ZonesList.Add(z.ID, z);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			foreach (DataRow row in Select(oc, "SELECT * FROM [tblCommand] ORDER BY [cmd_order];"))
				try
				{
					// The command kind is likewise the first character of cmd_is, cast to
					// ECmdRecType.
					CommandRecord c = new CommandRecord(ToInt(row["cmd_id"]), row["cmd_name"].ToString(), row["cmd_code"].ToString(),
						(ECmdRecType)row["cmd_is"].ToString()[0], row["cmd_trigger"].ToString(), ToInt(row["cmd_order"]));
					CommandsList.Add(c.ID, c);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			foreach (DataRow row in Select(oc, "SELECT * FROM [tblDevice] ORDER BY [zone], [dorder];"))
				try
				{
					// The device object is made from the adapter and module names, so these must
					// already be known. A null result fails on the next line and ends in the catch
					// like any other bad row.
					AbstractDevice d = mServerManager._createDeviceForModule(row["adapter"].ToString(), row["module"].ToString());
					d.ID = ToInt(row["deviceID"]);
					d.Name = row["dname"].ToString();
					d.Address = row["address"].ToString();
					d.ImageUrl = row["image"].ToString();
					d.ZoneID = ToInt(row["zone"]);
					d.Order = ToInt(row["dorder"]);
					d.NotifyFlags = ToInt(row["notify_flags"]);
					d.Visible = ToBool(row["visible"]);
					d.Options = row["options"].ToString();
					DevicesList.Add(d.ID, d);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			foreach (DataRow row in Select(oc, "SELECT * FROM [tblMacro] ORDER BY [morder];"))
				try
				{
					MacroRecord m = new MacroRecord(ToInt(row["macroID"]), ToInt(row["zone"]), row["mname"].ToString(), row["image"].ToString(),
						ToBool(row["manual"]), ToBool(row["enabled"]), ToInt(row["morder"]));
					MacrosList.Add(m.ID, m);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			// built-in triggers that start macros run by hand or by a macro action
			TriggersList.Add(SrvUtil.DEFAULT_MANUAL_TRIGGER, new TriggerRecord(SrvUtil.DEFAULT_MANUAL_TRIGGER, "Manual", -999999, 0, true));
			TriggersList.Add(SrvUtil.DEFAULT_MACROACTION_TRIGGER, new TriggerRecord(SrvUtil.DEFAULT_MACROACTION_TRIGGER, "Macro action", -999999, 0, true));
			// Both built-in triggers use macro ID -999999 and are enabled. They are added before
			// the table's rows.
			foreach (DataRow row in Select(oc, "SELECT * FROM [tblTrigger] ORDER BY [macroID], [torder];"))
				try
				{
					TriggerRecord t = new TriggerRecord(ToInt(row["trigID"]), row["tname"].ToString(), ToInt(row["macroID"]), ToInt(row["torder"]), ToBool(row["enabled"]));
					TriggersList.Add(t.ID, t);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			foreach (DataRow row in Select(oc, "SELECT * FROM [tblCondition] ORDER BY [condID];"))
				try
				{
					// ConditionsFactory picks the condition class from the ctype text.
					ICondition c = ConditionsFactory.CreateCondition(row["ctype"].ToString(), ToInt(row["condID"]), ToInt(row["trigID"]), row["condition"].ToString());
					ConditionsList.Add(c.ID, c);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			foreach (DataRow row in Select(oc, "SELECT * FROM [tblAction] ORDER BY [macroID], [aorder];"))
				try
				{
					// The action type name is matched in any letter case; an unknown name throws
					// ArgumentException and the row is skipped.
					EMacroActionType atype = (EMacroActionType)Enum.Parse(typeof(EMacroActionType), row["atype"].ToString(), true);
					IAction a = ActionsFactory.CreateAction(atype, ToInt(row["actID"]), ToInt(row["macroID"]), ToInt(row["aorder"]), ToBool(row["enabled"]), row["command"].ToString());
					ActionsList.Add(a.ID, a);
				}
				catch (Exception ex) { mServerManager.LogEx(ex); }

			// TriggersList.Count - 2 leaves out the two built-in triggers. Each count covers only
			// the rows that loaded.
			mServerManager.Log(string.Format("Loaded {0} zones, {1} devices, {2} macros, {3} triggers, {4} conditions, {5} actions, {6} commands.",
				ZonesList.Count, DevicesList.Count, MacrosList.Count, TriggersList.Count - 2, ConditionsList.Count, ActionsList.Count, CommandsList.Count));
		}
		#endregion
	}
}
