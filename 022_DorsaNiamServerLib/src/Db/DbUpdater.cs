using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;


namespace DorsaNia.mServer.Lib.Db
{


    /// <summary>
    /// Updates a *.mdb mControl database, see: CheckDbUpdates()
    /// </summary>
    internal class DbUpdater
    {
        /// <summary>
        /// Values are the indexes into dbVersionsList and set the order in which steps run. New
        /// versions go before MAX_VERSION, with a matching list entry and a newBulkUpdates step.
        /// </summary>
        private enum EDbVer
        {
            VerUnknown = -1,
            v1_00 = 0,
            v1_1x,
            v1_2x,
            v1_3x,
            v1_4x,
            v1_5x,
            v1_6x,
            v1_7x,
            v1_72,
            v2_00,
            v2_01,
            MAX_VERSION
        }

        /// <summary>
        /// Bit values match the masks used by the 1.3x conversion of triggerTime (4) and
        /// triggerDevice (2). Bit 1, the manual trigger, has no member here, so it produces no
        /// trigger row during the 1.5x conversion.
        /// </summary>
        private enum EMacroTriggerSource : uint
        {
            DEVICE = 2u,
            TIMER = 4u,
            SUNRISE = 8u,
            SUNSET = 16u
        }
        
        /// <summary>
        /// Shared state read by the PerformNonSqlUpdates_* methods to skip work already present.
        /// UpdateDbVersion advances it after each step, so a later step sees the version from
        /// before its own step started.
        /// </summary>
        private static EDbVer _currentDbVer = EDbVer.VerUnknown;

        /// <summary>
        /// Parallel to EDbVer: entry n is the stored version string for enum value n, and entries
        /// must stay in ascending order for ObtainDbVer's scan to work.
        /// </summary>
        private static readonly Version[] dbVersionsList = 
        {
            new Version(1, 0, 0), // v1.00
            new Version(1, 10, 0), // v1.10
            new Version(1, 20, 0), // v1.20
            new Version(1, 30, 0), // v1.30
            new Version(1, 31, 1), // v1.31
            new Version(1, 50, 0), // v1.50
            new Version(1, 60, 0), // v1.60
            new Version(1, 70, 1), // v1.70.1
            new Version(1, 70, 2), // v1.70.2
            new Version(2, 0, 0), // v2.00.0
            new Version(2, 0, 1)  // v2.00.1
        };

        /// <summary>
        /// Returns dotted version string - representation for enum EDbVer member
        /// </summary>
        /// <param name="ver">EDbVer member</param>
        /// <returns>Dotted version string for EDbVer</returns>
        private static string GetVersionString(EDbVer ver)
        {
            // Indexes the list with the enum value, so dbVersionsList must keep one entry per
            // EDbVer member from v1_00 up to v2_01, in the same order. Passing VerUnknown or
            // MAX_VERSION would index out of range.
            return dbVersionsList[(int)ver].ToString(3);
        }

        /// <summary>
        /// Doubles single quotes so that a value can be placed inside a quoted SQL text literal
        /// </summary>
        /// <param name="value">Text value</param>
        /// <returns>Escaped text value</returns>
        private static string SqlEscape(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// For DB version 1.0 no version field is present. Obtaining DB version is
        /// required to figure out how much work needs to be done to upgrade the DB
        /// series of table alterations.
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        /// <returns>The currently determined database version</returns>
        private static EDbVer ObtainDbVer(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a, out string strVerInDb)
        {
            // Any failure counts as the oldest layout, including a missing tblCfgItem table, no
            // DB_VERSION row (Rows[0] throws) and an unparsable string. v1_00 then means every
            // upgrade step runs.
            try
            {
                oa.CommandText = "SELECT [cfg_value] FROM [tblCfgItem] WHERE [grp_id]=1 AND [cfg_key]='DB_VERSION';";
                a.SelectCommand = oa;
                DataSet ds = new DataSet();
                a.Fill(ds);
                strVerInDb = ds.Tables[0].Rows[0]["cfg_value"].ToString();
                Version v = new Version(strVerInDb);
                // Walks the known versions from oldest to newest and stops at the first one that
                // is not older than the stored value. An exact match returns that entry; a stored
                // value between two entries maps to the older one. For example, a stored 1.40.0 is
                // below 1.50.0, so it yields v1_4x (1.31.1), and 1.70.5 yields v1_72.
                for (EDbVer i = EDbVer.v1_00; i < EDbVer.MAX_VERSION; i++)
                {
                    int result = dbVersionsList[(int)i].CompareTo(v);
                    if (result == 0)
                        return i;
                    if (result >= 0)
                    {
                        // Inside the loop i is always below MAX_VERSION, so this test never holds,
                        // and a positive comparison always returns i-1. If the stored value is
                        // below 1.0.0, the result is VerUnknown, which sorts below every step, so
                        // every step would run.
                        if (i == EDbVer.MAX_VERSION)
                            break;
                        else
                            return i-1;
                    }
                }
                // Reached only when the stored version is newer than every known entry. The caller
                // logs an error, and because MAX_VERSION is not below any step, no step runs.
                return EDbVer.MAX_VERSION;
            }
            catch
            {
                strVerInDb = string.Empty;
                return EDbVer.v1_00;
            }
        }

        /// <summary>
        /// Generic database updater, which is able to upgrade a database structure by
        /// applying various updates (from a predefined collection of updates).
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        /// <param name="queries">An collection of objects (either strings containing ALTER query string 
        /// or database field construction string), which when supplied as the last parameter makes this method atomic</param>
        private static void PerformSqlUpdates(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a, object[] queries)
        {
            // The items run in order, and the first failure is logged with its query and then
            // rethrown. Earlier items are undone only if the caller's transaction is rolled back.
            foreach (object obj in queries)
            {
                try
                {
                    if (obj is string)
                    {
                        oa.CommandText = obj.ToString();
                        oa.ExecuteNonQuery();
                    }
                    else if (obj is DbNewField)
                    {
                        DbNewField updt = (DbNewField)obj;
                        // Adding a column is skipped when the column already exists, so a step
                        // that is rerun does not fail. In that case the default fill is skipped
                        // too, and existing values are kept.
                        if (FieldExists(oc, oa, a, updt.FieldName, updt.TableName))
                            continue;
                        oa.CommandText = updt.GetAlterString();
                        oa.ExecuteNonQuery();
                        // An empty DefaultStr leaves the new column NULL. Otherwise the value is
                        // placed into the UPDATE as raw SQL, so text defaults must carry their own
                        // quotes ('+00'), while "[macroID]" copies the value from another column.
                        if (!string.IsNullOrEmpty(updt.DefaultStr))
                        {
                            oa.CommandText = updt.GetUpdateString();
                            oa.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogDbUpdateError(ex, oa.CommandText);
                    throw;
                }
            }
        }

        /// <summary>
        /// Performs any database updated, which cannot be handled simply by ALTER SQL statement.
        /// In essence this method is a historical generic Device and Macro record by data transformation routine to handle
        /// different versions of the database (in-between 1.3x, 1.4x and 1.5x versions)
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        private static void PerformNonSqlUpdates_1_3x(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a)
        {
	        // fix to v1.30 --> table: Macro, action unsafe
	        if (_currentDbVer < EDbVer.v1_3x)
	        {
		        try
		        { 
			        // For each macro, picks the lowest deviceID among devices whose address equals
			        // Macro.device, and stores that deviceID in Macro.device. Macros with no
			        // matching device are left as they are.
			        oa.CommandText = "SELECT macroID, Min(deviceID) as newId FROM Macro INNER JOIN Device ON Macro.device = Device.address GROUP BY macroID";
			        a.SelectCommand = oa;
			        DataSet ds = new DataSet();
			        a.Fill(ds);
			        List<string> macros = new List<string>(ds.Tables[0].Rows.Count);
			        List<string> devices = new List<string>(ds.Tables[0].Rows.Count);
			        foreach (DataRow row in ds.Tables[0].Rows)
                                if (row["macroID"].ToString().Length > 0)
                        	{
	                                macros.Add(row["macroID"].ToString());
                                devices.Add(row["newId"].ToString());
                        	}
			        string sqlUp = "UPDATE [Macro] SET device='{0}' where macroID={1}";
			        for (int i=0; i < macros.Count; i++)
			        {
				        oa.CommandText = string.Format(sqlUp, devices[i], macros[i]);
				        oa.ExecuteNonQuery();
			        }
                    // The merge runs only while the old flag columns still exist. Manual=1,
                    // device=2 and time=4 are added into one mask; for example, time and manual
                    // together give 5.
                    if (FieldExists(oc, oa, a, "triggerManual", "Macro"))
                    {
				        oa.CommandText = "UPDATE [Macro] SET [triggers]=(IIF([triggerTime],4,0) + IIF([triggerDevice],2,0) + IIF([triggerManual],1,0));";
				        oa.ExecuteNonQuery();
				        // The columns are dropped only after their values have been copied into
				        // [triggers].
				        oa.CommandText = "ALTER TABLE [Macro] DROP COLUMN [triggerTime], [triggerDevice], [triggerManual];";
				        oa.ExecuteNonQuery();
                    }
		        }
		        catch (Exception ex)
		        { 
			        LogDbUpdateError(ex, oa.CommandText);
			        throw;
		        }
        	}
        }

        /// <summary>
        /// Performs any database updated, which cannot be handled simply by ALTER SQL statement.
        /// In essence this method is a historical generic Device record by data transformation routine to handle
        /// different versions of the database (in-between 1.3x, 1.4x and 1.5x versions)
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        private static void PerformNonSqlUpdates_1_4x(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a)
        {
            // fix to v1.4x --> table: Device, add dim/username, password, anonymous_access
            if (_currentDbVer < EDbVer.v1_4x)
            {
                try
                {
                    oa.CommandText = "SELECT * FROM [Device];";
                    a.SelectCommand = oa;
                    DataSet ds = new DataSet();
                    a.Fill(ds);
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // fill defaults
                        if (row["protocol"].ToString().Equals("X10") || row["protocol"].ToString().Equals("INSTEON"))
                        {
                            // The dim_by value becomes the first of three pipe-separated option
                            // fields, for example 25 gives "25|100|0.1". This needs the dim_by
                            // column from the 1.2x step.
                            oa.CommandText = string.Format("UPDATE [Device] SET [options]='{0}|100|0.1' WHERE [deviceID]={1}", row["dim_by"], row["deviceID"]);
                            oa.ExecuteNonQuery();
                        }
                        else if (row["module"].ToString().StartsWith("DLINK"))
                        {
                            oa.CommandText = string.Format("UPDATE [Device] SET [options]=? WHERE [deviceID]={0}", row["deviceID"]);
                            // The D-Link credentials are packed into options as
                            // user|password|anonymous. A parameter is used here because the
                            // password can hold any text. The cast needs anonymous_access to be
                            // non-null.
                            oa.Parameters.AddWithValue("@options", string.Format("{0}|{1}|{2}", row["username"], row["password"], ApiUtil.BoolToStr((bool)row["anonymous_access"])));
                            try
                            {
                                oa.ExecuteNonQuery();
                            }
                            finally
                            {
                                // Parameters are cleared because the same command object is reused
                                // by later queries that do not use parameters.
                                oa.Parameters.Clear();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogDbUpdateError(ex, oa.CommandText);
                    throw;
                }
            }
        }

        /// <summary>
        /// Performs any database updated, which cannot be handled simply by ALTER SQL statement.
        /// In essence this method is a historical generic Macro and Actions record by data transformation routine
        /// to handle different versions of the database (in-between 1.4x and 1.5x versions)
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        private static void PerformNonSqlUpdates_1_5x(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a)
        {
            // fix to v1.5x --> table: Macro -> tblTrigger, Actions -> tblAction
            if (_currentDbVer < EDbVer.v1_5x)
            {
                try
                {
                    // Triggers are converted before the old Macro columns are dropped by the
                    // dbUpdates_1_5y step that runs afterwards.
                    UpdatesForVer_1_5x_Triggers(oc, oa, a);
                    UpdatesForVer_1_5x_Actions(oc, oa, a);
                }
                catch (Exception ex)
                {
                    LogDbUpdateError(ex, oa.CommandText);
                    throw;
                }
            }
        }

        /// <summary>
        /// Converts triggers from combined from to separate table
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        private static void UpdatesForVer_1_5x_Triggers(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a)
        {
            oa.CommandText = "SELECT * FROM [Macro] ORDER BY [macroID]";
            a.SelectCommand = oa;
            DataSet ds = new DataSet();
            a.Fill(ds);
            // Trigger IDs are numbered from 0 across all macros in macroID order, so they stay
            // unique for the tblTrigger primary key. The torder value restarts at 0 for each
            // macro.
            int trigid = 0;
            const string triggerNameFormat = "{0} - Trigger {1}";
            const string triggerInsertSql = "INSERT INTO [tblTrigger] ([trigID], [tname], [macroID], [torder], [enabled], [ttype], [condition]) VALUES({0}, '{1}', {2}, {3}, TRUE, '{4}', '{5}');";
            StringBuilder sb = new StringBuilder();
            int trigrder;

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string macroid = row["macroID"].ToString();
                if (macroid.Length == 0)
                    continue;
                trigrder = 0;
                // This cast needs triggers to be a non-null integer. The 1.3x column default of 0
                // gives no triggers.
                EMacroTriggerSource trigSource = (EMacroTriggerSource)(int)row["triggers"];
                string macroName = row["mname"].ToString();
                if ((trigSource & EMacroTriggerSource.DEVICE) != 0)
                {
                    sb.Length = 0;
                    sb.AppendFormat("{0}|{1}",
                                    row["device"].ToString(),
                                    ((int)row["command"] == 1) ? "ON" : "OFF");
                    oa.CommandText = string.Format(triggerInsertSql, trigid, 
                                                   SqlEscape(string.Format(triggerNameFormat, macroName, trigrder)), 
                                                   macroid, trigrder, ((ETrigConditionType)ETrigConditionType.DEVICECHANGE).ToString(), SqlEscape(sb.ToString()));
                    oa.ExecuteNonQuery();
                    trigid++;
                    trigrder++;
                }
                if ((trigSource & EMacroTriggerSource.TIMER) != 0)
                {
                    // make sure there are 7 chars for binary digits, specifying WEEK DAYS specifier
                    string strDays = row["days"].ToString();
                    // The day mask is padded on the right with '0' to 7 characters; for example
                    // "11" becomes "1100000".
                    if (strDays.Length < 7) strDays += new string('0', 7 - strDays.Length);
                    sb.Remove(0, sb.Length);
                    sb.AppendFormat("{0}|{1}",
                                    strDays, // for 7 day condition check
                                    row["time"].ToString());                    
                    oa.CommandText = string.Format(triggerInsertSql, trigid, 
                                                   SqlEscape(string.Format(triggerNameFormat, macroName, trigrder)), 
                                                   macroid, trigrder, ((ETrigConditionType)ETrigConditionType.TIMEOFDAY).ToString(), SqlEscape(sb.ToString()));
                    oa.ExecuteNonQuery();
                    trigid++;
                    trigrder++;
                }
                // The SUNRISE bit produces a SUNSET condition that uses sunset_tofs, and the
                // SUNSET bit below does the opposite. Any change has to keep the data that is
                // already stored consistent with this mapping.
                if ((trigSource & EMacroTriggerSource.SUNRISE) != 0)
                {
                    sb.Remove(0, sb.Length);
                    sb.AppendFormat("{0}|{1}",
                                    row["days"].ToString(),
                                    row["sunset_tofs"].ToString());
                    oa.CommandText = string.Format(triggerInsertSql, trigid, 
                                                   SqlEscape(string.Format(triggerNameFormat, macroName, trigrder)), 
                                                   macroid, trigrder, ((ETrigConditionType)ETrigConditionType.SUNSET).ToString(), SqlEscape(sb.ToString()));
                    oa.ExecuteNonQuery();
                    trigid++;
                    trigrder++;
                }
                if ((trigSource & EMacroTriggerSource.SUNSET) != 0)
                {
                    sb.Remove(0, sb.Length);
                    sb.AppendFormat("{0}|{1}",
                                    row["days"].ToString(),
                                    row["sunrise_tofs"].ToString());
                    oa.CommandText = string.Format(triggerInsertSql, trigid, 
                                               SqlEscape(string.Format(triggerNameFormat, macroName, trigrder)), 
                                               macroid, trigrder, ((ETrigConditionType)ETrigConditionType.SUNRISE).ToString(), SqlEscape(sb.ToString()));
                    oa.ExecuteNonQuery();
                    trigid++;
                    trigrder++;
                }
            }
        }

        /// <summary>
        /// Converts actions from combined from to separate table
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        private static void UpdatesForVer_1_5x_Actions(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a)
        {
            using (DataSet ds = new DataSet())
            {
                oa.CommandText = "SELECT * FROM [Actions] ORDER BY [actionID];";
                a.SelectCommand = oa;
                a.Fill(ds);
                StringBuilder sb = new StringBuilder();
                const string actionInsertSql = "INSERT INTO [tblAction] ([actID], [aname], [macroID], [aorder], [enabled], [atype], [command]) VALUES({0}, '{1}', {2}, {3}, {4}, '{5}', '{6}');";
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    string strMacroId = row["macroID"].ToString();
                    if (strMacroId.Length == 0)
                        continue;
                    sb.Remove(0, sb.Length);
                    string strType = row["atype"].ToString().ToUpper();
                    string strActionType;
                    if (string.Compare(strType, "DELAY") == 0)
                    {
                        strActionType = ((EMacroActionType)EMacroActionType.DELAY).ToString();
                        // A delay is stored as "delay|0".
                        sb.AppendFormat("{0}|{1}", row["delay"].ToString(), 0);
                    }
                    else if (string.Compare(strType, "DEVICE") == 0)
                    {
                        strActionType = ((EMacroActionType)EMacroActionType.DEVICE).ToString();
                        sb.AppendFormat("{0}|{1}", row["deviceID"].ToString(), row["command"].ToString());
                    }
                    else if (string.Compare(strType, "IR") == 0)
                    {
                        strActionType = ((EMacroActionType)EMacroActionType.IR).ToString();
                        // An IR action gets a repeat count of 1, as in "device|command|1".
                        sb.AppendFormat("{0}|{1}|{2}", row["deviceID"].ToString(), row["command"].ToString(), 1/*REPEAT_TIMES*/);
                    }
                    else 
                        continue;

                    // The actions keep their old actionID as actID. The cast needs enabled to be a
                    // non-null integer.
                    if (sb.Length > 0)
                    {
                        oa.CommandText = string.Format(actionInsertSql, row["actionID"].ToString(), SqlEscape(row["aname"].ToString()),
                                                       row["macroID"].ToString(), row["aorder"].ToString(), ((int)row["enabled"] == 0) ? "FALSE" : "TRUE",
                                                       strActionType, SqlEscape(sb.ToString()));
                        oa.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Performs additional bulk updates
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        private static void PerformNonSqlUpdates_2_x(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a)
        {
            // fix to v2.01 --> table: tblCondition - update conditions  STATUS: GROUP STATUS: MOTION
            if (_currentDbVer < EDbVer.v2_01)
            {
                try
                {
                    UpdatesForVer_2_0x_Conditions(oc, oa, a);
               }
                catch (Exception ex)
                {
                    LogDbUpdateError(ex, oa.CommandText);
                    throw;
                }
            }

        }

        /// <summary>
        /// Just in case, leave the tblConditions table in a condition which can be parsed correctly.
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        private static void UpdatesForVer_2_0x_Conditions(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a)
        {
            using (DataSet ds = new DataSet())
            {
                // Only DEVICECHANGE conditions are rewritten. The second pipe field gets a leading
                // category so it can be split. For example "5|ON" becomes "5|STATUS|ON", and
                // "5|ARMED" becomes "5|ARMING|ARMED".
                oa.CommandText = "SELECT * FROM [tblCondition] where [ctype]='DEVICECHANGE';";
                a.SelectCommand = oa;
                a.Fill(ds);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    string[] items = row["condition"].ToString().Split('|');
                    if (items.Length < 2)
                        continue;

                    if (items[1].StartsWith("ON") ||
                        items[1].StartsWith("OFF") ||
                        items[1].StartsWith("DIM") ||
                        items[1].StartsWith("BRIGHT"))
                        items[1] = "STATUS" + '|' + items[1];
                    else if (items[1].StartsWith("GROUP "))
                    {
                        char[] chItem1 = items[1].ToCharArray();
                        // Only the first space after "GROUP " becomes a pipe; for example "GROUP 3
                        // ON" becomes "GROUP 3|ON". If there is no further space, the field stays
                        // the same but is still written back.
                        for (int i = "GROUP ".Length; i < items[1].Length; i++)
                        {
                            if (chItem1[i] == ' ')
                            {
                                chItem1[i] = '|';
                                break;
                            }
                        }
                        items[1] = new string(chItem1);
                    }
                    else if (items[1].StartsWith("DISARMED") ||
                             items[1].StartsWith("ARMED"))
                        items[1] = "ARMING" + '|' + items[1];
                    else if (items[1].StartsWith("BURGLAR ALARM"))
                        items[1] = "ALARM" + '|' + "BURGLAR";
                    else if (items[1].StartsWith("OTHER ALARM"))
                        items[1] = "ALARM" + '|' + "OTHER";
                    else if (items[1].StartsWith("MOTION"))
                    {
                        char[] chItem1 = items[1].ToCharArray();
                        // The character right after MOTION is turned into a pipe, so "MOTION ON"
                        // becomes "MOTION|ON". A value that is exactly "MOTION" has no such
                        // character and throws, which rolls back the step.
                        chItem1["MOTION".Length] = '|';
                        items[1] = new string(chItem1);
                    }
                    else
                        continue;
                    // The fields are joined with pipes again, and single quotes are doubled before
                    // being placed in the literal.
                    oa.CommandText = string.Format("UPDATE [tblCondition] SET [condition]='{0}' WHERE [condID]={1}", SqlEscape(string.Join("|", items)), row["condID"]);
                    oa.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Stores the new database version and logs the upgrade
        /// </summary>
        private static bool UpdateDbVersion(OleDbCommand oa, OleDbDataAdapter a, EDbVer newVer)
        {
            // Before 1.3x there is no DB_VERSION row to update, so only the in-memory version and
            // the log are changed.
            if (newVer >= EDbVer.v1_3x)
            {
                if (!mServerManager.execNonQuery(oa, a, string.Format("UPDATE [tblCfgItem] SET [cfg_value]='{0}' WHERE [grp_id]=1 AND [cfg_key]='DB_VERSION';", GetVersionString(newVer))))
                    return false;
            }
            // The in-memory version is set after the stored row has been written, so later steps
            // compare against the version that was just reached.
            _currentDbVer = newVer;
            mServerManager.Log("Database has been upgraded to version " + GetVersionString(newVer));
            return true;
        }

        private struct DbNewField
        {
            private string _fieldName;
            private string _tableName;
            private string _fieldTypeAndSize;
            private string _defaultStr;

            public string FieldName { get { return _fieldName; } }
            public string TableName { get { return _tableName; } }
            public string FieldTypeAndSize { get { return _fieldTypeAndSize; } }
            public string DefaultStr { get { return _defaultStr; } }

            public DbNewField(string fname, string tname, string ftype, string defstr)
            {
                _fieldName = fname;
                _tableName = tname;
                _fieldTypeAndSize = ftype;
                _defaultStr = defstr;
            }

            public string GetAlterString()
            {
                return string.Format("ALTER TABLE [{0}] ADD COLUMN [{1}] {2};", _tableName, _fieldName, _fieldTypeAndSize);
            }

            public string GetUpdateString()
            {
                // The default is inserted without quotes. Text literals and column references have
                // to come already formatted as SQL.
                return string.Format("UPDATE [{0}] SET [{1}]={2};", _tableName, _fieldName, _defaultStr);
            }
        }

        private struct DbNewGroup
        {
            public EDbVer dbVer;
            public DbNewField[] newFields;
            public DbNewGroup(EDbVer dbv, DbNewField[] fields)
            {
                this.dbVer = dbv;
                this.newFields = fields;
            }
        }

        private delegate void NonSqlUpdatesDelegate(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a);
        /// <summary>
        /// One upgrade step, run in this order: Before, NonSqlUpdates, After, the version write,
        /// the commit, and then LastNoTrans. Any of these may be null.
        /// </summary>
        private struct SDbUpdates
        {
            public EDbVer dbVer;
            public object[] newQueriesBefore;
            public object[] newQueriesAfter;
            public object[] newQueriesLastNoTrans;
            public NonSqlUpdatesDelegate NonSqlUpdates;

            public SDbUpdates(EDbVer dbv, object[] qBefore, object[] qAfter, object[] qLastNoTrans, NonSqlUpdatesDelegate func)
            {
                dbVer = dbv;
                newQueriesBefore = qBefore;
                newQueriesAfter = qAfter;
                newQueriesLastNoTrans = qLastNoTrans;
                NonSqlUpdates = func;
            }
        }

        private static readonly object[] dbUpdates_1_1x = new object[]
        { 
            new DbNewField("enabled", "Macro", "BIT", "TRUE") // add Macro.enabled
        };

        private static readonly object[] dbUpdates_1_2x = new object[]
        {
            // device table
            new DbNewField("username", "Device", "TEXT(50)", string.Empty), // add Device.username
            new DbNewField("password", "Device", "TEXT(16)", string.Empty), // add Device.password
            new DbNewField("anonymous_access", "Device", "BIT", "TRUE"), // add Device.anonymous_access
            new DbNewField("notify_flags", "Device", "INTEGER", "32767"), // add Device.notify_flags
            new DbNewField("dim_by", "Device", "INTEGER", "25"), // add Device.dim_by
            // macro table
            new DbNewField("morder", "Macro", "INTEGER", "[macroID]"), // add Macro.morder
            // up to this point all database tables had no MemoXX fields supported
            new DbNewField("adptprotocol", "Device", "TEXT(50)", "[protocol]")
        };
        
        private static readonly object[] dbUpdates_1_3x = new object[]
        {
            // members that were previously overlooked
            new DbNewField("visible", "Device", "BIT", "TRUE"), // add Device.visible
            // convert 'triggers' (EMacroTriggerSource) to 'triggers' INTEGER - bit map for trigger types
            new DbNewField("triggers", "Macro", "INTEGER", "0"), // add Macro.triggers
            new DbNewField("sunrise_tofs", "Macro", "TEXT(10)", "'+00'"), // add Macro.sunrise_tofs
            new DbNewField("sunset_tofs", "Macro", "TEXT(10)", "'+00'"), // add Macro.sunset_tofs
            // create and fill 'tblActionCommand'
            "CREATE TABLE tblActionCommand ( " + 
            " cmd_id AUTOINCREMENT NOT NULL, " +
            " cmd_name TEXT(20), " +
            " cmd_code MEMO NOT NULL, " +
            " cmd_trigger INTEGER NOT NULL, " +
            " cmd_order INTEGER NULL, " +
            " PRIMARY KEY (cmd_id));",

            // create 'tblCfgGrp', 'tblCfgItem', populate 'tblCfgGrp' and particular 'tblCfgItem's
            "CREATE TABLE tblCfgGrp ( " +
            " grp_id AUTOINCREMENT NOT NULL, " +
            " sort_order INTEGER NULL, " +
            " visible BIT, " +
            " grp_title TEXT(20) UNIQUE NOT NULL, " +
            " grp_description TEXT(100) NOT NULL, " +
            " PRIMARY KEY (grp_id));",
            "CREATE TABLE tblCfgItem ( " +
            " cfg_id AUTOINCREMENT NOT NULL, " +
            " grp_id INTEGER NOT NULL, " +
            " sort_order INTEGER NULL, " +
            " cfg_access TEXT(1), " +
            " cfg_type TEXT(1), " +
            " cfg_title TEXT(20) NOT NULL, " +
            " cfg_key TEXT(100) NOT NULL, " +
            " cfg_value TEXT(250) NOT NULL, " +
            " cfg_description TEXT(250) NOT NULL, " +
            " select_list TEXT(250) NULL, " +
            " PRIMARY KEY (cfg_id), " +
            " CONSTRAINT grp_id_cfg_key UNIQUE (grp_id, cfg_key));",
            // populate 'tblCfgGrp' 
            "INSERT INTO [tblCfgGrp] VALUES (1, 1, FALSE, 'Module Options', 'Hidden configuration');",
            "INSERT INTO [tblCfgGrp] VALUES (2, 2, FALSE, 'Login Data', 'Control login to mControl(tm)');",
            "INSERT INTO [tblCfgGrp] VALUES (3, 3, TRUE,  'My Details', 'General information about mControl(tm) owner');",
            "INSERT INTO [tblCfgGrp] VALUES (4, 4, TRUE,  'Preferences', 'My mControl(tm) preferences and settings');",
            "INSERT INTO [tblCfgGrp] VALUES (5, 5, TRUE,  'Sun Rise/Set', 'Sunrise/Sunset related settings');",
            "INSERT INTO [tblCfgGrp] VALUES (6, 6, TRUE,  'User Settings', 'User discretionary settings');",
            // populate 'tblCfgItem'
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (1, 1, 'M', 'T', 'Database Ver.', 'DB_VERSION', '1.30.0', 'Current database version', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (2, 1, 'O', 'B', 'Require Login?', 'REQUIRE_LOGIN', 'false', 'User has to supply name/password to use mControl(tm)?', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (2, 2, 'O', 'T', 'Login Name:', 'LOGIN_NAME', '', 'Login name which allows you to login', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (2, 3, 'O', 'T', 'Password:', 'LOGIN_PASS', '', 'Password to allow accessing the application', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 1, 'O', 'T', 'Name:', 'USER_NAME', '', 'Owner name', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 2, 'O', 'T', 'Address:', 'USER_ADDRESS', '', 'Owner address', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 3, 'O', 'T', 'City:', 'USER_CITY', '', 'Owner city', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 4, 'O', 'T', 'State/Province:', 'USER_PROVINCE', '', 'Owner province/state', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 5, 'O', 'T', 'Zip/Postal Code:', 'USER_POSTCODE', '', 'Owner post/zip code', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 6, 'O', 'T', 'Country:', 'USER_COUNTRY', '', 'Owner country', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (4, 1, 'O', 'L', 'Style:', 'UI_STYLESHEET', 'Blue - Static', 'User interface style', 'Blue - Static|Blue - Active');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (4, 2, 'O', 'L', 'Language:', 'UI_LANGUAGE', 'English', 'User interface language', 'English');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (5, 1, 'O', 'T', 'Longitude:', 'LONGITUDE', '-123:10', 'My location longitude (+:East/-:West of Greenwich)', '');",
            "INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (5, 2, 'O', 'T', 'Latitude:', 'LATITUDE', '+49:11', 'My location longitude (+:North, -:South of equator)', '');"
        };

        private static readonly object[] dbUpdates_1_4x = new object[]
        {
          new DbNewField("options", "Device", "TEXT(255)", string.Empty),
          // remove invalid devices
          "DELETE * FROM [Device] WHERE [zone]<0;"
        };

        private static readonly object[] dbUpdates_1_5x = new object[]
        {
          // cleanup columns
          "ALTER TABLE [Device] DROP COLUMN [dim_by], [username], [password], [anonymous_access];",
          // command_trigger as STRING
          "ALTER TABLE [tblActionCommand] ALTER COLUMN [cmd_trigger] TEXT(50);",
          "UPDATE [tblActionCommand] SET [cmd_trigger]='IR';",
          // major update from via migration to mLoader
          "UPDATE [Device] SET [adapter]='2414X' WHERE [adapter]='2414U';",
          "INSERT INTO tblCfgItem (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (4, 3, 'O', 'L', 'mServer Name:', 'INSTANCE_NAME', 'mHome Automation Server', 'Unique mServer instance name', '');",
          // D-Link port now within 'options'
          "UPDATE [Device] SET [options]=([port] + '|' + [options]) WHERE [module] LIKE('DLINK%');",
          // tblTrigger & tblAction tables are to replace Macro and Actions
          "CREATE TABLE tblTrigger ( " +
          " trigID INTEGER NOT NULL, " +
          " tname TEXT(50), " +
          " macroID INTEGER NOT NULL, " +
          " torder INTEGER, " +
          " enabled BIT, " +
          " ttype TEXT(50), " +
          " condition TEXT(255), " +
          " PRIMARY KEY (trigID));",
          "CREATE TABLE tblAction ( " +
          " actID INTEGER NOT NULL, " +
          " aname TEXT(50), " +
          " macroID INTEGER NOT NULL, " +
          " aorder INTEGER, " +
          " enabled BIT, " +
          " atype TEXT(50), " +
          " command TEXT(255), " +
          " PRIMARY KEY (actID));"
        };

        /// <summary>
        /// This runs after the trigger and action conversion in the same step, because that
        /// conversion reads the columns dropped here.
        /// </summary>
        private static readonly object[] dbUpdates_1_5y = new object[]
        {
          // cleanup columns
          "ALTER TABLE [Device] DROP COLUMN [port], [protocol];",
          "ALTER TABLE [Macro] DROP COLUMN [time], [days], [device], [command], [sunrise_tofs], [sunset_tofs];",
          "DROP TABLE [Actions];"
        };

        private static readonly object[] dbUpdates_1_6x = new object[]
        {
          // command_is as CHAR
          new DbNewField("cmd_is", "tblActionCommand", "TEXT(1)", "'A'")
        };

        private static readonly object[] dbUpdates_1_7x = new object[]
        {
            // no truncated strings
            "ALTER TABLE [tblCfgGrp] ALTER COLUMN [grp_title] TEXT(100);",
            "ALTER TABLE [tblCfgGrp] ALTER COLUMN [grp_description] TEXT(250);",
            "ALTER TABLE [tblCfgItem] ALTER COLUMN [cfg_title] TEXT(100);",
            // remove utilization of AxisConnector
            "UPDATE [Device] SET [adapter]='IPCAMDRV', [adptprotocol]='IPCAM' WHERE [module] LIKE 'DLINK%' OR [module] LIKE 'AXIS%';",
            // rename tblTrigger -> tblCondition
            "SELECT [trigID] as [condID], [trigID], [ttype] as [ctype], [condition] " + 
            " INTO [tblCondition] " + 
            " FROM [tblTrigger];",
            "ALTER TABLE [tblCondition] ALTER COLUMN [condID] INTEGER PRIMARY KEY NOT NULL;",
            "ALTER TABLE [tblCondition] ALTER COLUMN [trigID] INTEGER NOT NULL;",
            "ALTER TABLE [tblTrigger] DROP COLUMN [ttype];",
            "ALTER TABLE [tblTrigger] DROP COLUMN [condition];",
            "UPDATE [tblCondition] SET [ctype]='DEVICECHANGE' WHERE [ctype]='SWITCH';",
            "UPDATE [tblCondition] SET [ctype]='DEVICECHANGE' WHERE [ctype]='DEVICE';",
            // rename tblActionCommand -> tblCommand
            "SELECT * INTO [tblCommand] FROM [tblActionCommand];",
            // rename tbl Macro, Device, Zone, Command
            "SELECT * INTO [tblMacro] FROM [Macro];",
            "SELECT * INTO [tblDevice] FROM [Device];",
            "SELECT * INTO [tblZone] FROM [Zones];",
            // set Keys for new tables
            "ALTER TABLE [tblCommand] ALTER COLUMN [cmd_id] INTEGER PRIMARY KEY NOT NULL;",
            "ALTER TABLE [tblMacro] ALTER COLUMN [macroID] INTEGER PRIMARY KEY NOT NULL;",
            "ALTER TABLE [tblDevice] ALTER COLUMN [deviceID] INTEGER PRIMARY KEY NOT NULL;",
            "ALTER TABLE [tblZone] ALTER COLUMN [zoneID] INTEGER PRIMARY KEY NOT NULL;",

            "DROP TABLE [tblActionCommand];",
            "DROP TABLE [Macro];",
            "DROP TABLE [Zones];"
        };

        /// <summary>
        /// Runs after the commit, once tblDevice exists and holds the copied rows.
        /// </summary>
        private static readonly object[] dbUpdates_1_7z = new object[]
        {
            "DROP TABLE [Device];"
        };

        private static readonly object[] dbUpdates_1_72 = new object[]
        {
            new DbNewField("image", "tblMacro", "TEXT(50)", "'Macro.gif'")
        };

        private static readonly object[] dbUpdates_2_00 = new object[]
        {
            // create 'tblAccounts'
            "CREATE TABLE tblAccounts ( " + 
            " user_name TEXT(16) UNIQUE NOT NULL, " +
            " user_pin TEXT(4) NOT NULL, " +
            " user_image TEXT(50), " +
            " access_level INTEGER NOT NULL, " +
            " PRIMARY KEY (user_name));"
        };



        /// <summary>
        /// Steps have to stay in ascending version order, since each one relies on the schema left
        /// by the one before it.
        /// </summary>
        private static readonly object[] newBulkUpdates = new object[]
        {
            new SDbUpdates(EDbVer.v1_1x, dbUpdates_1_1x, null, null, null),
            new SDbUpdates(EDbVer.v1_2x, dbUpdates_1_2x, null, null, null),
            new SDbUpdates(EDbVer.v1_3x, dbUpdates_1_3x, null, null, PerformNonSqlUpdates_1_3x),
            new SDbUpdates(EDbVer.v1_4x, dbUpdates_1_4x, null, null, PerformNonSqlUpdates_1_4x),
            new SDbUpdates(EDbVer.v1_5x, dbUpdates_1_5x, dbUpdates_1_5y, null, PerformNonSqlUpdates_1_5x),
            new SDbUpdates(EDbVer.v1_6x, dbUpdates_1_6x, null, null, null),
            new SDbUpdates(EDbVer.v1_7x, dbUpdates_1_7x, null, dbUpdates_1_7z, null),
            new SDbUpdates(EDbVer.v1_72, dbUpdates_1_72, null, null, null),
            new SDbUpdates(EDbVer.v2_00, dbUpdates_2_00, null, null, null),
            new SDbUpdates(EDbVer.v2_01, null, null, null, PerformNonSqlUpdates_2_x)
        };

        /// <summary>
        /// Updates given database to the newest version according to UpdateMdbVersion() series of table alterations.
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        internal static void CheckDbUpdates(OleDbConnection oc)
        {
            using (OleDbCommand oa = new OleDbCommand(string.Empty, oc))
            {
                using (OleDbDataAdapter a = new OleDbDataAdapter())
                {
                    //////////////////////////////////////////////////////////
                    // determine the DB version
                    string dbVerStr;
                    _currentDbVer = ObtainDbVer(oc, oa, a, out dbVerStr);
                    if (_currentDbVer == EDbVer.MAX_VERSION)
                        mServerManager.Log(string.Format("The current database version ({0}) is newer than the expected version ({1}) and may NOT be compatible with it.\nPlease restore the database that matches this release version ({2}) from the backup folder.", dbVerStr, GetVersionString(EDbVer.v2_01), mServerManager.GetVersion()), ELogMsgType.ERROR);
                    else
                        mServerManager.Log("Current database version is " + GetVersionString(_currentDbVer));
                    //////////////////////////////////////////////////////////
                    // perform any additional updates
                    foreach (SDbUpdates wrk in newBulkUpdates)
                    {
                        // Steps run in table order, and a step runs only if the database is older
                        // than it. Each one moves _currentDbVer forward, so a database at v1_4x
                        // runs only the v1_5x step and those after it.
                        if (_currentDbVer < wrk.dbVer)
                        {
                            // Steps before v1_3x run without a transaction, and their version is
                            // never written, because tblCfgItem only exists from 1.3x on.
                            // DbNewField skips columns that already exist, so these steps can run
                            // again safely.
                            if (wrk.dbVer >= EDbVer.v1_3x)
                                // start transaction: if any atomic queries fail, then stop updating and stop start-up
                                oa.Transaction = oc.BeginTransaction();
                            try
                            {
                                if (wrk.newQueriesBefore != null)
                                    PerformSqlUpdates(oc, oa, a, wrk.newQueriesBefore);
                                if (wrk.NonSqlUpdates != null)
                                    wrk.NonSqlUpdates(oc, oa, a);
                                if (wrk.newQueriesAfter != null)
                                    PerformSqlUpdates(oc, oa, a, wrk.newQueriesAfter);
                                // update db version
                                if (!UpdateDbVersion(oa, a, wrk.dbVer))
                                    throw new AuServerException(AuServerError.FAIL_DBUPDATE, "Fatal Error! Failed to update the database to version " + GetVersionString(wrk.dbVer));
                                // The commit comes after the version row update, so the new schema
                                // and its version number are saved together or not at all.
                                if (wrk.dbVer >= EDbVer.v1_3x)
                                    // commit any transaction after entire structure is successfully updated
                                    oa.Transaction.Commit();
                                // These queries run after the commit, outside any transaction. For
                                // v1_7x, Device is dropped only once its copy into tblDevice has
                                // been committed. If this part fails, the version is already
                                // recorded, and the step is not retried.
                                if (wrk.newQueriesLastNoTrans != null)
                                    PerformSqlUpdates(oc, oa, a, wrk.newQueriesLastNoTrans);
                            }
                            catch
                            {
                                // The rollback is limited to the steps that opened a transaction.
                                // A failure in the post-commit queries would also reach this
                                // point, after the transaction had already been committed.
                                if (wrk.dbVer >= EDbVer.v1_3x)
                                    // rollback any transaction in the event of an error
                                    oa.Transaction.Rollback();
                                // The error is rethrown so that server start-up stops, rather than
                                // running on a partly upgraded database.
                                throw;
                            }
                        }
                    } // foreach db update
                }
            }
        }

        /// <summary>
        /// Performs the action of logging an exception. 
        /// </summary>
        /// <param name="ex">Exception instance</param>
        /// <param name="query">The exact query that caused the exception</param>
        private static void LogDbUpdateError(Exception ex, string query)
        {
            mServerManager.LogErr(string.Format("CheckDbUpdates - Error executing query:\n  \"{0}\"\n  {1}",
                query, ex.Message));
        }

        /// <summary>
        /// Checks if field exists in table
        /// </summary>
        /// <param name="oc">An <see cref="OleDbConnection">OleDb database connection</see> instance</param>
        /// <param name="oa">The <see cref="OleDbCommand">OleDb command</see> instance to use for queries</param>
        /// <param name="a">The <see cref="OleDbDataAdapter">OleDb data adapter</see> implementation for the 
        /// returned <see cref="DataSet">DataSet</see> instance.</param>
        /// <param name="field">Field to check for in given table</param>
        /// <param name="table">Table to check field existence in</param>
        /// <returns>True if field exists, else - false</returns>
        private static bool FieldExists(OleDbConnection oc, OleDbCommand oa, OleDbDataAdapter a, 
                                        string field, string table)
        {
            // A column exists if selecting it succeeds. Any OleDbException counts as "missing",
            // including a missing table. This reassigns oa.CommandText and a.SelectCommand.
            try
            {
                oa.CommandText = string.Format("SELECT Count([{0}]) FROM [{1}];", field, table);
                a.SelectCommand = oa;
                DataSet ds = new DataSet();
                a.Fill(ds);
                return true;
            }
            catch (OleDbException)
            {
                return false;
            }
        }
    }
}
