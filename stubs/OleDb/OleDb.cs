// Stand-in for System.Data.OleDb (the Jet OLE DB provider), which throws under Mono.
// Only the members this project calls; each call is handed on to SQLite through Mono.Data.Sqlite.
// The Jet connection string's Data Source names the database file (backslashes become slashes).
// The Jet SQL that runs here (square brackets, TRUE/FALSE, IIF, "?") SQLite 3.40 takes as is.
// Parameters ("?") bind by position, as with OleDb; their names are ignored.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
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

	public sealed class OleDbParameterCollection
	{
		internal readonly List<object> Values = new List<object>();

		public void AddWithValue(string parameterName, object value) { Values.Add(value); }
		public void Clear() { Values.Clear(); }
	}

	public sealed class OleDbCommand : IDisposable
	{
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
			SqliteCommand cmd = new SqliteCommand(CommandText, Connection.Sqlite);
			if (Transaction != null)
				cmd.Transaction = Transaction.Sqlite;
			foreach (object value in _parameters.Values)
				cmd.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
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
