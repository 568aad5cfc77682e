/*
 * Entry point of the automation server. With no arguments it runs as a Windows service whose start
 * and stop hand off to mServerManager. With switch arguments it acts as a console tool that
 * installs, uninstalls, starts, stops or restarts that service through InstallUtil and
 * ServiceController, or runs the server inside the console. Console mode allows one process of
 * this executable name, hooks console close events so the server is stopped on Ctrl+C, window
 * close, logoff or shutdown, and otherwise stops it after Enter. Both modes pass the executable
 * location from GetAppPath, which is cached in a static field after the first call.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.IO;
using System.Configuration;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using System.Runtime.InteropServices;
using System.Diagnostics;

[assembly:ReflectionPermission(SecurityAction.RequestMinimum, Unrestricted=true)]
[assembly:SecurityPermission(SecurityAction.RequestMinimum, Unrestricted=true)]
[assembly:FileIOPermission(SecurityAction.RequestMinimum, Unrestricted=true)]

namespace DorsaNia.mServer
{
    public class AutomationLauncher : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Service key name, shared with AutomationInstaller and with the registry path in
        /// AddDescription; all must stay equal.
        /// </summary>
        internal const string _sServiceName			 = "mControlServer";
        /// <summary>
        /// Display name; DoStartStopService opens the service by this name, not by _sServiceName.
        /// </summary>
        internal const string _sServiceReadableName  = "mHome Automation Server";

        #region CONSOLE WINDOWS EVENT NOTIFICATIONS
        /// <summary>
        /// Values follow the Win32 console control event codes passed to the handler.
        /// </summary>
        public enum ConsoleEvent
        {
            CTRL_C  =0, 
            CTRL_BREAK  =1, 
            CTRL_CLOSE   =2, 
            CTRL_LOGOFF  =5,    
            CTRL_SHUTDOWN  =6
        }

        /// <summary>
        /// Returning false lets the next handler in the chain run, which for the default handler
        /// ends the process.
        /// </summary>
        public delegate bool ControlEventHandler(ConsoleEvent consoleEvent);

        #region Native Methods for handling the EVENT_HANDLER

        [ DllImport("kernel32.dll") ]
        private static extern bool SetConsoleCtrlHandler(ControlEventHandler e, bool add);
        #endregion

        /// <summary>
        /// Held in a static field so the garbage collector keeps the delegate alive while native
        /// code holds a pointer to it.
        /// </summary>
        private static ControlEventHandler evh;
        
        #endregion
        
        private enum ServiceAction
        {
            DO_REGISTER = 0,
            DO_UNREGISTER = 1
        }
        private enum StartStopAction
        {
            DO_START = 0,
            DO_STOP = 1
        }

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Caches the first result of GetAppPath; it is never cleared.
        /// </summary>
        private static string m_executablePath; // primary unit executable

        /// <summary>
        /// Any argument selects command-line mode. Otherwise ServiceBase.Run blocks, dispatching
        /// service control requests until the service stops.
        /// </summary>
        [MTAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                ProcessCmdLineArgs(args);
            }
            else
            {
                ServiceBase.Run(new AutomationLauncher()); 
            }
        }

        public AutomationLauncher()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();

            // Allows us to change the service name in the service properties easily -
            //	we don't have to also update this call.
            this.ServiceName = _sServiceName;

        }

        /// <summary>
        /// CanShutdown asks the service control manager to notify the service at system shutdown;
        /// power events are not accepted.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = false;
            this.CanShutdown = true;
        }

        /// <summary>
        /// Disposing also calls OnStop, so the manager is asked to stop again, and OnStop rethrows
        /// any failure.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                this.OnStop();
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
	
        /// <summary>
        /// Start the automation server service.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // The service handle and executable path are handed to the manager. On failure, OnStop
            // undoes a partial start, the error is written to the service's event log, and it is
            // rethrown so the start counts as failed.
            try
            {
                mServerManager.StartAutomationManager(
                    this.ServiceHandle, GetAppPath());
            }
            catch (Exception ex)
            {
                OnStop();
                this.EventLog.WriteEntry(ex.ToString(),
                    System.Diagnostics.EventLogEntryType.Error, 29991, unchecked((short)(29992)) );
                throw;
            }
        }
        //
        // Shutdown the Server and/or close any services or a console
        //
        protected override void OnStop()
        {
            // Waits 200 ms before stopping the manager. A failure is logged under the same event
            // ID as OnStart with a different category, then rethrown.
            try
            {
                System.Threading.Thread.Sleep(200);
                mServerManager.StopAutomationManager();
            }
            catch (Exception ex)
            {
                this.EventLog.WriteEntry(ex.ToString(),
                    System.Diagnostics.EventLogEntryType.Error, 29991, unchecked((short)(29993)) );
                throw;
            }
        }

        /// <summary>
        /// Codes below 128 belong to the system, and 128 to 255 are user-defined. 128 queues
        /// PerformWebUpdate on the thread pool so the control request returns at once; other user
        /// codes are ignored.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            if (command < 128)
            {  // an internal command        
                base.OnCustomCommand(command);
            }
            else
            {
                switch (command)
                {
                    case 128: // Do Web update
                        System.Threading.ThreadPool.QueueUserWorkItem(
                            new WaitCallback(PerformWebUpdate));
                        break;
                }
            }
        }

        private static string GetAppPath()
        {
            if (m_executablePath == null)
            {   // Calculate directory where primary unit executable is located
                Assembly clrAssembly = Assembly.GetEntryAssembly();
                if (clrAssembly == null)
                    throw new ApplicationException("Empty 'EntryAssembly'");
                string assemblyCodeBase = clrAssembly.EscapedCodeBase;
                Uri uri = new Uri(assemblyCodeBase);
                if (uri.Scheme == "file")
                    m_executablePath = GetLocalPath(assemblyCodeBase);
                else
                    m_executablePath = uri.ToString();
            }
            Uri codeBaseUri = new Uri(m_executablePath);
            if (codeBaseUri.Scheme == "file")
                (new FileIOPermission(
                    FileIOPermissionAccess.PathDiscovery, m_executablePath)).Demand();
            return m_executablePath;
        }
        /// <summary>
        /// Converts a file URI to a local path and appends the URI's fragment part, if any.
        /// </summary>
        internal static string GetLocalPath(string fileName)
        {
            Uri uri = new Uri(fileName);
            return 
                uri.LocalPath + uri.Fragment;
        }

        private void PerformWebUpdate(object state)
        {
        }

        /// <summary>
        /// Reading any app setting forces the configuration file to load, so a malformed config
        /// surfaces here before any command runs. The error is printed and rethrown, ending the
        /// program. ConfigurationErrorsException derives from ConfigurationException, so it must be
        /// caught first.
        /// </summary>
        private static void CheckGoodConfig()
        {
            try
            {
                string mPPath = ConfigurationManager.AppSettings[
                    "mAuServer.ConnectionString"];
            }
            catch (ConfigurationErrorsException cex)
            {
                ShowError(cex);
                throw;
            }
            catch (ConfigurationException ex)
            {
                ShowError(ex);
                throw;
            }
        }

        /// <summary>
        /// Arguments run in order, so "/p /s" stops and then starts. Switches are case-insensitive
        /// and may start with '-' or '/'. An argument without a prefix stops the loop and shows the
        /// usage text. An unknown switch also sets the usage text but lets the remaining switches
        /// run.
        /// </summary>
        private static void ProcessCmdLineArgs(string[] args)
        {
            CheckGoodConfig(); bool showMenu = false;
            foreach (string strArg in args)
            {
                if (strArg[0] != '-' && strArg[0] != '/')
                { showMenu = true; break; }
                switch (strArg.Substring(1).ToLower())
                {
                    case "install":
                    case "i":
                        DoRegistration(ServiceAction.DO_REGISTER);
                        DoStartStopService(StartStopAction.DO_START);
                        break;
                    case "uninstall":
                    case "u":
                        // Uninstall stops the service before removing it, mirroring install, which
                        // registers before starting.
                        DoStartStopService(StartStopAction.DO_STOP);
                        DoRegistration(ServiceAction.DO_UNREGISTER);
                        break;
                    case "start":
                    case "s":
                        DoStartStopService(StartStopAction.DO_START);
                        break;
                    case "stop":
                    case "p":
                        DoStartStopService(StartStopAction.DO_STOP);
                        break;
                    case "restart":
                    case "t":
                        DoStartStopService(StartStopAction.DO_STOP);
                        DoStartStopService(StartStopAction.DO_START);
                        break;
                    case "debug":
                    case "d":
                        StartAsConsole();
                        break;
                    case "run":
                    case "r":
                        StartAndStopConsole(false);
                        break;
                    default: showMenu = true;
                        break;
                }
            }
            // The usage text waits for Enter so it stays visible in a window that closes on exit.
            if (showMenu)
            {
                Console.WriteLine("Usage: application [{-|/}parameters]");
                Console.WriteLine("     mServer [/s | /start] [/p | /stop] [/t | /restart] [/d | /debug]");
                Console.WriteLine("Press 'Enter' to exit.");
                Console.ReadLine();
            }
        }
        #region Registration
        /// <summary>
        /// The InstallUtil path is built from the running CLR's major.minor.build; e.g. runtime
        /// 1.2.3 gives "&lt;system&gt;\..\Microsoft.NET\Framework\v1.2.3\InstallUtil.exe".
        /// InstallUtil then loads this executable and runs AutomationInstaller. The success message
        /// is printed once InstallUtil exits, whatever its exit code.
        /// </summary>
        private static void DoRegistration(ServiceAction action)
        {
            try
            {
                FileInfo fInfo; string installUtil;
                string arg = "\"" + GetAppPath() + "\"";
                Version version = Environment.Version;
                installUtil =
                    Environment.GetFolderPath(Environment.SpecialFolder.System) +
                    "\\..\\Microsoft.NET\\Framework\\v" +
                    version.Major.ToString() + "." +
                    version.Minor.ToString() + "." +
                    version.Build.ToString() + "\\InstallUtil.exe";
                fInfo = new FileInfo(installUtil);
                if (!fInfo.Exists)
                {
                    Console.WriteLine("Fatal error: can't register the service; missing 'InstallUtil.exe' file.");
                    System.Windows.Forms.Application.Exit();
                    return;
                }
                switch (action)
                {
                    case ServiceAction.DO_REGISTER:
                        ExecProcess(installUtil, arg, true);
                        Console.WriteLine("mServer was installed as a service.");
                        break;
                    case ServiceAction.DO_UNREGISTER:
                        ExecProcess(installUtil, "/u " + arg, true);
                        Console.WriteLine(
                            "mServer sevice was uninstalled.");
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
        #endregion Registration
        /// <summary>
        /// ServiceController accepts a display name as well as a service name. A start is issued
        /// only from Stopped, and a stop only when CanStop. WaitForStatus throws if the state is
        /// not reached within 5 seconds; ShowError prints that, and the success messages appear
        /// only when the state was reached.
        /// </summary>
        private static void DoStartStopService(StartStopAction action)
        {
            try
            {
                ServiceController aScSvc = new ServiceController(AutomationLauncher._sServiceReadableName);
                if (aScSvc != null && aScSvc.DisplayName != null && aScSvc.DisplayName.Length > 0)
                {
                    if (action == StartStopAction.DO_START && aScSvc.Status == ServiceControllerStatus.Stopped)
                    {
                        aScSvc.Start();
                        aScSvc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                        if (aScSvc.Status == ServiceControllerStatus.Running)
                            Console.WriteLine("mServer service started.");
                    }
                    else if (action == StartStopAction.DO_STOP && aScSvc.CanStop)
                    {
                        aScSvc.Stop();
                        aScSvc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                        if (aScSvc.Status == ServiceControllerStatus.Stopped)
                            Console.WriteLine("mServer service stopped.");
                    }
                }
                else
                    Console.WriteLine("mServer service is not installed.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// UseShellExecute false means name must be an executable path, not a document. waitExit
        /// blocks until the child ends.
        /// </summary>
        private static void ExecProcess(string name, string arg, bool waitExit)
        {
            Process proc = new Process();
            try
            {
                proc.StartInfo.ErrorDialog = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.FileName = name;
                proc.StartInfo.Arguments = arg;
                proc.Start();
                if (waitExit)
                    proc.WaitForExit();
            }
            catch (Exception ex)
            {
                if (!proc.StartInfo.CreateNoWindow)
                    ShowError(ex);
            }
        }

        #region Console Methods and Event Handling
        /// <summary>
        /// Each line is padded to the length of the first line and wrapped in '*', giving a box two
        /// characters wider. A longer line would stretch its row rather than be cut.
        /// </summary>
        private static void ShowConsoleLogo()
        {
            string[] strs = new string[] {
                "**********************************************************************",
                "",
                " mControl Home Automation Server",
                " Version: " + mServerManager.GetVersion(),
                " Build:   " + mServerManager.GetAppBuildNumber(),
                "",
                " Copyright(c)2005-2007 DorsaNia, Inc. All rights reserved.",
                " For further information please visit our website:",
                " www.DorsaNia.com",
                "",
                "+--------------------------------------------------------------------+",
                "| Please keep this window open to run mControl software              |",
                "| correctly, and have device macros serviced in the background.      |",
                "+--------------------------------------------------------------------+",
                "",
                " Press [Enter] to exit",
                "",
                "**********************************************************************"
            };
            int maxLen = strs[0].Length;
            for (int KEY = 0; KEY < strs.Length; KEY++)
            {
                Console.WriteLine('*'+strs[KEY].PadRight(maxLen)+'*');
            }
        }

        /// <summary>
        /// Debug mode: shows the banner and then runs the server until Enter is pressed.
        /// </summary>
        private static void StartAsConsole()
        {
            ShowConsoleLogo();
            StartAndStopConsole(true);
        }

        private static void StartAppRunLoop()
        {
            System.Windows.Forms.Application.Run();
            System.Windows.Forms.Application.ThreadException +=
                new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
        }
        /// <summary>
        /// Prints an unhandled Windows Forms thread exception and stops the server.
        /// </summary>
        private static void Application_ThreadException(object sender,
            System.Threading.ThreadExceptionEventArgs e)
        {
            Console.WriteLine("xxxx APPLICATION EXCEPTION xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            ShowError(e.Exception);
            Shutdown_mServer();
        }

        /// <summary>
        /// Removes itself first so further console events during shutdown don't re-enter. The
        /// server is stopped only if mServerManager reports it running, and exceptions are ignored.
        /// Returning false lets the default handler end the process afterwards.
        /// </summary>
        public static bool OnControlEvent(ConsoleEvent consoleEvent)
        {
            SetConsoleCtrlHandler(evh, false);
            if (mServerManager._isRunning)
            {
                try
                {
                    mServerManager.Log("Console Close Event: " + consoleEvent.ToString());
                    Shutdown_mServer();
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// GetProcessesByName includes this process, so a count above 1 means another copy is
        /// already running. The console handler is registered before the server starts. With
        /// WaitForInput ("debug") the server runs until Enter. Without it ("run") the server is
        /// stopped right after StartAutomationManager returns.
        /// </summary>
        private static void StartAndStopConsole(bool WaitForInput)
        {
            Process[] procs = Process.GetProcessesByName(
                Process.GetCurrentProcess().ProcessName);
            if (procs.Length > 1)
            {
                Console.WriteLine("\nmServer is already runnung.\nOnly one instance of mServer can be running at a time.");
                if (WaitForInput)
                    Console.ReadLine();
                return;
            }
            evh = new ControlEventHandler(OnControlEvent);
            SetConsoleCtrlHandler(evh, true);
            try
            {
                mServerManager.StartAutomationManager(
                    IntPtr.Zero, GetAppPath());
                new System.Threading.Thread(StartAppRunLoop);
                if (WaitForInput) Console.ReadLine();
                Shutdown_mServer();
            }
            catch (Exception ex)
            {
                ShowError(ex);
                Shutdown_mServer();
                if (WaitForInput) Console.ReadLine();
            }
        }
        /// <summary>
        /// Errors are printed rather than thrown, so the console handler and catch blocks can call
        /// this without a second exception escaping.
        /// </summary>
        private static void Shutdown_mServer()
        {
            try { mServerManager.StopAutomationManager(); }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        #endregion Console Methods and Event Handling

        /// <summary>
        /// Only prints the exception between banners; each caller decides whether to rethrow,
        /// continue or wait for Enter.
        /// </summary>
        private static void ShowError(Exception ex)
        {
            Console.WriteLine("\n\n** ERROR ** ERROR ** ERROR **\n\n");
            Console.WriteLine(ex.ToString());
            Console.WriteLine("\n\n** ERROR ** ERROR ** ERROR **\n" +
                "Application trerminated due to the above error. Press 'Enter' to exit.");
        }
    }
}
