using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace DorsaNia.mServer.Api
{
	public class MCEUtil
	{
		/// <summary>
		/// Returns "0.0" when the component is not flagged installed, the Ident value is missing or
		/// empty, or registry access fails.
		/// </summary>
		public static string getMCEVersion()
		{
			string mceVersion = "0.0";

			try
			{
				// check to see if the "Media Center 2005" Optional Component is installed
				bool isInstalled = false;
				Microsoft.Win32.RegistryKey optCompKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\WPA\\MediaCenter");
				if (optCompKey != null)
				{
					object installedVal = optCompKey.GetValue("Installed");
					// Only a DWORD read as int counts; any other value type is treated as not
					// installed.
					int installedVals = installedVal is int ? (int)installedVal : 0;
					isInstalled = (installedVals != 0);
				}

				if (isInstalled)
				{
					// if the Optional Component is installed, the version is read from the Identified
					// key because the Version key was not found or Version was omitted from the 
					// "Media Center 2005" Optional Component registry key originally created in 
					// CTP build 6.1.4015.6. see:
					// 	http://technet.microsoft.com/en-us/library/dd458790.aspx
					//	http://msdn2.microsoft.com/en-us/library/ms647836.aspx
					optCompKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Media Center");
					if (optCompKey != null)
					{
						string val = optCompKey.GetValue("Ident") as string;
						// An empty Ident keeps the "0.0" default.
						if (val != null && val.Length > 0)
							mceVersion = val;
					}
				}
			}
			catch {}

			return mceVersion;
		}
	}
}
