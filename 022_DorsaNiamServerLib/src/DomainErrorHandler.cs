using System;
using System.Diagnostics;

namespace DorsaNia.mServer.Lib
{
	//------------------------------------------------------------------
	internal static class DomainErrorHandler
	{
		private	const string UNHANDLED = @"Unhandled exception in the application.";
		// ref. http://stackoverflow.com/questions/7542572/unhandled-exceptions-in-windows-service
		// The handler only catches the exception that couldn't be caught because it occured on a background threat
		public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Any failure while logging is swallowed, because a throw from this last-chance
			// handler would raise a second unhandled exception.
			try
			{
				Exception ex = (Exception)e.ExceptionObject;
				// Try to log to Windows Event Log
				EventLog logger = new EventLog("", ".", "Application");
				// The two numbers are passed as the event ID and the category of the entry.
				logger.WriteEntry(UNHANDLED + Environment.NewLine + Environment.NewLine + "Error details:" + Environment.NewLine + ex.ToString(), EventLogEntryType.Error, 29991, 29992);
				// log in our private log
				mServerManager.LogEx(UNHANDLED, ex);
			}
			catch
			{
			}//fail gracefully
		}
	}
}
