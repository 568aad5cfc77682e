using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Web;
using System.Collections;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.Security.Permissions;
using System.Threading;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace API
{
    /// <summary>
    /// [RELOC: this class must remain here for now (and not move into active server assembly)
    /// because it must be accessible to both web site (.aspx.cs) assembly and user config assembly]
    /// </summary>
    [PrincipalPermission(SecurityAction.Demand, Authenticated = false)]
    public static class Command
    {
        private const bool SECURE_REMOTING = false;
        /// <summary>
        /// This is necessary because the ev queue grows without bounds otherwise.
        /// </summary>
        private const int LAST_EVENTS2KEEP = 1500;
        #region variables
        // local storage to hold on to string versions of data set to return.
        // we hold off formally creating token data sets until they are requested by client
        public static bool _mustGetJs = true;
        private static string vz_data_js = string.Empty;
        private static string cfg_data_js = string.Empty;
        public static string clientPlatform = "ie";
        #endregion

        static Command()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ThreadAbortException exc = e.ExceptionObject as ThreadAbortException;
            if (exc != null)
            {
                // IGNORE: it's our abort signal
            }
        }
        #region public propertities

        /// <summary>
        /// returns the Json representation
        /// for the config'd web zones
        /// </summary>
        /// <value>string containing json data</value>
        public static string viewzones_data_js
        {
            get
            {
                return craftDataJS();
            }
        }
        /// <summary>
        /// returns the Json representation
        /// for the configuration set
        /// </summary>
        /// <value>string containing json data</value>
        public static string config_data_js
        {
            get
            {
                return craftConfigJS();
            }
        }

        #endregion

        #region Exposed / callable methods

        private static bool _bServerDown = true;
        public static event MessageArrivedHandler MessageArrived;
        public static int events_count = 0; // count shadow number when not yet constructed
        static Queue _eventsQ = new Queue(16);

        public static string PhysicalAppPath
        {
            set
            {
                _configFile = Path.Combine(value, "web.config");
                FileInfo fi = new FileInfo(_configFile);
                if (!fi.Exists)
                    throw (new FileNotFoundException(string.Format("Config file {0} is not found.", _configFile)));
            }
        }

        private static bool _channelrAlreadyRegistered = false;
        private static IAuServerExt _auServer = null;
        private static string _configFile = null;
        private static bool GetIAuServer()
        {
            if (_auServer == null)
            {
                try
                {
                    // using web.config embedded well-known client entry
                    if (!_channelrAlreadyRegistered)
                    {
                        RemotingConfiguration.Configure(_configFile, false);
                        _channelrAlreadyRegistered = true;
                    }
                }
                catch (RemotingException)
                {
                    try
                    {
                        LocalRegisterRemotingChannels();
                        LocalRegisterWellKnownClient();
                    }
                    catch (RemotingException)
                    {
                    }
                }
                WellKnownClientTypeEntry[] wlts = RemotingConfiguration.GetRegisteredWellKnownClientTypes();
                StringBuilder sb = new StringBuilder("using Channels:\n");
                foreach (WellKnownClientTypeEntry wlt in wlts)
                {
                    sb.AppendFormat("\t{0}\n", wlt.ObjectUrl);
                    try
                    {
                        _auServer = (IAuServerExt)Activator.GetObject(typeof(IAuServerExt), wlt.ObjectUrl);
                        if (_auServer == null)
                            continue;

                        int retries = 3;
                        string pingString = string.Format("{0} ({1})\nUsing remoting channel [{2}]", PingMachineName, "mControl Web Client - " + Thread.CurrentThread.ManagedThreadId, wlt.ObjectUrl);
                        while (!_auServer.Ping(pingString) && (retries--) > 0)
                            Thread.Sleep(100);
                    }
                    catch (Exception)
                    {
                        _auServer = null;
                        continue;
                    }
                    break;
                }
                if (_auServer == null)
                {
                    _bServerDown = true;
                    throw new ApplicationException("Couldn't create a remoting connection with mServer " + sb.ToString());
                }
                _evRepeater = new BroadcastEventWrapper(new MessageArrivedHandler(BroadcastMessage));
                // set up Web-side repeater wrapper
                // hook up client listener to repeater for upward linkage, if (and only if)
                // the local remoting server handle was not null
                AttachListener();
            }
            else if (_bServerDown)
            {
                AttachListener();
            }
            return (_auServer != null);
        }

        private static void AttachListener()
        {
            try
            {
                _auServer.MessageArrived += new MessageArrivedHandler(_evRepeater.LocallyHandleMessageArrived);
                _bServerDown = false;
            }
            catch (Exception)
            {
                _auServer = null;
                _bServerDown = true;
                throw;
            }
        }

        /// <summary>
        /// Registers the local TCP remoting channel
        /// </summary>
        private static void LocalRegisterRemotingChannels()
        {
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            IDictionary props = new Hashtable();
            props["name"] = "mAuServerURI.tcp";
            props["portName"] = "mAuServerURI.tcp"; // port name is 'authority name' of URI to expect 
            props["port"] = "0";
            props["priority"] = "15";
            props["secure"] = "false";
            ChannelServices.RegisterChannel(new TcpChannel(props, clientProvider, serverProvider), false);
        }

        private static void LocalRegisterWellKnownClient()
        {
            bool bRegistered = false;
            foreach (WellKnownClientTypeEntry wlt in RemotingConfiguration.GetRegisteredWellKnownClientTypes())
            {
                if (wlt.ObjectUrl.StartsWith("tcp://") && wlt.ObjectUrl.EndsWith("/mAuServerURI"))
                {
                    bRegistered = true;
                    break;
                }
            }
            if (!bRegistered)
            {
                RemotingConfiguration.RegisterWellKnownClientType(
            typeof(IAuServer), "tcp://localhost:29992/mAuServerURI");
            }
        }

        #region Connections

        private static BroadcastEventWrapper _evRepeater = null;
        public static void BroadcastMessage(AuServerEventMsg args)
        {
            _mustGetJs = true; // force getting latest data on next time
            lock (_eventsQ.SyncRoot)
            {
                _eventsQ.Enqueue(args);
                Interlocked.Exchange(ref events_count, _eventsQ.Count); // just a memento of count accessible outside side queue locking-region
            }

            // very unfotunate special-handling lump needs to be here in order to 
            // avoid an indefinite block on Ctrl-C of client from mServer.exe end
            // ref: http://support.microsoft.com/default.aspx?scid=kb;en-us;319798
            if (args.Reason == AuServerEventReason.SHUTTING_DOWN)
            {
                _bServerDown = true;
                try
                {
                    _auServer.MessageArrived -= new MessageArrivedHandler(_evRepeater.LocallyHandleMessageArrived);
                }
                catch
                {
                }
                _auServer = null;
            }
        }

        /// <summary>
        /// Each time we are polled for events, just return total amount found in past duration
        /// </summary>
        /// <returns></returns>
        public static ArrayList getQueuedEvents()
        {
            lock (_eventsQ.SyncRoot)
            {
                TimeSpan retention = TimeSpan.FromMilliseconds(LAST_EVENTS2KEEP);
                DateTime now = System.DateTime.Now;
                ArrayList newlist = new ArrayList(_eventsQ.Count);
                // dequeue and let only remaining evs be put back into _eventsQ
                while (_eventsQ.Count > 0)
                {

                    AuServerEventMsg msg = (AuServerEventMsg)_eventsQ.Dequeue();
                    if (now - msg.EventTime <= retention)
                        newlist.Add(msg);
                }
                foreach (object o in newlist)
                {
                    if (o != null)
                        _eventsQ.Enqueue(o);
                }
                return newlist;
            }
        }

        private static int GetIdFromStr(string idStr)
        {
            if (string.IsNullOrEmpty(idStr) || (idStr.StartsWith("@@") && idStr.EndsWith("@@")))
            {
                return -999999;
            }
            return Convert.ToInt32(idStr);
        }

        /// <summary>
        /// Pings the Automation Server and returns true on success
        /// </summary>
        public static bool Ping()
        {
            try
            {
                if (GetIAuServer())
                    return _auServer.Ping(PingMachineName);
            }
            catch
            {
            }
            return false;
        }
        private static string PingMachineName
        {
            get
            {
                return System.Environment.MachineName + " - " + ApiUtil.MachineIP;
            }
        }
        public static int getBuildNumber()
        {
            if (GetIAuServer())
                return _auServer.GetBuildNumber();
            return 0;
        }
        public static string getVersion()
        {
            if (GetIAuServer())
                return _auServer.GetVersion();
            return string.Empty;
        }
        public static string getWebVersion()
        {
            if (GetIAuServer())
                return _auServer.GetWebVersion();
            return string.Empty;
        }
        public static bool IsNewUpdateAvail()
        {
            return (GetIAuServer() && _auServer.IsNewUpdateAvail());
        }
        public static void PerformWebUpdate()
        {
            if (GetIAuServer())
                _auServer.PerformWebUpdate();
        }

        public static string craftConfigJS()
        {
            if (GetIAuServer())
            {
                // it's much safer when we do fetching as atomic operation
                cfg_data_js = _auServer.GetJsConfigSet();
            }
            return cfg_data_js;
        }
        public static string craftDataJS()
        {
            if (_mustGetJs && GetIAuServer())
            {
                // it's much safer when we do fetching as atomic operation
                vz_data_js = _auServer.GetJsDataSet();
                cfg_data_js = _auServer.GetJsConfigSet();
                _mustGetJs = false;
            }
            return vz_data_js;
        }

        public static string getXmlData()
        {
            if (GetIAuServer())
                return _auServer.GetXmlDataSet();
            return string.Empty;
        }

        public static bool SetConfigItemValue(string group, string key, string val)
        {
            return (GetIAuServer() && _auServer.SetConfigItemValue(GetIdFromStr(group), key, val));
        }

        public static void sendCommand(int deviceId, string function)
        {
            if (GetIAuServer())
                _auServer.SendCommand(deviceId, function);
        }

        public static void saveAction(string actIdStr, string type, string macro, string command)
        {
            if (GetIAuServer())
            {
                if (string.IsNullOrEmpty(actIdStr))
                    _auServer.AddAction(type, GetIdFromStr(macro), command);
                else
                    _auServer.UpdateAction(GetIdFromStr(actIdStr), type, GetIdFromStr(macro), command);
            }
        }
        public static void saveActionCommand(string cmdIdStr, string name, char isType, string typeName, string command)
        {
            if (GetIAuServer())
            {
                if (string.IsNullOrEmpty(cmdIdStr))
                    _auServer.AddCommand(name, isType, typeName, command);
                else
                    _auServer.UpdateCommand(GetIdFromStr(cmdIdStr), name, isType, typeName, command);
            }
        }
        public static void saveDevice(string devIdStr, string name, string address, string module, string image,
            string zone, string adapter, string protocol, string notify, string options)
        {
            if (GetIAuServer())
            {
                if (string.IsNullOrEmpty(devIdStr))
                    _auServer.AddDevice(name, address, module, image, GetIdFromStr(zone), adapter, protocol, notify, options);
                else
                    _auServer.UpdateDevice(GetIdFromStr(devIdStr), name, address, module, image, GetIdFromStr(zone), adapter, protocol, notify, options);
            }
        }
        public static void moveDeviceToNewZone(string deviceId, string newZoneId)
        {
            if (GetIAuServer())
                _auServer.MoveDeviceToNewZone(GetIdFromStr(deviceId), GetIdFromStr(newZoneId));
        }

        public static void saveActionOrder(string actionsids, string enab, string actionorder, string macIdStr)
        {
            if (GetIAuServer())
                _auServer.SaveActionOrder(GetIdFromStr(macIdStr), actionsids, enab, actionorder);
        }
        public static bool saveDeviceOrder(string str, string zone)
        {
            return (GetIAuServer() && _auServer.SaveDeviceOrder(GetIdFromStr(zone), str));
        }

        public static int saveMacro(string macroId, string zoneId, string name, string image, bool manual)
        {
            int macroid = 0;
            if (GetIAuServer())
            {
                if (string.IsNullOrEmpty(macroId))
                {
                    macroid = _auServer.AddMacro(name, GetIdFromStr(zoneId), image, manual);
                }
                else
                {
                    macroid = _auServer.UpdateMacro(GetIdFromStr(macroId), name, GetIdFromStr(zoneId), image, manual);
                }
            }
            return macroid;
        }
        public static void saveMacroEnab(string macrosIds, string enab, string orders)
        {
            if (GetIAuServer())
                _auServer.SaveMacroEnab(macrosIds, enab, orders);
        }

        public static int saveTrigger(string trigId, string name, string macroId)
        {
            if (GetIAuServer())
            {
                if (string.IsNullOrEmpty(trigId))
                    return _auServer.AddTrigger(name, GetIdFromStr(macroId));
                else
                    return _auServer.UpdateTrigger(GetIdFromStr(trigId), name, GetIdFromStr(macroId));
            }
            return -999999;
        }
        public static void saveTriggerOrder(int macId, string trigIds, string enab, string trigsOrder)
        {
            if (GetIAuServer())
                _auServer.SaveTriggerOrder(macId, trigIds, enab, trigsOrder);
        }

        public static void saveCondition(string condId, string trigId, string condType, string condExpr)
        {
            if (GetIAuServer())
            {
                if (string.IsNullOrEmpty(condId))
                    _auServer.AddCondition(condType, GetIdFromStr(trigId), condExpr);
                else
                    _auServer.UpdateCondition(GetIdFromStr(condId), condType, GetIdFromStr(trigId), condExpr);
            }
        }
        public static int saveZone(string zoneId, string name)
        {
            int zoneid = -1;
            if (GetIAuServer())
            {
                if (string.IsNullOrEmpty(zoneId))
                    zoneid = _auServer.AddZone(name);
                else
                    zoneid = _auServer.UpdateZone(GetIdFromStr(zoneId), name);
            }
            return zoneid;
        }
        public static void saveZoneOrder(string ordering)
        {
            if (GetIAuServer())
                _auServer.SaveZoneOrder(ordering);
        }
        public static void deleteAction(string actionId)
        {
            if (GetIAuServer())
                _auServer.DeleteAction(GetIdFromStr(actionId));
        }
        public static void deleteActionCommand(string cmdId)
        {
            if (GetIAuServer())
                _auServer.DeleteCommand(GetIdFromStr(cmdId));
        }
        public static void deleteDevice(string deviceId)
        {
            if (GetIAuServer())
                _auServer.DeleteDevice(GetIdFromStr(deviceId));
        }
        public static void deleteMacro(string macroId)
        {
            if (GetIAuServer())
                _auServer.DeleteMacro(GetIdFromStr(macroId));
        }
        public static void deleteTrigger(string trigId)
        {
            if (GetIAuServer())
                _auServer.DeleteTrigger(GetIdFromStr(trigId));
        }
        public static void deleteCondition(string condId)
        {
            if (GetIAuServer())
                _auServer.DeleteCondition(GetIdFromStr(condId));
        }
        public static void deleteZone(string zoneId)
        {
            if (GetIAuServer())
                _auServer.DeleteZone(GetIdFromStr(zoneId));
        }
        public static bool isDeleteCommandAllowed(string commandId)
        {
            return (GetIAuServer() && _auServer.IsDeleteCommandAllowed(GetIdFromStr(commandId)));
        }
        public static bool isDeleteZoneAllowed(string zoneId)
        {
            return (GetIAuServer() && _auServer.IsDeleteZoneAllowed(GetIdFromStr(zoneId)));
        }
        public static bool isDeleteDeviceAllowed(string deviceId)
        {
            return (GetIAuServer() && _auServer.IsDeleteDeviceAllowed(GetIdFromStr(deviceId)));
        }

        public static void loadMacro(string sMacro)
        {
            if (GetIAuServer())
                _auServer.RunMacro(GetIdFromStr(sMacro));
        }

        public static void pauseMacro(string sMacro)
        {
            if (GetIAuServer())
                _auServer.PauseMacro(GetIdFromStr(sMacro));
        }

        public static void stopMacro(string sMacro)
        {
            if (GetIAuServer())
                _auServer.StopMacro(GetIdFromStr(sMacro));
        }

        /// <summary>
        /// Send activation key to server
        /// </summary>
        /// <param name="activationKey">key to send</param>
        public static int SendActivationKey(string activationKey)
        {
            if (GetIAuServer())
            {
                _mustGetJs = true;
                return _auServer.SendActivationKey(activationKey);
            }
            return 0;
        }

        /// <summary>
        /// Do Web Activation (need some 'slack' time if connection slow!)
        /// </summary>
        /// <returns>0 on success</returns>
        public static int DoWebActivation()
        {
            if (GetIAuServer())
            {
                _mustGetJs = true;
                return _auServer.DoWebActivation();
            }
            return 0;
        }

        /// <summary>
        /// Do Web Deactivation of license
        /// </summary>
        /// <returns>0 on success</returns>
        public static int DoWebDeactivation()
        {
            if (GetIAuServer())
            {
                _mustGetJs = true;
                return _auServer.DoWebDeactivation();
            }
            return 0;
        }

        /// <summary>
        /// Get product info string
        /// </summary>
        public static string GetActivationString()
        {
            if (GetIAuServer())
                return _auServer.GetActivationString();
            return "-1";
        }

        /// <summary>
        /// Get name of registered user
        /// </summary>
        public static string GetRegisteredUser()
        {
            if (GetIAuServer())
                return _auServer.GetRegisteredUser();
            return "Unlicensed.";
        }
        /// <summary>
        /// Puts the Mserver in: Device IR Learning mode
        /// </summary>
        /// <param name="deviceId">deviceId.ToString()</param>
        /// <returns>true is request received by mServer</returns>
        public static bool StartIrLearning(string deviceId)
        {
            return (GetIAuServer() && _auServer.StartIrLearning(GetIdFromStr(deviceId)));
        }
        /// <summary>
        /// Instructs mServer to end Device IR Learning and retunr the
        /// newest learned code
        /// </summary>
        /// <param name="deviceId">deviceId.ToString()</param>
        /// <returns>true is request received by mServer</returns>
        public static bool StopIrLearning(string deviceId)
        {
            return (GetIAuServer() && _auServer.StopIrLearning(GetIdFromStr(deviceId)));
        }
        /// <summary>
        /// Sets a test Device IR CCF hex code for transmit testing.
        /// NOTE: not setting one (i.e., IR code default) returns you to regular
        /// IR code transmit settings for the Device.
        ///
        /// This code will get used in place of regular IR learned code
        /// (for Devices whose command set includes potentially more than one
        /// IR code entry).
        /// </summary>
        /// <param name="deviceId">deviceId.ToString()</param>
        /// <param name="ccfCode">ccfcode as hex, or null/empty str if needing to reset it to base IR code for Device</param>
        /// <returns>true is request received by mServer</returns>
        public static bool TestIrCode(string deviceId, string ccfCode)
        {
            return (GetIAuServer() && _auServer.TestIrCode(GetIdFromStr(deviceId), ccfCode));
        }
        /// <summary>
        /// Instruct mServer to setup user OS to ready enrollment of a new device
        /// identified generally by its base device driver name.
        ///
        /// CAVEAT: This implementation is generally limited to USB-connected devices,
        /// and drivers (.inf files) that designate a single device only to use them.
        /// </summary>
        /// <param name="baseDriverName">generic name of driver, e.g., for USB-UIRT, "usbuirt"</param>
        public static void BeginDeviceEnrollment(string baseDriverName)
        {
            if (GetIAuServer())
                _auServer.BeginDeviceEnrollment(baseDriverName);
        }

        /// <summary>
        /// Lift the device enrollment mode ("wizard") on user's request
        /// </summary>
        /// <param name="baseDriverName">generic name of driver, e.g., for USB-UIRT, "usbuirt"</param>
        public static void AbortDeviceEnrollment(string baseDriverName)
        {
            if (GetIAuServer())
                _auServer.AbortDeviceEnrollment(baseDriverName);
        }

        public static void BeginDeviceUnenrollment(string baseDriverName)
        {
            if (GetIAuServer())
                _auServer.BeginDeviceUnenrollment(baseDriverName);
        }

        public static void AbortDeviceUnenrollment(string baseDriverName)
        {
            if (GetIAuServer())
                _auServer.AbortDeviceUnenrollment(baseDriverName);
        }

        public static string GetCurrentCSS()
        {
            if (GetIAuServer())
                return _auServer.GetCurrentCSS();
            return "Blue - Static";
        }

        public static string[] GetCamFilesList(string adapterBaseName, int withinHours, string imgTypeStr)
        {
            if (GetIAuServer())
                return _auServer.GetCamFilesList(adapterBaseName, withinHours, imgTypeStr);
            return null;
        }

        public static void DeleteCamFiles(string adapterBaseName, string[] filesToDelete)
        {
            if (GetIAuServer())
                _auServer.DeleteCamFiles(adapterBaseName, filesToDelete);
        }
        #endregion

        #endregion

        #region Utility and Misc. Services

        /// <summary>
        /// Checks the log-in credentials against local stored Acl users/admin
        /// </summary>
        /// <param name="sessionID">identity check per session</param>
        /// <param name="user">user name for this session's log-in</param>
        /// <param name="pin">log-in secret</param>
        /// <returns></returns>
        internal static bool ValidateUserLogin(string sessionID, string user, string pin)
        {
            return (GetIAuServer() && EUserAccessLevel.Deny != _auServer.GetUserAccessLevel(user, pin));
        }

        public static string identifyClient(HttpRequest request)
        {
            string newClientPlatform = "mce";
            string phyPath = request.Headers.GetValues("User-Agent")[0].ToUpper();
            int length = request.PhysicalPath.LastIndexOf(Path.DirectorySeparatorChar);
            string webDirName = request.PhysicalPath.Substring(0, length);
            string dataSetName = string.Format(@"{0}/mControlDataSet.xml", webDirName);
            string manualOverride = "/mControlDatabase/overridePL";
            XmlDocument xmlDataSet = new XmlDocument();
            xmlDataSet.XmlResolver = null;
            xmlDataSet.Load(dataSetName);
            string overRide = xmlDataSet.SelectSingleNode(manualOverride).InnerText.ToUpper();
            if (overRide == "FALSE")
            {
                if (phyPath.IndexOf("MSIE ") > 0)
                {
                    if (phyPath.IndexOf("TABLET PC ") > 0)
                        newClientPlatform = "umpc";
                    else if (phyPath.IndexOf("MEDIACENTER") > 0)
                        newClientPlatform = "mce";
                    else
                        newClientPlatform = "ie";
                }
                else if (phyPath.IndexOf("FIREFOX") > 0)
                {
                    newClientPlatform = "ff";
                }
                else
                {
                    // go with IE client side rendering as default, for now
                    newClientPlatform = "ie";
                }
                clientPlatform = newClientPlatform;
                return newClientPlatform;
            }
            else
            {
                clientPlatform = overRide;
                return overRide;
            }
        }

        private static string validateCSSPlatform(string client, string path)
        {
            string returnStyle = "false";
            string currStyle = GetCurrentCSS();
            string dataSetName = string.Format("{0}/mControlDataSet.xml", path);
            string searchPattern = "/mControlDatabase/styles/stylesheet[@id='" + currStyle + "']/platforms";
            // load the whole dataSet and drill down to the relevant xpath
            XmlDocument xmlDataSet = new XmlDocument();
            xmlDataSet.XmlResolver = null;
            xmlDataSet.Load(dataSetName);
            XmlNodeList lstPlatforms = xmlDataSet.SelectNodes(searchPattern);
            try
            {
                foreach (XmlNode item in lstPlatforms[0].ChildNodes)
                {
                    if (item.Name.ToUpper() == client.ToUpper())
                    {
                        returnStyle = item.InnerText;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                //client ==null
                return "Blue - Static";
            }
            if (returnStyle != "true")
                return "Blue - Static";
            return currStyle;
        }

        public static string readData(string xmlStr, HttpRequest request)
        {
            try
            {
                // first form absolute directory path
                XsltArgumentList args = new XsltArgumentList();
                int length = request.PhysicalPath.LastIndexOf(Path.DirectorySeparatorChar);
                string webDirName = request.PhysicalPath.Substring(0, length);
                string client = identifyClient(request);
                string currStyle = validateCSSPlatform(client, webDirName);
                // declare the base names needed to form the XSLT, XML, and XPath for reading
                // disk stored XML
                string dataSetName = string.Format(@"{0}/mControlDataSet.xml", webDirName);
                string chosenStyle = "/mControlDatabase/styles/stylesheet[@id='" + currStyle + "']";
                ArrayList parmsNames = new ArrayList();
                ArrayList parmsValues = new ArrayList();
                int count = 0;
                // get dataset into an XmlDocument
                XmlDocument xmlDataSet = new XmlDocument();
                xmlDataSet.XmlResolver = null;
                xmlDataSet.Load(dataSetName);
                XmlNodeList lstStyleSheets = xmlDataSet.SelectNodes(chosenStyle);
                foreach (XmlNode item in lstStyleSheets[0].ChildNodes)
                {
                    if (item.Name.ToUpper() == client.ToUpper())
                    {
                        try
                        {
                            foreach (XmlElement itm in item.ChildNodes)
                            {
                                //only element nodes carry parameters;
                                //comment and whitespace nodes are ignored
                                switch (itm.NodeType)
                                {
                                    case XmlNodeType.Element:
                                        parmsNames.Add(itm.GetAttribute("name"));
                                        parmsValues.Add(itm.GetAttribute("value"));
                                        break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                for (count = 0; count < parmsNames.Count; count++)
                    args.AddParam(parmsNames[count].ToString(), string.Empty, parmsValues[count].ToString());
                switch (xmlStr.ToUpper())
                {
                    case "SETTINGS":
                        try
                        {
                            args.AddParam("licensedTo", string.Empty, GetRegisteredUser());
                        }
                        catch (ApplicationException)
                        {
                            // forget it, there's no mServer running
                        }
                        try
                        {
                            args.AddParam("version", string.Empty, getVersion());
                            args.AddParam("build", string.Empty, getBuildNumber());
                        }
                        catch (ApplicationException)
                        {
                            // could be no mServer
                            args.AddParam("version", string.Empty, "(local)");
                            args.AddParam("build", string.Empty, "(unknown)");

                        }
                        break;
                    default:
                        break;
                }

                // yet more names for opening up the desired XSLT/XML/XPath
                string xmlDocName = string.Format(@"{0}/xslt/{1}/{2}.xslt", webDirName, client, xmlStr);
                string htmlFragmentXpath = string.Format(@"{0}/xml/{1}.xml", webDirName, xmlStr);
                CheckFile(xmlDocName);
                CheckFile(htmlFragmentXpath);
                // load the XML data that we'll be rendering via transform
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(htmlFragmentXpath);

                // Open and load our pre-opened XML zones & macro data and file
                XslCompiledTransform trans = new XslCompiledTransform();
                trans.Load(xmlDocName);

                // Perform transform, and hold on to resulting HTML in a string
                StringWriter stringWriter = new StringWriter();
                trans.Transform(doc, args, stringWriter);
                stringWriter.Close();
                return stringWriter.ToString();
            }
            catch (Exception ex)
            {
                StringBuilder text = new StringBuilder(ex.ToString());
                text.Replace("\n", "<br/>\n");
                text.Replace(" ", "&nbsp;");
                return string.Format("<H1>ERROR:***</H1><div style='errorText'>{0}</div>", text);
            }
        }

        private static void CheckFile(string fname)
        {
            FileInfo fi = new FileInfo(fname);
            if (!fi.Exists)
                throw (new ApplicationException(fi.FullName + " file not found!"));
        }
        #endregion
    }
}
