/*
 * Acts as the COM media status sink, creating one MediaStatusSession per CreateSession call and
 * keeping process-wide state in static fields. The first instance sets up the base path, the
 * unhandled-exception hook, the logger and a first server connection, and the finalizer of the
 * last instance tears them down. Sessions report media changes through NotifyServer. It reconnects
 * to the server with a doubling back-off and drops the connection on socket errors or a shutdown
 * event. The COM register functions add or remove a category key under the class key.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Configuration;

using DorsaNia.mHome.Api;
using DorsaNia.mControl.Lib;
using mControlRegApp;
using Microsoft.Win32;

namespace DorsaNia.mControl.MSASAddIn
{
    // Old-style MSAS signal sender add-in interface
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [GuidAttribute("075FC453-F236-41DA-B90D-9FBB8BBDC101")]
    interface IMediaStatusSink
    {
        [DispId(1)]
        void Initialize();
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IMediaStatusSession CreateSession();
    }
     
    // Old-style MSAS signal sender add-in
    [GuidAttribute("61C74745-1691-411D-A7EA-807CB876D27C")]
    public class MediaStatusSink : IMediaStatusSink
    {
        /// <summary>
        /// Reconnect interval bounds in milliseconds; the interval doubles with each attempt and
        /// goes back to the minimum once it passes the maximum.
        /// </summary>
        const long MIN_TICKS_TO_POLL = 1200;
        const long MAX_TICKS_TO_POLL = 615000;
        const string CATID_MediaStatusSink = @"\Implemented Categories\{FCB0C2A3-9747-4C95-9D02-820AFEDEF13F}"; // MediaStatusSink

        /// <summary>
        /// Counts live instances, so shared state is set up only by the first constructor and torn
        /// down only by the last finalizer.
        /// </summary>
        static int _instRefCount = 0;
        static long _lastConnTicks = 0;
        static long _nextCheckTicks = MIN_TICKS_TO_POLL;
        static DorsaNia.mControl.Lib.mServerAPI _mServer = null;
        static LoggingManager _logmgr = null;
        static string _sBasePath = null;
        static readonly double _mceVersion = MceUtil.GetMCEVersion();


        /// <summary>
        /// Console entry point: creating the sink starts logging and connects, then the program
        /// waits for Enter.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            MediaStatusSink msas = new MediaStatusSink();
            msas.Initialize();
            Console.WriteLine("Press 'Enter' to exit.");
            Console.ReadLine();
        }


        static internal LoggingManager Logger
        {
            get { return _logmgr; }
        }


        public MediaStatusSink()
        {
            if (_instRefCount++ == 0)
            {
                _sBasePath = Assembly.GetExecutingAssembly().Location;
                // Strips the extension, e.g. C:\App\bin\X.dll becomes C:\App\bin\X; both the
                // logger and the connection check need this to be non-empty.
                _sBasePath = _sBasePath.Substring(0, _sBasePath.LastIndexOf("."));
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                StartLogger();
                if (_logmgr != null)
                    _logmgr.AddToLog("Running under MCE version " + _mceVersion.ToString("#.#0"));
                mServerInitialize();
            }
        }

        ~MediaStatusSink()
        {
            // Finalizers run on the finalizer thread in no set order; whichever brings the count
            // to zero disconnects and closes the log.
            if ((_instRefCount = _instRefCount - 1) == 0)
            {
                mServerUninitialize();
                StopLogger();
                _sBasePath = null;
            }
        }

        public void Initialize()
        {
            if (_logmgr != null)
                _logmgr.AddToLog("MediaStatusSink - Initialized.");
        }

        public IMediaStatusSession CreateSession()
        {
            try
            {
                return new MediaStatusSession();
            }
            catch (Exception ex)
            {
                if (_logmgr != null)
                    _logmgr.LogException("MediaStatusSink - CreateSession error.", ex);
                return null;
            }
        }

        #region Server Comm.
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Thread aborts are reset and ignored; any other unhandled
            // exception is only logged.
            if (e.ExceptionObject is ThreadAbortException)
            {
                Thread.ResetAbort();
                return;
            }

            try
            {
                if (_logmgr != null)
                    _logmgr.LogException("Unhandled exception in this MCE Add-in.", (Exception)e.ExceptionObject);
            }
            catch { }
        }

        static void mServerInitialize()
        {
            long now;
            lock(typeof(MediaStatusSink))
                try
                {
                    // Ticks are 100 ns units, so dividing by 10000 gives milliseconds for
                    // comparison with the interval.
                    now = DateTime.Now.Ticks / 10000; // convert to number of milliseconds
                    // Connects only when there is no connection and more than the current interval
                    // has passed since the last attempt.
                    if (_sBasePath != null && _sBasePath.Length > 0 && _mServer == null && now - _lastConnTicks > _nextCheckTicks)
                        try
                        {
                            _lastConnTicks = now;
                            // The interval doubles on each attempt, successful or not: 1200, 2400
                            // and so on up to 614400 ms. The next doubling gives 1228800, which is
                            // over 615000, so it resets to 1200.
                            _nextCheckTicks <<= 1;
                            if (_nextCheckTicks > MAX_TICKS_TO_POLL)
                                _nextCheckTicks = MIN_TICKS_TO_POLL;

                            _mServer = new mServerAPI("MCE MSAS addin");
                            _mServer.Initialize();
                            _mServer.MessageArrived += new MessageArrivedHandler(On_mServerEvent);
                            if (_logmgr != null)
                                _logmgr.AddToLog("Connected to mServer.");
                        }
                        catch (Exception ex)
                        {
                            if (_logmgr != null)
                                _logmgr.LogException("MediaStatusSink - Initialize error.", ex);
                            // A failed attempt leaves _mServer null, so a later NotifyServer
                            // retries once the interval has passed.
                            _mServer = null;
                        }
                }
                finally {}
        }

        static void On_mServerEvent(AuServerEventMsg args)
        {
            // Event reasons other than a shutdown are ignored.
            if (args.Reason == AuServerEventReason.SHUTTING_DOWN)
            {
                if (_logmgr != null)
                    _logmgr.AddToLog("mServer is shutting down. Will try to reconnect in the background.");
                // Only the connection is dropped; NotifyServer reconnects when the next message is
                // sent.
                mServerUninitialize();
            }
        }

        static void mServerUninitialize()
        {
            lock(typeof(MediaStatusSink))
                try
                {
                    if (_mServer != null)
                    {
                        _mServer.MessageArrived -= new MessageArrivedHandler(On_mServerEvent);
                        _mServer.Dispose();
                        _mServer = null;

                        if (_logmgr != null)
                            _logmgr.AddToLog("Disconnected from mServer.");
                    }
                }
                finally {}
        }
        #endregion


        #region Logging
        static void StartLogger()
        {
            if (_logmgr == null && _sBasePath != null)
                try
                {
                    FileInfo logFilePath = new System.IO.FileInfo(_sBasePath);
                    // Logs go in a logs folder next to the assembly's folder, e.g. C:\App\bin\X
                    // gives C:\App\logs\X, and LoggingManager then adds 000.log.
                    DirectoryInfo di = new System.IO.DirectoryInfo(System.IO.Path.Combine(logFilePath.Directory.Parent.FullName, "logs"));
                    if (!di.Exists)
                        di.Create();
                    logFilePath = new System.IO.FileInfo(System.IO.Path.Combine(di.FullName, logFilePath.Name));

                    // Settings come from the configuration file, with defaults of ALL, 512 KB and
                    // 10 files. A non-numeric or out-of-range value throws and leaves logging off,
                    // and every log call checks for null.
                    string logFilter = GetConfigString("LogFilter", ELogMsgType.ALL.ToString());
                    int maxSize = Convert.ToInt32(GetConfigString("LogFileSize", "512"));
                    int generations = Convert.ToInt32(GetConfigString("LogFilesCount", "10"));

                    _logmgr = new LoggingManager(logFilePath.FullName, logFilter, maxSize, generations, false);
                }
                catch (Exception) { _logmgr = null; }
        }

        static string GetConfigString(string configStr, string defaultStr)
        {
            try {
                string s = ConfigurationManager.AppSettings[configStr];
                // A missing, empty or unreadable setting gives the default.
                if (s != null && s.Length > 0)
                    return s;
            }
            catch {}
            return defaultStr;
        }

        void StopLogger()
        {
            if (_logmgr != null)
                try
                {
                    _logmgr.AddToLog("MediaStatusSink - Terminated.");
                    _logmgr.Dispose();
                }
                finally { _logmgr = null; }
        }
        #endregion


        // To be called from the MediaStatusSession class
        public static void NotifyServer(AuServerEventMsg msg)
        {
            try
            {
                if (_logmgr != null)
                    _logmgr.AddToLog("Message to mServer: " + msg.ToString());

                // Reconnects lazily before sending, subject to the back-off interval.
                if (_mServer == null)
                    mServerInitialize();

                if (_mServer != null)
                    try
                    {
                        // A socket error drops the connection so that a later message reconnects;
                        // other exceptions are only logged.
                        _mServer.MessageToServer(msg);
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        if (_logmgr != null)
                            _logmgr.AddToLog("MediaStatusSink - NotifyServer error: mServer may be down.", ELogMsgType.ERROR);
                        mServerUninitialize();
                    }
            }
            catch (Exception ex)
            {
                if (_logmgr != null)
                    _logmgr.LogException("MediaStatusSink - NotifyServer error.", ex);
            }
        }

        #region COM registration/unregistration
        // Reregister for Shell COM object for the old-style MSAS add-ins
        [ComRegisterFunction]
        static private void Reg(String regKey)
        {
            try
            {
                // Removing the first 18 characters strips the HKEY_CLASSES_ROOT\ prefix from the
                // key passed in, so the path becomes relative to ClassesRoot; the category subkey
                // is then added under the class key.
                Registry.ClassesRoot.CreateSubKey(regKey.Substring(18) + CATID_MediaStatusSink);
                Console.WriteLine("Registerd OK, key=" + regKey);
            }
            catch
            {
                Console.WriteLine("Registerd NOT OK, key=" + regKey);
            }
        }
        
        [ComUnregisterFunction]
        static private void Unreg(String regKey)
        {
            try
            {
                // Deletes the same category subkey that Reg creates; failures are printed, not
                // thrown.
                Registry.ClassesRoot.DeleteSubKey(regKey.Substring(18) + CATID_MediaStatusSink);
                Console.WriteLine("Unegisterd OK, key=" + regKey);
            }
            catch
            {
                Console.WriteLine("Unegisterd NOT OK, key=" + regKey);
            }
        }
        #endregion
    }
}
