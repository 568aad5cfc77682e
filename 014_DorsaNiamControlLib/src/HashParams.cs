/*
 * Reads typed settings from a Hashtable, falling back to the caller's default when the table is
 * null or empty, the key is absent, or the stored text does not parse as the requested type.
 */
using System;
using System.Collections;

namespace DorsaNia.mControl.Lib
{
	public class HashParams
	{
		private Hashtable _hashTbl;
		// protected members
		protected Hashtable Parameters { set { _hashTbl = value; } }

		public HashParams(Hashtable hashTbl)
		{
			_hashTbl = hashTbl;
		}

		public string GetParamStr(string key, string defaultVal) 
		{
			string value = null;
			if (_hashTbl!=null && _hashTbl.Count>0)
			{
				// The key is upper-cased before lookup, so only entries stored under upper-case
				// keys are found.
				value = (string) _hashTbl[((string)key).ToUpper()];
			}
			if (value != null)
				return value;
			return defaultVal;
		}
		public bool GetParamBool(string key, bool defaultVal) 
		{
			try {
				return bool.Parse(GetParamStr(key, defaultVal.ToString()));
			} 
			catch {
				return defaultVal;
			}
		}
		public int GetParamInt(Hashtable _hashTbl, string key, int defaultVal)
		{
			try {
				// This looks up the table passed as an argument, wrapped in a new instance, rather
				// than this instance's own table.
				return int.Parse(new HashParams(_hashTbl).GetParamStr(key, defaultVal.ToString()));
			} 
			catch {
				return defaultVal;
			}
		}
	}
}
