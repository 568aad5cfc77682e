/*
 * Custom installer for the automation server service: it registers the service to run as
 * LocalSystem with automatic start, and around that base step it restores and backs up preserved
 * files, rewrites the service config for non-default folders, and registers or unregisters a COM
 * DLL through regsvr32. Install reads the target folder from the 'destdir' parameter, normalizes
 * it and stores it in the state dictionary, and Uninstall reads it back from that saved state so
 * both phases resolve the same folder. Each custom step has its own catch, so one failing step
 * neither stops the next nor skips the base Install or Uninstall call.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Configuration.Install;
using System.Collections;
using System.ServiceProcess;
using Microsoft.Win32;

namespace DorsaNia.mServer
{
	/// <summary>
	/// RunInstaller(true) lets InstallUtil find and run this installer when it loads the assembly.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class AutomationInstaller :  Installer
	{
		/// <summary>
		/// Fallback folder when no destdir is given, and also the literal text UpdateConfigFile
		/// replaces inside the config file.
		/// </summary>
		private const string DEFAULT_PATH = @"C:\Program Files\DorsaNia\mControl";
		/// <summary>
		/// Key used both for the install-time parameter and for the entry saved into the installer
		/// state.
		/// </summary>
		private const string TARGET_DIR = "destdir";
        /// <summary>
        /// Suffix of the side copies that CopyTempFiles restores from, e.g. "web.config.cpy" next
        /// to "web.config".
        /// </summary>
        private const string TEMP_EXTENSION = ".cpy";
        /// <summary>
        /// fname is relative to the install folder. OverwriteOrMove true means the ".cpy" copy
        /// always overwrites on install and the file is moved out on uninstall. False means the
        /// copy is restored only if the file is missing, and the file is copied, not moved, on
        /// uninstall.
        /// </summary>
        private struct PreservedRecord
        {
            public string fname;
            public bool OverwriteOrMove;
            public PreservedRecord(string name, bool OverwriteOrMove)
            {
                fname = name;
                this.OverwriteOrMove = OverwriteOrMove;
            }
        }
        /// <summary>
        /// The database and licence entries are false, so an existing copy survives a reinstall and
        /// stays in place after uninstall. The config files are true, so they are replaced and
        /// moved to the backup folder.
        /// </summary>
        readonly PreservedRecord[] Files2Backup = new PreservedRecord[]{
            new PreservedRecord(@"data\mHome.mdb", false),
            new PreservedRecord(@"server\mServer.exe.lic", false),
            new PreservedRecord(@"server\mServer.exe.xml", true),
            new PreservedRecord(@"server\mServer.exe.config", true),
            new PreservedRecord("mControlDataSet.xml", true),
            new PreservedRecord("web.config", true),
            new PreservedRecord("RemotingClient.config", true)
        };
		private System.ServiceProcess.ServiceProcessInstaller mAuServerProcessInstaller;
		private System.ServiceProcess.ServiceInstaller mAuServerInstaller;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Both names come from the launcher's constants, so the registered service matches the
		/// ServiceName the service sets at run time and the display name DoStartStopService looks
		/// up.
		/// </summary>
		public AutomationInstaller()
		{
			InitializeComponent();
			mAuServerInstaller.ServiceName = AutomationLauncher._sServiceName;
            mAuServerInstaller.DisplayName = AutomationLauncher._sServiceReadableName;
        }

		#region Utilities

        protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) 
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Null username and password with LocalSystem means no credentials prompt. Adding both to
		/// Installers is what makes base.Install and base.Uninstall create and remove the service.
		/// </summary>
		private void InitializeComponent()
		{
            this.mAuServerProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.mAuServerInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // mAuServerProcessInstaller
            // 
            this.mAuServerProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.mAuServerProcessInstaller.Password = null;
            this.mAuServerProcessInstaller.Username = null;
            // 
            // mAuServerInstaller
            // 
            this.mAuServerInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.mAuServerProcessInstaller,
            this.mAuServerInstaller});

		}

        #endregion Utilities

        public override void Install(IDictionary stateSaver)
		{
			ShowMessage("******* CUSTOM INSTALLATION START *******");
			try
			{
				// Get application install folder from '/destdir' install-time parameter.
                // Note: remove the final backslash if exists and if destination
                // is not the root folder!
				string appPath = Context.Parameters[TARGET_DIR];
				// Example: "D:\Home\" becomes "D:\Home". "C:\" (length 3) is kept because trimming
				// it would leave the drive-relative "C:".
				if ( appPath == null || appPath.Length == 0 )
					appPath = DEFAULT_PATH;
				else if ( appPath.Length > 3 && appPath[appPath.Length-1] == '\\' )
					appPath = appPath.Remove(appPath.Length-1, 1);
				ShowMessage("Installation folder=" + appPath );

				// Save the value we grab to saver object, wecan retrieve this information during uninstall.
				stateSaver.Add(TARGET_DIR, appPath);

                // Order matters: CopyTempFiles may overwrite server\mServer.exe.config from its
                // ".cpy" copy, so it must run before UpdateConfigFile rewrites the paths in that
                // file.
                try { CreateNetTempFolder(); }
                catch { }

                try { CleanCachedFiles(); }
                catch { }

                try { CopyTempFiles(appPath); }
                catch { }

				try { UpdateConfigFile(appPath); }
				catch {}

				try { RegisterDlls(appPath, true); }
				catch {}
			}
			catch {}
			finally
			{
				// base.Install sits in finally, so the service is registered even if every custom
				// step failed.
				ShowMessage("******* CUSTOM INSTALLATION END *******");
				// Call the Installer base method to complete install.
				base.Install(stateSaver);
                // Runs after base.Install because the service's registry key exists only once the
                // ServiceInstaller has created it.
                try { AddDescription(); }
                catch {}
			}
		}

		//
		// This function adds sevice description strings in to the registry
		//
		private void AddDescription()
		{
			// Key name is hard-coded and must equal AutomationLauncher._sServiceName. If the key
			// is missing, OpenSubKey returns null and nothing is written.
			const string desc = @"SYSTEM\CurrentControlSet\Services\mControlServer";
			using (RegistryKey mKey = Registry.LocalMachine.OpenSubKey(desc, true))
			{
				if (mKey != null)
				{
					mKey.SetValue("Description", "mHome Automation Server is the backbone service of mControl home automation application which allows you to have total control over your home from your couch using Windows(R) Media Center Edition (MCE) or an internet browser such as Internet Explorer(R).");
				}
			}
		}


		public override void Uninstall(IDictionary savedState)
		{
			ShowMessage("******* CUSTOM UN-INSTALLATION START *******");
			try
			{
				// Get application install folder from saved context
				string appPath = (string)savedState[TARGET_DIR];
				if ( appPath == null || appPath.Length == 0 )
					appPath = DEFAULT_PATH;
				else if ( appPath.Length > 3 && appPath[appPath.Length-1] == '\\' )
					appPath = appPath.Remove(appPath.Length-1, 1);
				// Backup runs before base.Uninstall and before unregistering the DLL. Unlike the
				// other steps, its failure is printed.
				try { BackupOldFiles(appPath); }
				catch(Exception ex)
				{
					ShowMessage(ex.ToString());
				}
				try	{ RegisterDlls(appPath, false); }
				catch {}
			}
			catch {}
			finally
			{
				ShowMessage("******* CUSTOM UN-INSTALLATION END *******");
				// Call the Installer base method to complete uninstall.
				base.Uninstall(savedState);
			}
		}
        /// <summary>
        /// Example: with "web.config.cpy" present, web.config is overwritten even if it exists.
        /// "data\mHome.mdb.cpy" is copied only when mHome.mdb is absent. CopyTo leaves the ".cpy"
        /// file in place, and a failure on one entry skips only that entry.
        /// </summary>
        private void CopyTempFiles(string installDir)
        {
            FileInfo v, v2;
            foreach (PreservedRecord k in Files2Backup)
            {
                try
                {
                    v = new FileInfo(Path.Combine(installDir, k.fname));
                    v2 = new FileInfo(v.FullName + TEMP_EXTENSION);
                    if (v2.Exists)
                    {
                        if (k.OverwriteOrMove || (!v.Exists))
                            v2.CopyTo(v.FullName, true);
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Target is "backup\v" plus the version string from mServerManager, under the install
        /// folder. MoveTo throws if the destination already exists, and the per-file catch then
        /// leaves that file where it is. CopyTo overwrites an earlier backup.
        /// </summary>
        private void BackupOldFiles(string installDir)
        {
            DirectoryInfo dinfo = new DirectoryInfo(Path.Combine(installDir,
                @"backup\v" + mServerManager.GetVersion().ToString()));
            ShowMessage("Backing up current files to: " + dinfo.FullName);
            if (!dinfo.Exists) dinfo.Create();
            FileInfo fInfo;
            foreach (PreservedRecord strF in Files2Backup)
            {
                fInfo = new FileInfo(Path.Combine(installDir, strF.fname));
                if (fInfo.Exists)
                {
                    try
                    {
                        if (strF.OverwriteOrMove)
                            fInfo.MoveTo(
                                Path.Combine(dinfo.FullName, fInfo.Name));
                        else
                            fInfo.CopyTo(Path.Combine(dinfo.FullName, fInfo.Name), true);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Skipped for the default folder, since the file already holds that path. Example:
        /// installDir "D:\Home" turns every exact, case-sensitive occurrence of DEFAULT_PATH, such
        /// as DEFAULT_PATH + "\web", into "D:\Home\web".
        /// </summary>
        private void UpdateConfigFile(string installDir)
        {
            try
            {
                if (installDir == AutomationInstaller.DEFAULT_PATH) return;
                string fPath = Path.Combine(installDir, @"server\mServer.exe.config");
                string fContent = System.IO.File.ReadAllText(fPath);
                fContent = fContent.Replace(DEFAULT_PATH, installDir);
                System.IO.File.WriteAllText(fPath, fContent);
            }
            catch { }
        }
        /// <summary>
        /// Writes a batch file of del commands for the current user's Internet cache and starts it
        /// without waiting. /s makes each delete recursive and /q suppresses prompts. "*.as?x"
        /// matches any four-letter extension starting "as" and ending "x".
        /// </summary>
        private void CleanCachedFiles()
        {
            try
            {
                string strInetCahce = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                // The GUID name together with FileMode.CreateNew guarantees an existing file is
                // never overwritten; a name clash would throw instead.
                string tempBatch = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bat");
                using (StreamWriter bw = new StreamWriter(new FileStream(tempBatch, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                {
                    string strTemplate = "del \"{0}\" /s /q > nul";
                    string[] filesToDelete = new string[] { "*.as?x", "*.htc", "*.css", "*.xml", "*.js" };
                    foreach (string strDel in filesToDelete)
                    {
                        bw.WriteLine(string.Format(strTemplate,
                            Path.Combine(strInetCahce, strDel)));
                    }
                    bw.Close();
                }

                using (Process p = new Process())
                {
                    p.EnableRaisingEvents = false;
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.FileName = tempBatch;
                    ShowMessage("~~~~~ file = " + p.StartInfo.FileName);
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                ShowMessage("*** Error deleting temporary files *** ");
                ShowMessage(ex.ToString());
            }
        }


        /// <summary>
        /// The path is quoted because it may contain spaces. Example: unregistering runs "/s /u
        /// \"&lt;dir&gt;\server\LicProtector.dll\"", and /s suppresses regsvr32's message boxes.
        /// WaitForExit makes registration finish before the caller moves on.
        /// </summary>
        private void RegisterDlls(string installDir, bool isRegister)
        {
            try
            {
                string regsvr32 = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.System), "regsvr32.exe");
                string protector = Path.Combine(installDir, @"server\LicProtector.dll");
                using (Process p = new Process())
                {
                    p.EnableRaisingEvents = false;
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.FileName = regsvr32;
                    p.StartInfo.Arguments = string.Format("/s {0} \"{1}\"",
                        isRegister ? string.Empty : "/u", protector);
                    p.Start();
                    p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                ShowMessage("*** Error registering/unregistering DLL files *** ");
                ShowMessage(ex.ToString());
            }
        }
        private void CreateNetTempFolder()
        {
            if (Environment.OSVersion.Version.Major < 6)
                return;
            DirectoryInfo dinfo = new DirectoryInfo(
                Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.System))
                + @"\Microsoft.NET\Framework\v");
            CreateTempDir(new DirectoryInfo(dinfo.FullName + Environment.Version.ToString(3)));
            CreateTempDir(new DirectoryInfo(dinfo.FullName + Environment.Version.ToString(4)));
            CreateTempDir(new DirectoryInfo(Path.Combine(dinfo.Root.FullName, @"ProgramData")));
        }
        /// <summary>
        /// Does nothing if the parent folder is missing, so it never creates framework or
        /// ProgramData folders, only the "Temporary ASP.NET Files" child.
        /// </summary>
        private void CreateTempDir(DirectoryInfo parentDir)
        {
            if (parentDir.Exists)
            {
                try
                {
                    DirectoryInfo dinfo = new DirectoryInfo(
                        Path.Combine(parentDir.FullName, "Temporary ASP.NET Files"));
                    if (!dinfo.Exists)
                    {
                        ShowMessage(string.Format("Creating temp folder: \"{0}\"", dinfo.FullName));
                        System.IO.Directory.CreateDirectory(dinfo.FullName);
                    }
                }
                catch { }
            }
        }

        
        /// <summary>
        /// Writes to standard output only; whether this appears in an install log depends on the
        /// host that runs the installer.
        /// </summary>
        private static void ShowMessage(string message)
		{
			Console.WriteLine(message);
		}
	}
}
