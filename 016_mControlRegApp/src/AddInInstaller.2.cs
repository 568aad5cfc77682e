/*
 * Registers a Media Center add-in during setup and unregisters it on uninstall or rollback.
 * Install picks a registration file by the detected Media Center version, records the all-users
 * choice and the file name in the installer state, and passes them to RegisterApp. Uninstall reads
 * those same keys back and calls RegisterApp in unregister mode. RegisterApp runs the system's
 * RegisterMCEApp.exe on that file, found in the directory of the assembly being installed.
 * Exceptions in the worker methods are written to the console rather than thrown, so setup carries
 * on.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Security.Permissions;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO.Ports;
using System.Resources;

namespace mControlRegApp
{
    /// <summary>
    /// This installer class handles the registration of the MCE registration files during the installation phase.
    /// </summary>
    [RunInstaller(true)]
    public class AddInInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Key used both in Context.Parameters and in the saved state; the other constants name
        /// saved-state entries or the installer parameter that holds the assembly path.
        /// </summary>
        private const string ALL_USERS_FLAG = "allusers";
        private const string ASM_PATH_FLAG = "assemblypath";
        private const string REGFILE_XPMCL = "regxpmcl";
        private const string REGFILE_VISTAHTML = "regvistahtml";
        private const string REGFILE_VISTAMCML = "regvistamcml";

        [STAThread]
        static void Main(string[] args)
        {
            // The "#.0#" format keeps one or two decimals, so a version of 5 prints as "5.0".
            Console.WriteLine("\nThis system has the following version of MCE installed: " + MceUtil.GetMCEVersion().ToString("#.0#"));
            Console.WriteLine("This application is not intended to be run in a stand-alone mode.\n");
        }

        #region "Installer methods"

        /// <summary>
        /// Registers the MCE files, then performs the base installation.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {     
            // Registration runs before base.Install, adding its entries to stateSaver, which
            // Uninstall later receives as savedState.
            RegisterMceFiles(stateSaver);
            base.Install(stateSaver);      
        }


        /// <summary>
        /// Called when the MSI installer performs the rollback or Windows Installer uninstall.
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            UnregisterMceFiles(savedState);
            base.Uninstall(savedState);
        }
        #endregion

        #region "Worker methods"           
        /// <summary>
        /// This method registers the registration file matching the installed MCE version.
        /// </summary>
        /// <param name="stateSaver"></param>
        private void RegisterMceFiles(IDictionary stateSaver)
        {
            try
            {
                double dblMceVersion = MceUtil.GetMCEVersion();
                Console.WriteLine("MCE Version=" + dblMceVersion);

                // Versions below 3.0 stand for both no Media Center and unsupported ones; nothing
                // is registered or recorded in stateSaver.
                if (dblMceVersion < 3.0)
                {
                    Console.WriteLine("This computer doesn't have MCE or this version of MCE is not supported.");
                    return;
                }

                string strAllUsers = Context.Parameters[ALL_USERS_FLAG];
                bool bAllUsers = true;
                if (strAllUsers != null && string.Compare("1", strAllUsers) == 0)
                {
                    bAllUsers = true;
                }
                // Saved so that Uninstall unregisters with the same all-users choice.
                stateSaver.Add(ALL_USERS_FLAG, bAllUsers);

                string sRegistrationFile = null;

                // Version 5.0 and up gets the HTML registration file, and 3.0 up to 5.0 gets the
                // XP .mcl file; for example, 4.0 takes the else branch.
                if (dblMceVersion >= 5.0)
                {
                    //code for Vista  
                    sRegistrationFile = "mControlHTML_Vista.xml";
                    if (false == Util.IsBlankStr(sRegistrationFile))
                    {
                        // The file name is stored under a version-specific key, so Uninstall finds
                        // it by repeating the same version test.
                        stateSaver.Add(REGFILE_VISTAHTML, sRegistrationFile);
                        RegisterApp(true, bAllUsers, sRegistrationFile);
                    }
                }
                else
                { 
                    sRegistrationFile = "mControlMCE_XP.mcl";
                    if (false == Util.IsBlankStr(sRegistrationFile))
                    {
                        stateSaver.Add(REGFILE_XPMCL, sRegistrationFile);
                        RegisterApp(true, bAllUsers, sRegistrationFile);
                    }                
                 }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// This method unregisters the registration file recorded during installation.
        /// </summary>
        /// <param name="savedState"></param>
        private void UnregisterMceFiles(IDictionary savedState)
        {
            try
            {
                double dblMceVersion = MceUtil.GetMCEVersion();
                Console.WriteLine("MCE Version=" + dblMceVersion);

                if (dblMceVersion < 3.0)
                {
                    Console.WriteLine("This computer doesn't have MCE or this version of MCE is not supported.");
                    return;
                }

                // The cast throws if the key is absent; the catch below logs the exception and no
                // file is unregistered.
                bool allUsers = (bool)savedState[ALL_USERS_FLAG];
                string sRegistrationFile = null;

                if (dblMceVersion >= 5.0)
                {
                // If the version now falls on the other side of 5.0 than it did at install, this
                // key is missing, the lookup reads null and IsBlankStr skips the call.
                sRegistrationFile = (string)savedState[REGFILE_VISTAHTML];
                if (false == Util.IsBlankStr(sRegistrationFile))
                {
                    RegisterApp(false, allUsers, sRegistrationFile);
                }
            }
            else
            {
                sRegistrationFile = (string)savedState[REGFILE_XPMCL];
                if (false == Util.IsBlankStr(sRegistrationFile))
                {
                    RegisterApp(false, allUsers, sRegistrationFile);
                }
            }
        }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// This method registers or unregisters the specified mcl or html registration file with MCE.
        /// </summary>
        /// <param name="bRegister">True to register with MCE, false to unregister.</param>
        /// <param name="bAllUsers">Specifies if the AddIn is registered for all users or just the current user.</param>
        /// <param name="sRegistrationFile">The path to the file being registered or unregistered.</param>
        private void RegisterApp(bool bRegister, bool bAllUsers, string sRegistrationFile)
        {
            try
            {
                StringBuilder program = new StringBuilder();
                // The executable path becomes %windir%\ehome\RegisterMCEApp.exe.
                program.Append(Environment.GetEnvironmentVariable("windir"));
                program.Append("\\ehome\\RegisterMCEApp.exe");
                StringBuilder sb = new StringBuilder();
                // Arguments are built in order: an optional /u, an optional /allusers, then the
                // quoted file path, e.g. unregistering for all users gives  /u /allusers
                // "<dir>\mControlMCE_XP.mcl".
                if (!bRegister)
                {
                    sb.Append(" /u");
                }
                if (bAllUsers)
                {
                    sb.Append(" /allusers");
                }
                // The registration file is expected beside the assembly named by the assemblypath
                // parameter; only that assembly's directory is used.
                FileInfo fi = new FileInfo(Context.Parameters[ASM_PATH_FLAG]);
                sb.AppendFormat(" \"{0}\\{1}\"", fi.DirectoryName, sRegistrationFile);
                ProcessStartInfo psi = new ProcessStartInfo(program.ToString(), sb.ToString());
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                // UseShellExecute must be false for RedirectStandardOutput to be allowed.
                psi.UseShellExecute = false;
                Process proc = new Process();
                proc.StartInfo = psi;
                Console.WriteLine("Executing: " + psi.FileName);
                Console.WriteLine("With arguments: " + psi.Arguments);
                proc.Start();
                // Blocks setup until the registration tool exits.
                proc.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        #endregion
    }
}
