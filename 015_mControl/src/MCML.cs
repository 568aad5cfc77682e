namespace mControl
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.IO;
    using Microsoft.MediaCenter.Hosting;
    using Microsoft.MediaCenter.UI;
    using log4net;

    /// <summary>
    /// Contains all the IAddInEntryPoint code
    /// </summary>
    public class MCML : IAddInModule, IAddInEntryPoint
    {
        private static AddInHost _mcHost;
        private static HistoryOrientedPageSession _mcSession;

        #region ContructorsIAddInModule
        /// <summary>
        /// Constructor
        /// </summary>
        public MCML()
        {}

        /// <summary>
        /// This is called first and only once.  Use it to do any startup type stuff.
        /// If this throws an exception then this add-in will die, so make sure and catch
        /// any exceptions that can be recovered from.
        /// </summary>
        /// <param name="appInfo"></param>
        /// <param name="entryPointInfo"></param>
        void IAddInModule.Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo)
        {
            Application.Logger.Debug("MCML.Initialize");
        }
        #endregion

        #region IAddInModule
        /// <summary>
        /// This is called only once, when the MCML PC dies due to either a crash or user exit.
        /// If you have any items to cleanup, do that here.  You cannot assume that the
        /// engine is running on the main GUI thread, so access to UI components is dangerous.
        /// </summary>
        public void Uninitialize()
        {
            Application.Logger.Debug("MCML.Uninitialize");
        }
        #endregion

        #region ImplementationIAddInEntryPoint
        /// <summary>
        /// Called only once at the point that the client is launched (or added to the
        /// start menu).  For MCML this is the only method that really matters and when it
        /// returns the hosting process will exit.  If you need to keep the process alive, which 
        /// is most cases here, you will need to keep a reference to the host and any other object
        /// -- background threads, workers, etc.
        /// </summary>
        /// <param name="host">Host object, is what allows us to communicate and interact with the Application.</param>
        void IAddInEntryPoint.Launch(AddInHost host)
        {
            //Here host is coming from Media Center
            //Similar to accessing a vaiable inside of a HTML file using the window.external object.

            Application.Logger.Debug("Entering MCML.Launch()");
            // The host's MediaCenterEnvironment is read before the try block, so a failure here
            // escapes Launch instead of being logged.
            Application.Logger.Debug("Hosting process version: " + host.MediaCenterEnvironment.Version.ToString());
            try
            {
                // Both the host and the session are kept in static fields so they outlive this
                // call and keep the add-in reachable after Launch returns.
                _mcHost = host;
                _mcSession = new HistoryOrientedPageSession();
                // The Application constructor records itself as Application.Current and replaces
                // the default server URL with the entry point's "URL" value.
                var app = new Application(_mcSession, host);
                app.GoToStartPage();
            }
            catch(Exception e)
            {
                // Startup failures are logged and swallowed, so Launch returns normally and the
                // add-in shows no start page.
                Application.Logger.Error("Exception starting the application.", e);
            }
            Application.Logger.Debug("Leaving MCML.Launch()");

             
        }
        #endregion
    }

    /// <summary>
    /// Taken from http://msdn.microsoft.com/en-us/library/microsoft.mediacenter.uistandard.applicationlauncher.historyorientedpagesession(vs.85).aspx
    /// </summary>
    public class Application : ModelItem
    {
        private static readonly ILog _logger;
        private HistoryOrientedPageSession session;
        private AddInHost host;
        private static Application singleApplicationInstance;
        public static int xx = 0;
        public static int zz = 0;
        /// <summary>
        /// This is the fallback server address, used until a host supplies an entry-point URL and
        /// whenever the server reports no WebServerURL.
        /// </summary>
        public static string _url = "http://localhost:29990/";

        /// <summary>
        /// The parameterless path passes a null session and host, so no URL is read, and GoToPage
        /// will only log an error.
        /// </summary>
        public Application() : this(null, null)
        {
            System.Diagnostics.Trace.WriteLine("Application constructor with NULL parameters");
            // Default constructor needed for the Code element
        }

        // Simple static constructor to allow us to use the log4net logger
        static Application()
        {
            // The logging config is looked up at a fixed path under Program Files; if the file is
            // absent, log4net runs unconfigured.
            var configFile = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Contoso Home\mControl\mControlMCML.config");
            if (configFile.Exists)
            {
                // A malformed config file is ignored so that the static constructor cannot throw
                // and leave the type unusable.
                try
                {
                    // The add-in is mostly not running in its own AppDomain so we cannot use the default XmlConfigurationAttribute mechanism based on the AppDomain Application Configuration File
                    // see http://logging.apache.org/log4net/release/config-examples.html for examples
                    log4net.Config.XmlConfigurator.Configure(configFile);

                }
                catch
                { }
            }

            // The logger is created after configuration so it picks up whatever the config file
            // set up.
            _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
           
            // Every System.Diagnostics.Trace message is forwarded into log4net at Info level.
            System.Diagnostics.Trace.Listeners.Add(new MyTraceListener());
        }
        /// <summary>Log4net logger</summary>
        public static ILog Logger{ get { return _logger; } }


        public static string ServerUrl
        {
            get
            {
                // The server's WebServerURL item wins over the entry-point URL; a null or empty
                // value, or no server, falls back to _url.
                string url = mControl.Code.LibLink.IsConnected ? (string)mControl.Code.LibLink._mServer.SystemItemsHash["WebServerURL"] : null;
                if (!String.IsNullOrEmpty(url))
                {
                    return url;
                } else
                    return _url;
            }
        }

        public static Application Current
        {get
            {
                return singleApplicationInstance;
            }
        }
        /// <summary>Constructor</summary>
        /// <param name="session"></param>
        /// <param name="host"></param>
        public Application(HistoryOrientedPageSession session, AddInHost host)
        {
            Logger.Debug("Creating application object");
            this.session = session;
            this.host = host;
            // The last-constructed instance becomes Current, including ones built through the
            // parameterless constructor.
            singleApplicationInstance = this;
            if (host != null)
            {
                // This indexes the last character, so an empty "URL" entry would throw here;
                // otherwise a trailing slash is guaranteed, so relative paths can be appended.
                _url = (string)host.ApplicationContext.EntryPointInfo["URL"];
                if (_url[_url.Length - 1] != '/')
                    _url += '/';
            }
        }

        public void GoToStartPage()
        {
            GoToPage(@"resx://mControlMCML/mControl.Resources/Default");
        }

        public void GoToCameraView()
        {
            Logger.Debug("Application.GoToCameraView");
            GoToPage(@"resx://mControlMCML/mControl.Resources/ViewCamera");
        }


        /// <param name="page"></param>
        public void GoToPage(String page)
        {
            if (session != null)
            {
                try
                {
                    // Pages receive this Application instance under the "Application" key of the
                    // page context.
                    IDictionary<String, Object> context = new Dictionary<String, Object>();
                    context["Application"] = this;

                    Logger.Debug("Going to page: " + page);

                    session.GoToPage(page, context);
                }

                catch (Exception e)
                {
                    Logger.Error("Error Going to page: " + page, e);
                }
            }
            else
            {
                Logger.Error("Null session! Error Going to page: " + page);
            }
        }

        /// <summary>needed for tracing</summary>
        private class MyTraceListener : System.Diagnostics.TraceListener
        {
            /// <summary>
            /// Write is routed to WriteLine, so every fragment becomes its own log entry.
            /// </summary>
            public override void Write(string message)
            {
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                Logger.Info(message);
            }
        }
    }
}
