/*
 * Registers and unregisters the add-in assembly with COM during setup by running regasm.exe as a
 * child process. It records in the installer state that registration ran. Install and Uninstall
 * first force-end any running ehmsas.exe through taskkill, then call the regasm helper; Rollback
 * skips the taskkill step. Unregistering happens only when the saved state holds the registration
 * key. Every step reports its progress and any exception to the console instead of failing the
 * setup.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Configuration.Install;
using System.Reflection;
using System.ComponentModel;
using DorsaNia.mControl.Lib;
using mControlRegApp;

// This class is instantiated by MsiExec.exe when the application is
// installed or uninstalled.

namespace DorsaNia.mControl.MSASAddIn
{
    [RunInstallerAttribute(true)]
    public class AddinInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Installer state key added once regasm has run for install; its presence is what lets a
        /// later unregister run.
        /// </summary>
        const string WAS_INSTALLED_KEY = "mServer_MSAS_ADDIN_registered";

        public override void Install(IDictionary stateSaver)
        {
            ShowMessage("INSTALL PHASE=======================================");

            RunTaskKillMsas();
            // Passing stateSaver puts the registration flag into the state that Uninstall and
            // Rollback later receive.
            RunRegAsmProcess(true, stateSaver);

            ShowMessage("====================================================");
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            ShowMessage("UNINSTALL PHASE=====================================");

            RunTaskKillMsas();
            RunRegAsmProcess(false, savedState);

            ShowMessage("====================================================");
            base.Uninstall(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            ShowMessage("ROLLBACK PHASE=======================================");

            RunRegAsmProcess(false, savedState);

            ShowMessage("====================================================");
            base.Rollback(savedState);
        } 

        /// <summary>
        /// Blocks until the child process exits; its exit code is never examined, so a failing
        /// child is not reported here.
        /// </summary>
        void RunProcess(Process p)
        {
            ShowMessage("Running = " + p.StartInfo.FileName);
            if (!String.IsNullOrEmpty(p.StartInfo.Arguments))
                ShowMessage("Arguments = " + p.StartInfo.Arguments);

            p.Start();
            p.WaitForExit();
        }

        void RunTaskKillMsas()
        {
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.FileName = "taskkill";
                    // Forcibly ends every process with the image name ehmsas.exe; a failure to
                    // launch taskkill is caught and printed.
                    p.StartInfo.Arguments = "/f /im ehmsas.exe";
                    RunProcess(p);
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.ToString());
            }
        }

        bool RunRegAsmProcess(bool isInstall, IDictionary state)
        {
            try
            {
                // Needs an MCE version of 3 or above; below that nothing is registered and false
                // is returned.
                if (MceUtil.GetMCEVersion() < 3)
                {
                    ShowMessage("This computers doesn't have Windows MCE 2005 or higher installed.");
                    return false;
                }

                string s = Assembly.GetExecutingAssembly().GetName().CodeBase;
                s = s.Replace("file:///", string.Empty).Replace('/', '\\');

                using (Process p = new Process())
                {
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    // Picks regasm from the folder of the running runtime: Environment.Version
                    // 2.0.50727.x gives v2.0.50727 through ToString(3).
                    p.StartInfo.FileName = String.Format("{0}\\Microsoft.NET\\Framework\\v{1}\\regasm.exe",
                        Environment.GetEnvironmentVariable("windir"),
                        Environment.Version.ToString(3));

                    if (isInstall)
                        p.StartInfo.Arguments = String.Format("\"{0}\" /codebase", s);
                    else
                        p.StartInfo.Arguments = String.Format("\"{0}\" /unregister", s);

                    // Install always runs regasm; unregistering runs only when the key shows that
                    // an earlier registration happened.
                    if (isInstall || (!isInstall && state.Contains(WAS_INSTALLED_KEY)))
                        RunProcess(p);

                    // Checked first because IDictionary.Add throws on a duplicate key.
                    if (isInstall && !state.Contains(WAS_INSTALLED_KEY))
                        state.Add(WAS_INSTALLED_KEY, true);

                    ShowMessage("Operation completed for IsInstall = " + isInstall);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.ToString());
                return false;
            }
        }

        static void ShowMessage(string message)
        {
            Console.WriteLine(message);
        }
    }
}
