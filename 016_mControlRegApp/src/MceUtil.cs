using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace mControlRegApp
{
    /// <summary>
    /// Maps the installed Media Center to a numeric rank so callers can compare it with &lt; and
    /// &gt;=.
    /// </summary>
    static class MceUtil
    {
        /// <summary>
        /// These are ordering ranks, not product versions; keep them ascending, e.g. 2005RU1 = 3.1
        /// sits between MCE_2005 (3) and MCE_2005RU2 (4).
        /// </summary>
        public const double MCE_NOT_PRESENT = 0;   // no media center part of OS
        public const double MCE_2002 = 1;          // MC2002
        public const double MCE_2004 = 2;          // MC2004
        public const double MCE_2004SP1 = 2.7;     // MC 2004 SP 1
        public const double MCE_2004SP2 = 2.8;     // MC 2004 SP 1a
        public const double MCE_2005 = 3;          // MC2005
        public const double MCE_2005RU1 = 3.1;     // MC2005 Update Rollup 1
        public const double MCE_2005RU2 = 4;       // MC2005 Update Rollup 2
        public const double MCE_VISTA = 5;         // MCE7

        public static double GetMCEVersion()
        {
            // >= 1.0    : media Center 2002
            // >= 2.0    : media Center 2004
            // >= 3.0    : media Center 2005
            // >= 4.0    : media Center (Update rollup 2)
            // >= 5.0    : media Center Vista
            double dVal = MCE_NOT_PRESENT;

            try
            {
                Version osVersion = Environment.OSVersion.Version;

                // Major version 5 or higher is Windows 2000 or later; older systems report
                // MCE_NOT_PRESENT.
                if (osVersion.Major >= 5)
                {
                    // ehShell always exists as part of the OS but not always as part of mce so check the version
                    string ehShell = string.Format(@"{0}\ehome\ehShell.exe", Environment.GetEnvironmentVariable("windir"));
                    FileInfo fiEhShell = new FileInfo(ehShell);
                    if (fiEhShell.Exists)
                    {
                        FileVersionInfo infoEhShell = FileVersionInfo.GetVersionInfo(fiEhShell.FullName);

                        // Matches the exact ProductVersion string; any build not listed falls to
                        // the default and then to the registry check.
                        switch (infoEhShell.ProductVersion)
                        {
                            case "6.0.6000.16386":  // WMC7
                                dVal = MCE_VISTA;
                                break;
                            case "5.1.2710.2732":   // WMC Update Rollup 2
                                dVal = MCE_2005RU2;
                                break;
                            case "5.1.2700.2230":   // WMC Update Rollup 1
                                dVal = MCE_2005RU1;
                                break;
                            case "5.1.2700.2180":    // WMC 2005
                                dVal = MCE_2005;
                                break;
                            case "5.1.2600.2180":    // WinXP SP2
                                dVal = MCE_2004SP2;
                                break;
                            case "5.1.2600.2096":    // WinXP SP1
                                dVal = MCE_2004SP1;
                                break;
                            case "2.1.2600.1217":    // WMC 2004
                                dVal = MCE_2004;
                                break;
                            case "2.1.2600.1106":    // WMC 2002
                                dVal = MCE_2002;
                                break;
                            default:
                                break;
                        }
                    }

                    // Registry based fall back tests
                    if (dVal == MCE_NOT_PRESENT)
                    {
                        // Reached only when no ehShell build matched.
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center");
                        if (key != null)
                        {
                            string sIdent = key.GetValue("Ident") as string;
                            if (!string.IsNullOrEmpty(sIdent))
                            {
                                // Invariant culture without user overrides, so a value such as
                                // "5.0" parses the same on systems that use a comma decimal
                                // separator.
                                IFormatProvider formatProviderBackup = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InvariantCulture.Name, false);

                                // A non-numeric Ident throws FormatException; the catch then
                                // leaves the result at MCE_NOT_PRESENT.
                                dVal = Convert.ToDouble(sIdent, formatProviderBackup);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Safe catch-all - but indicate an exception occurred
                Trace.WriteLine(e);
            }

            // Any failure yields MCE_NOT_PRESENT, which callers treat as unsupported.
            return dVal;
        }
    }
}
