// Stand-in for System.Data.OleDb (the Jet OLE DB provider), which throws under Mono.
// Only the members this project calls; each call is handed on to SQLite through Mono.Data.Sqlite.
// The Jet connection string's Data Source names the database file (backslashes become slashes),
// and the only Jet SQL that SQLite does not take as is, "DELETE * FROM", is rewritten.
// Parameters ("?") bind by position, as with OleDb; their names are ignored.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public sealed class OleDbException : DbException
	{
		internal OleDbException(string message, Exception inner) : base(message, inner) { }
	}

	public sealed class OleDbConnection : IDisposable
	{
		internal readonly SqliteConnection Sqlite;
		private readonly string _dataSource;

		public OleDbConnection(string connectionString)
		{
			DbConnectionStringBuilder jet = new DbConnectionStringBuilder();
			jet.ConnectionString = connectionString;
			_dataSource = Path.GetFullPath(((string)jet["Data Source"]).Replace('\\', '/'));
			Sqlite = new SqliteConnection("Data Source=" + _dataSource + ";Default Timeout=30");
		}

		/// <summary>Full path of the database file.</summary>
		public string DataSource { get { return _dataSource; } }

		public void Open()
		{
			try { Sqlite.Open(); }
			catch (SqliteException ex) { throw new OleDbException(ex.Message, ex); }
		}

		public void Dispose() { Sqlite.Dispose(); }
		public OleDbTransaction BeginTransaction() { return new OleDbTransaction(Sqlite.BeginTransaction()); }
	}

	public sealed class OleDbTransaction
	{
		internal readonly SqliteTransaction Sqlite;
		internal OleDbTransaction(SqliteTransaction t) { Sqlite = t; }
		public void Commit() { Sqlite.Commit(); }
		public void Rollback() { Sqlite.Rollback(); }
	}

	public sealed class OleDbParameter
	{
		public string ParameterName;
		public object Value;
	}

	public sealed class OleDbParameterCollection
	{
		internal readonly List<OleDbParameter> Items = new List<OleDbParameter>();

		public OleDbParameter AddWithValue(string parameterName, object value)
		{
			OleDbParameter p = new OleDbParameter();
			p.ParameterName = parameterName;
			p.Value = value;
			Items.Add(p);
			return p;
		}

		public void Clear() { Items.Clear(); }
	}

	public sealed class OleDbCommand : IDisposable
	{
		private static readonly Regex JetDeleteAll = new Regex(@"\bDELETE\s+\*\s+FROM\b", RegexOptions.IgnoreCase);
		private readonly OleDbParameterCollection _parameters = new OleDbParameterCollection();

		public OleDbCommand() { }
		public OleDbCommand(string cmdText, OleDbConnection connection) { CommandText = cmdText; Connection = connection; }

		public string CommandText { get; set; }
		public OleDbConnection Connection { get; set; }
		public OleDbTransaction Transaction { get; set; }
		public OleDbParameterCollection Parameters { get { return _parameters; } }

		/// <summary>The SQLite command for the current text, parameters and transaction.</summary>
		internal SqliteCommand ToSqlite()
		{
			SqliteCommand cmd = new SqliteCommand(JetDeleteAll.Replace(CommandText, "DELETE FROM"), Connection.Sqlite);
			if (Transaction != null)
				cmd.Transaction = Transaction.Sqlite;
			foreach (OleDbParameter p in _parameters.Items)
				cmd.Parameters.Add(new SqliteParameter { Value = p.Value ?? DBNull.Value });
			return cmd;
		}

		public int ExecuteNonQuery()
		{
			using (SqliteCommand cmd = ToSqlite())
			{
				try { return cmd.ExecuteNonQuery(); }
				catch (SqliteException ex) { throw new OleDbException(ex.Message, ex); }
			}
		}

		public void Dispose() { }
	}

	public sealed class OleDbDataAdapter : IDisposable
	{
		public OleDbDataAdapter() { }
		public OleDbDataAdapter(OleDbCommand selectCommand) { SelectCommand = selectCommand; }

		public OleDbCommand SelectCommand { get; set; }
		public OleDbCommand InsertCommand { get; set; }
		public OleDbCommand UpdateCommand { get; set; }
		public OleDbCommand DeleteCommand { get; set; }

		public int Fill(DataSet dataSet)
		{
			using (SqliteCommand cmd = SelectCommand.ToSqlite())
			using (SqliteDataAdapter a = new SqliteDataAdapter(cmd))
			{
				try { return a.Fill(dataSet); }
				catch (SqliteException ex) { throw new OleDbException(ex.Message, ex); }
			}
		}

		public void Dispose() { }
	}
}
