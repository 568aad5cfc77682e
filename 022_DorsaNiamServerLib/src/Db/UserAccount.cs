/*
 * Keeps the server's user accounts in a static list sorted by name that mirrors the tblAccounts
 * table. LoadUsers must run first, because it builds the list from every row read through OLE DB.
 * AddUser and DeleteUser change the database first and change the list only when the statement
 * succeeds, then send the account's XML to clients. ToXml writes an account without its PIN, and
 * only PinOK reads the PIN.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Db
{
	//------------------------------------------------------------------
	internal sealed class UserAccount : IToXmlStr
	{
		/// <summary>
		/// Each limit is applied both to the SQL text built in AddUser and DeleteUser and to the
		/// matching field in the constructor.
		/// </summary>
		private const int					MAX_NAME_LEN = 16;
		private const int					MAX_PIN_LEN = 4;				// 4 digits integers
		private const int					MAX_IMAGE_LEN = 16;				// no path included, no .png extension
		/// <summary>
		/// Keyed by the truncated user name; it is null until LoadUsers runs, and each LoadUsers
		/// call replaces it.
		/// </summary>
		private static mSortedList<string, UserAccount>
											_listUsers;

		#region Private data
		private Guid						_userId;						// Unique identifier
		private string						_name;
		private string						_pin;
		private string						_image;
		private EUserAccessLevel			_accessLevel;
		#endregion Private data

		//------------------------------------------------------------------
		#region Static methods
		public static mSortedList<string, UserAccount> AccountsList
		{
			get { return _listUsers; }
		}
		//------------------------------------------------------------------
		private static UserAccount GetUserByName(string name)
		{
			if (_listUsers.ContainsKey(name) == true)
				return _listUsers[name];
			return null;
		}
		//------------------------------------------------------------------
		internal static UserAccount GetUserByGuid(Guid id)
		{
			// Scans every account because the list is keyed by name, not GUID; returns null when
			// nothing matches.
			foreach (UserAccount ua in _listUsers.Values)
				if (id.Equals(ua._userId) == true)
					return ua;
			return null;
		}
		//------------------------------------------------------------------
		private static UserAccount CreateNewUser(string name, string pin, string image, EUserAccessLevel level)
		{
			UserAccount ua;
			ua = GetUserByName(name);
			// A name already in the list raises USER_ALREADY_XIST; LoadUsers logs this per row,
			// and AddUser lets it reach its caller.
			if (ua != null)
				throw new AuServerException(AuServerError.USER_ALREADY_XIST,	    
					string.Format(@"User ""{0}"" already exists.", name));

			ua = new UserAccount(Guid.NewGuid(), name, pin, image, level);
			_listUsers.Add(ua._name,  ua);
			return ua;
		}
		//------------------------------------------------------------------
		private static UserAccount RemoveUser(string name)
		{
			UserAccount ua = GetUserByName(name);
			if (ua != null)
			{
				_listUsers.Remove(ua._name);
				return ua;
			}

			return null;
		}
		//------------------------------------------------------------------
		internal static string AddUser(string name, string pin, string image, string strLevel)
		{
			// The parse ignores case, so any casing of a member name matches; an unknown name
			// throws before any SQL runs.
			EUserAccessLevel level = (EUserAccessLevel)Enum.Parse(typeof(EUserAccessLevel), strLevel, true);

			string msSql = @"INSERT INTO [tblAccounts] ([user_name], [user_pin], [user_image], [access_level]) " +
							"VALUES ('{0}', '{1}', '{2}', {3});";
			string sSql = string.Format(msSql, SrvUtil.GetValidSqlText(name, MAX_NAME_LEN),
												SrvUtil.GetValidSqlText(pin, MAX_PIN_LEN),
												SrvUtil.GetValidSqlText(image, MAX_IMAGE_LEN),
												(int)level);
			// The in-memory account is created only after the insert succeeds; a failed insert
			// returns an empty string and leaves the list unchanged.
			if (mServerManager.execNonQuery(sSql) == true)
			{	// Now create new one
				UserAccount ua = CreateNewUser(name, pin, image, level);
				if (ua != null)
				{	// Notify all clients
					mServerManager._notifyClients(AuServerEventReason.INSERT_USER, ua.ToXml());
					return ua._name;
				}
			}

			return string.Empty;
		}
		//------------------------------------------------------------------
		internal static string DeleteUser(string name)
		{
			string sSql = string.Format(@"DELETE FROM [tblAccounts] WHERE [user_name]='{0}';",
											 SrvUtil.GetValidSqlText(name, MAX_NAME_LEN));

			if (mServerManager.execNonQuery(sSql) == true)
			{
				// Truncated like the constructor so the key matches; an empty string comes back
				// when the delete fails or no such account is loaded.
				UserAccount ua = RemoveUser(ApiUtil.TruncateStr(name, MAX_NAME_LEN));
				if (ua != null)
				{	// Notify all clients
					mServerManager._notifyClients(AuServerEventReason.DELETE_USER, ua.ToXml());
					return ua._name;
				}
			}

			return string.Empty;
		}
		//------------------------------------------------------------------
		internal static void LoadUsers(OleDbConnection oc)
		{
			string sSql = "SELECT * FROM [tblAccounts] ORDER BY [user_name];";
			OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand(sSql, oc));
			DataSet ds = new DataSet();
			da.Fill(ds);

			_listUsers = new mSortedList<string, UserAccount>("UserAccounts");
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				// The per-row try stops one bad row, such as an access_level that won't unbox to
				// the enum or a duplicate name, from ending the whole load.
				try
				{
					// db schema: [user_name] [user_pin] [user_image] [access_level]
					EUserAccessLevel level = (EUserAccessLevel)row["access_level"];
					CreateNewUser(row["user_name"].ToString(), row["user_pin"].ToString(), row["user_image"].ToString(), level);
				}
				catch (Exception ex)
				{
					mServerManager.LogEx(ex);
				}
			}
		}
		#endregion

		#region Constructors & Destructors
		//------------------------------------------------------------------
		private UserAccount(Guid id, string name, string pin, string image, EUserAccessLevel level)
		{
			_userId = id;
			_name = ApiUtil.TruncateStr(name, MAX_NAME_LEN);
			_pin = ApiUtil.TruncateStr(pin, MAX_PIN_LEN);
			_image = ApiUtil.TruncateStr(image, MAX_IMAGE_LEN);
			_accessLevel = level;
		}
		#endregion

		#region Public properties
		public string UserId
		{
			get	{ return _userId.ToString("B"); }
		}
		public string UserName
		{
			get	{ return _name; }
			// Changes only the field; the list key stays the name the account was added under, and
			// the database is not updated.
			set	{ _name = value;}
		}
		public string Image
		{
			get	{ return _image; }
			set { _image = value; }
		}
		public EUserAccessLevel AccessLevel
		{
			get	{ return _accessLevel; }
		}
		public string XmlElementName
		{
			get { return @"UserAccount"; }
		}
		#endregion

		#region Public methods
		//---------------------------------------------------------------------
		public string ToXml()
		{
			// The buffer comes from a pool and starts with the opening tag; it goes back to the
			// pool only after its text has been copied out.
			IPooledBuffer sb = BuffersManager.GetBuffer(@"<" + XmlElementName + ">" + "\n");
			try
			{
				sb.AppendFormat("\t<{0}>{1}</{0}>" + "\n", "user-id", _userId.ToString("B"));	// add Guid
				sb.AppendFormat("\t<{0}>{1}</{0}>" + "\n", "user-name",	 SrvUtil.GetValidXmlText(_name));
				sb.AppendFormat("\t<{0}>{1}</{0}>" + "\n", "user-image", SrvUtil.GetValidXmlText(_image));
				// The enum is written by its member name, not its number; the PIN is never
				// written.
				sb.AppendFormat("\t<{0}>{1}</{0}>" + "\n", "access-level", _accessLevel);
					
			}
			catch(Exception ex)
			{
				mServerManager.LogEx(ex);
			}
			finally
			{
				// In finally so the closing tag is added even when an append throws and is logged,
				// which keeps the element balanced.
				sb.AppendFormat(@"</{0}>" + "\n", XmlElementName);
			}

			string sRet = sb.ToString();
			BuffersManager.ReleaseBuffer(sb);
			return sRet;
		}

		//---------------------------------------------------------------------
		internal bool PinOK(string pin)
		{
			// Exact, case-sensitive comparison against the stored PIN, which the constructor cut
			// to MAX_PIN_LEN.
			return (pin == _pin);
		}
		#endregion Public methods

	}
}
