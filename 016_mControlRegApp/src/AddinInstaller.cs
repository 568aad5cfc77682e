/*
 * Registers this add-in's Media Center files during a .NET installer run. On install it detects
 * the Media Center version and picks registration files for that version. It records the chosen
 * files in the installer's saved state and passes each one to the system tool RegisterMCEApp.exe.
 * Uninstall and rollback read those entries back and run the same tool with the unregister switch.
 * Every step catches its own exceptions and writes them to the console, so a failure never aborts
 * the surrounding install.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace mControlRegApp
{
    [RunInstaller(true)]
    public class AddinInstaller : Installer
    {
        [STAThread]
        private static void Main(string[] args)
        {
            double dMCEVersion = MceUtil.GetMCEVersion();
            // The F1 format shows one decimal place, so a detected value of 5 prints as "5.0" and
            // 0 means no Media Center was found.
            Console.WriteLine("\nThis system has the following version of MCE installed: " + dMCEVersion.ToString("F1"));
            Console.WriteLine("This application is not intended to be run in a stand-alone mode.\n");
        }

        const string ALL_USERS_FLAG = "allusers";
        const string ASM_PATH_FLAG = "assemblypath";

        const string REGFILE_XPMCL = "regxpmcl";
        const string REGFILE_VISTAHTML = "regvistahtml";
        const string REGFILE_VISTAMCML = "regvistamcml";

        public override void Install(IDictionary stateSaver)
        {
            RegisterMceFiles(stateSaver);
            // Registration runs before the base call, so the keys added to stateSaver are in the
            // state the framework keeps for Uninstall and Rollback.
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            UnregisterMceFiles(savedState);
            base.Uninstall(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            UnregisterMceFiles(savedState);
            // Rollback reuses the uninstall path, so it only undoes files whose names were already
            // saved in state.
            base.Rollback(savedState);
        }

        void RegisterMceFiles(IDictionary stateSaver)
        {
            try
            {
                double dMCEVersion = MceUtil.GetMCEVersion();
                Console.WriteLine("MCE Version = " + dMCEVersion.ToString("F1"));

                // The XP SP2 build maps to 2.8, which is below 3, so it returns here before any
                // state is saved.
                if (dMCEVersion < MceUtil.MCE_2005)
                {
                    Console.WriteLine("This computer doesn't have MCE or this version of MCE is not supported.");
                    return;
                }

                string sAllUsers = Context.Parameters[ALL_USERS_FLAG];
                bool bAllUsers = true;

                // The flag stored here is always true, whatever was passed on the command line.
                stateSaver.Add(ALL_USERS_FLAG, bAllUsers);

                string sRegFile;

                // A value of 5 or more registers two Vista files; values from 3 up to 4 register
                // the single XP file.
                if (dMCEVersion >= MceUtil.MCE_VISTA)
                {
                    sRegFile = "mControlMCML_Vista.xml";
                    if (!String.IsNullOrEmpty(sRegFile))
                    {
                        // Save information in the persistent state
                        stateSaver.Add(REGFILE_VISTAMCML, sRegFile);

                        RegisterApp(true, bAllUsers, sRegFile);
                    }

                    sRegFile = "mControlMCE_Vista.mcl";
                    if (!String.IsNullOrEmpty(sRegFile))
                    {
                        // Save information in the persistent state
                        stateSaver.Add(REGFILE_VISTAHTML, sRegFile);

                        RegisterApp(true, bAllUsers, sRegFile);
                    }
                }
                else
                {
                    sRegFile = "mControlMCE_XP.mcl";
                    if (!String.IsNullOrEmpty(sRegFile))
                    {
                        // Save information in the persistent state
                        stateSaver.Add(REGFILE_XPMCL, sRegFile);

                        RegisterApp(true, bAllUsers, sRegFile);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        void UnregisterMceFiles(IDictionary savedState)
        {
            try
            {
                double dMCEVersion = MceUtil.GetMCEVersion();
                Console.WriteLine("MCE Version=" + dMCEVersion);

                if (dMCEVersion < MceUtil.MCE_2005)
                {
                    Console.WriteLine("This computer doesn't have MCE or this version of MCE is not supported.");
                    return;
                }

                // If Install returned before saving this flag, the entry is null and unboxing it
                // throws. The catch below then prints the exception, so nothing is unregistered.
                bool bAllUsers = (bool)savedState[ALL_USERS_FLAG];
                string sRegFile;

                // The version is detected again rather than read from state, so the branch taken
                // matches the current machine.
                if (dMCEVersion >= MceUtil.MCE_VISTA)
                {
                    sRegFile = (string)savedState[REGFILE_VISTAMCML];
                    if( !String.IsNullOrEmpty(sRegFile))
                    {
                        RegisterApp(false, bAllUsers, sRegFile);
                    }

                    sRegFile = (string)savedState[REGFILE_VISTAHTML];
                    if( !String.IsNullOrEmpty(sRegFile))
                    {
                        RegisterApp(false, bAllUsers, sRegFile);
                    }               
                }
                else
                {
                    sRegFile = (string)savedState[REGFILE_XPMCL];
                    if (!String.IsNullOrEmpty(sRegFile))
                    {
                        RegisterApp(false, bAllUsers, sRegFile);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        void RegisterApp(bool bRegister, bool bAllUsers, string sRegistrationFile)
        {
            try
            {
                StringBuilder sbFileName = new StringBuilder();
                sbFileName.Append(Environment.GetEnvironmentVariable("windir"));
                // The tool is located under %windir%\ehome, the same folder where MceUtil looks
                // for ehShell.exe.
                sbFileName.Append(@"\ehome\RegisterMCEApp.exe");

                StringBuilder sbArgs = new StringBuilder();

                // The switches come first, for example " /u /allusers" when unregistering for all
                // users.
                if (!bRegister)
                {
                    sbArgs.Append(" /u");
                }

                if (bAllUsers)
                {
                    sbArgs.Append(" /allusers");
                }

                FileInfo fi = new FileInfo(Context.Parameters[ASM_PATH_FLAG]);
                // The file path is the directory of the installed assembly joined with the file
                // name, and it is quoted so that spaces in the path survive.
                sbArgs.AppendFormat(" \"{0}\\{1}\"", fi.DirectoryName, sRegistrationFile);

                ProcessStartInfo psi = new ProcessStartInfo(sbFileName.ToString(), sbArgs.ToString());
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;

                Process r = new Process();
                r.StartInfo = psi;

                Console.WriteLine("Executing: " + psi.FileName);
                Console.WriteLine("With arguments: " + psi.Arguments);
                r.Start();
                // Waiting makes each registration finish before the next file is handled; the
                // tool's exit code is not checked.
                r.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
