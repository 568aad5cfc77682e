using System;

namespace DorsaNia.mServer.CommLib
{
	/// <summary>
	/// A serial port error; a later error wraps the earlier one as its inner exception.
	/// </summary>
	public class CommPortException : Exception
	{
		public CommPortException(string message) : base(message) {}
		public CommPortException(string message, Exception inner) : base(message, inner) {}
	}

	/// <summary>
	/// Debug levels compared with the server's DebugLevel: at or above a level its messages are logged.
	/// </summary>
	public static class DebugLevelEnum
	{
		public const int DebugSevere = 10;
	}
}
