using System;
using System.Collections;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// Server-wide helpers shared by the server library, the comm library and the adapters.
	/// </summary>
	public static partial class SrvUtil
	{
		public const int DEFAULT_ZONE = 1;
		// built-in triggers the server keeps in its trigger list for macros run by hand and by a macro action
		public const int DEFAULT_MANUAL_TRIGGER = 1;
		public const int DEFAULT_MACROACTION_TRIGGER = 2;

		// delays in milliseconds after an automation command
		public const int DELAY_AFTER_DEVICE = 500;
		public const int DELAY_AFTER_IR = 300;
		public const int DELAY_AFTER_OTHERACTION = 0;
		public const int DELAY_MINIMUM = 0;
		public const int DELAY_MAXIMUM = 10000;

		/// <summary>
		/// the running server, set once at start
		/// </summary>
		public static IServer mServer { get; set; }

		/// <summary>
		/// Escapes text for an XML element or attribute; the server writes single-quoted attributes, so ' is escaped too.
		/// </summary>
		public static string GetValidXmlText(string s)
		{
			if (s == null) return string.Empty;
			StringBuilder sb = new StringBuilder(s);
			sb.Replace("&", "&amp;");
			sb.Replace("<", "&lt;");
			sb.Replace(">", "&gt;");
			sb.Replace("\"", "&quot;");
			sb.Replace("'", "&apos;");
			return sb.ToString();
		}

		/// <summary>
		/// Cuts the text to the column size and doubles its single quotes for a quoted SQL literal.
		/// </summary>
		public static string GetValidSqlText(string s, int maxLen)
		{
			if (s == null) return string.Empty;
			if (s.Length > maxLen) s = s.Substring(0, maxLen);
			return s.Replace("'", "''");
		}

		public static string GetParamAsStr(Hashtable parameters, string key, string defaultVal)
		{
			object o = parameters == null ? null : parameters[key];
			return o == null ? defaultVal : ((ConfigParam)o).Val;
		}

		public static bool GetParamAsBool(Hashtable parameters, string key, bool defaultVal)
		{
			bool val;
			return bool.TryParse(GetParamAsStr(parameters, key, null), out val) ? val : defaultVal;
		}

		public static int GetParamAsInt(Hashtable parameters, string key, int defaultVal)
		{
			int val;
			return int.TryParse(GetParamAsStr(parameters, key, null), out val) ? val : defaultVal;
		}

		/// <summary>
		/// Comma-separated list of the machine's serial ports, with USB appended for adapters that also take a USB interface.
		/// </summary>
		public static string GetServerSerialPorts(bool includeUsb)
		{
			string[] ports = SerialPort.GetPortNames();
			Array.Sort(ports);
			string list = string.Join(",", ports);
			if (includeUsb)
				list = list.Length == 0 ? "USB" : list + ",USB";
			return list;
		}

		/// <summary>
		/// Bytes as space-separated hex pairs, for the logs.
		/// </summary>
		public static string ConvertByteArrayToString(byte[] data)
		{
			return data == null ? string.Empty : ConvertByteArrayToString(data, 0, data.Length);
		}

		public static string ConvertByteArrayToString(byte[] data, int offset, int count)
		{
			StringBuilder sb = new StringBuilder(count * 3);
			for (int i = offset; i < offset + count && i < data.Length; i++)
			{
				if (sb.Length > 0) sb.Append(' ');
				sb.Append(data[i].ToString("X2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Closes a wait handle once and clears the reference.
		/// </summary>
		public static void DisposeWaitHandle<T>(ref T handle) where T : WaitHandle
		{
			T h = Interlocked.Exchange(ref handle, null);
			if (h != null)
				h.Close();
		}
	}
}
