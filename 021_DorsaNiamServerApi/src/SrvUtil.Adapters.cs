using System;
using System.Text;

using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// helpers the device adapters call: frame checksums, hex/bit strings, temperatures, thermostat commands
	/// </summary>
	public static partial class SrvUtil
	{
		/// <summary>
		/// the byte as two upper case hex digits, e.g. 0x0E gives "0E"
		/// </summary>
		public static string ByteToHexString(byte b)
		{
			return b.ToString("X2");
		}

		/// <summary>
		/// each byte as eight bits, most significant first, the bytes separated by a space
		/// </summary>
		public static string ByteArrayToBinaryString(byte[] data, int offset, int count)
		{
			StringBuilder sb = new StringBuilder(count * 9);
			for (int i = offset; i < offset + count && i < data.Length; i++)
			{
				if (sb.Length > 0) sb.Append(' ');
				sb.Append(Convert.ToString(data[i], 2).PadLeft(8, '0'));
			}
			return sb.ToString();
		}

		/// <summary>
		/// sum of the bytes, low byte
		/// </summary>
		public static byte GetSimpleChecksum(byte[] data)
		{
			return GetSimpleChecksum(data, 0, data.Length);
		}

		public static byte GetSimpleChecksum(byte[] data, int offset, int count)
		{
			int sum = 0;
			for (int i = offset; i < offset + count; i++)
				sum += data[i];
			return (byte)(sum & 0xFF);
		}

		/// <summary>
		/// the value that brings the sum of the bytes to zero (its low byte for 8-bit frames)
		/// </summary>
		public static ushort GetTwosComplementChecksum(byte[] data)
		{
			return GetTwosComplementChecksum(data, 0, data.Length);
		}

		public static ushort GetTwosComplementChecksum(byte[] data, int offset, int count)
		{
			int sum = 0;
			for (int i = offset; i < offset + count; i++)
				sum += data[i];
			return (ushort)(-sum & 0xFFFF);
		}

		/// <summary>
		/// index of the first occurrence of sub in large[start..end), or -1
		/// </summary>
		public static int FindSubArray(byte[] large, byte[] sub, int start, int end)
		{
			for (int i = Math.Max(start, 0); i <= end - sub.Length; i++)
			{
				int j = 0;
				while (j < sub.Length && large[i + j] == sub[j]) j++;
				if (j == sub.Length) return i;
			}
			return -1;
		}

		public static double ConvertToCentigrade(double fahrenheit)
		{
			return (fahrenheit - 32.0) * 5.0 / 9.0;
		}

		public static double ConvertToFahrenheit(double centigrade)
		{
			return centigrade * 9.0 / 5.0 + 32.0;
		}

		/// <summary>
		/// thermostat settings of an automation command (SETSPH, SETSPC, SETMODE, SETFAN, SETALL), or null when it does not parse
		/// </summary>
		public static IThermostatSettings GetThermostatSettings(string command)
		{
			ThermostatSettings settings = new ThermostatSettings();
			return settings.ParseAutomationCommand(command) ? settings : null;
		}
	}
}
