/*
 * Drives a powerline modem that is reached over TCP and speaks XML instead of raw bytes. Write
 * turns each outgoing byte command into an XML "command" document. It connects first if needed and
 * pauses so that at least 80 ms pass after the last received data. Socket reads append text to a
 * shared buffer; each complete "Response" element is cut out and parsed, and its hex parameters
 * become a byte array handed to OnPacketReceived subscribers. A revision request goes out on every
 * connect, and its reply only sets the stored version. A disconnect discards the socket, so the
 * next Connect builds a new one.
 */
using System;
using System.Text;
using System.Xml;
using System.Threading;
using System.Collections.Generic;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// Class representing the InsteonPL Hub through USRobotics EZBridge 2414E
    /// LAN Module.
    /// </summary>
    class PowerLincNet : IPlxDeviceDriver, IDisposable
    {
        /// <summary>
        /// The add and remove accessors are synchronized on the instance. TcpClient_OnDataRead
        /// holds the same lock while it parses and raises packets, so the subscriber list changes
        /// only between reads.
        /// </summary>
        public event PacketReceivedDelegate OnPacketReceived
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _packetReceived += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _packetReceived -= value; }
        }

        /// <summary>
        /// Minimum number of milliseconds between the last received data and the next write. If
        /// data arrived 30 ms ago, Write first sleeps 80 - 30 = 50 ms; if 80 ms or more have
        /// passed, it does not sleep.
        /// </summary>
        private const int MIN_RX_TICKS = 80;
        /// <summary>
        /// This is only the starting capacity of the receive buffer; the StringBuilder grows past
        /// it when partial responses pile up.
        /// </summary>
        private const int BUFLEN = 1024;

        /// <summary>
        /// Backing delegate of OnPacketReceived; ParseXmlMessage invokes it once per complete
        /// response with the decoded parameter bytes.
        /// </summary>
        private PacketReceivedDelegate _packetReceived;
        private InsteonManager _mngr;
        private string _ipAddr;
        private int _ipPort;
        /// <summary>
        /// The socket in use, which is null until CreateSocket runs and again after DeleteSocket.
        /// IsConnected and Disconnect copy it to a local before testing it, since another thread
        /// may clear it.
        /// </summary>
        private ClientSocket _tcpClient;
        /// <summary>
        /// Holds received text that has not yet formed a complete response. Reads append to it, and
        /// GetBytesFromXml removes everything up to the last complete response.
        /// </summary>
        private StringBuilder _receivedBuffer;
        /// <summary>
        /// Set only from the GetRevision reply and used here just for logging.
        /// </summary>
        private double _ezbVersion;
        private long m_lastTxTick = ApiUtil.ElapsedMilliseconds;
        /// <summary>
        /// Updated on each socket read, and Write measures its pause from it. Because it starts at
        /// construction time, a write within 80 ms of construction also waits.
        /// </summary>
        private long m_lastRxTick = ApiUtil.ElapsedMilliseconds;

        /// <summary>
        /// Stores the endpoint only; no socket exists until Connect calls CreateSocket.
        /// </summary>
        public PowerLincNet(InsteonManager mngr, string ipAddr, int ipPort)
        {
            _mngr = mngr;
            _ipAddr = ipAddr;
            _ipPort = ipPort;
            _receivedBuffer = new StringBuilder(BUFLEN);
        }

        /// <summary>
        /// Disconnect starts the close. Clearing the buffer drops any partial response so it cannot
        /// merge with data from a later connection.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            _receivedBuffer.Length = 0;
        }

        #region SOCKET CLASS HELPERS

        /// <summary>
        /// Builds a socket only when none exists, so repeated Connect calls reuse the current one.
        /// A new socket appears only after DeleteSocket has cleared the field.
        /// </summary>
        private void CreateSocket()
        {
            if (_tcpClient == null)
            {
                _tcpClient = new ClientSocket(_ipAddr, _ipPort);
                _tcpClient.OnConnected += TcpClient_OnConnected;
                _tcpClient.OnDisconnected += TcpClient_OnDisconnected;
                _tcpClient.OnError += TcpClient_OnError;
                _tcpClient.OnDataRead += TcpClient_OnDataRead;
                _tcpClient.OnDataWriten += TcpClient_OnDataWritten;
            }
        }

        /// <summary>
        /// Runs from the disconnect handler. Once the handlers are detached, events still raised by
        /// the old socket no longer reach this object.
        /// </summary>
        private void DeleteSocket()
        {
            // Closing the socket also ends its pending read, whose thread may get here at the
            // same time: the reference is taken once.
            ClientSocket tcpClient = Interlocked.Exchange(ref _tcpClient, null);
            if (tcpClient != null)
            {
                tcpClient.OnConnected -= TcpClient_OnConnected;
                tcpClient.OnDisconnected -= TcpClient_OnDisconnected;
                tcpClient.OnError -= TcpClient_OnError;
                tcpClient.OnDataRead -= TcpClient_OnDataRead;
                tcpClient.OnDataWriten -= TcpClient_OnDataWritten;
            }
        }

        #endregion

        #region IPlxDeviceDriver OVERRIDES

        /// <summary>
        /// The getter is fixed to true, so this driver always reports itself as a modem whatever
        /// the caller sets.
        /// </summary>
        public bool IsPLM
        {
            get { return true; }
            set { /* ignore setting to PLM */ }
        }

        /// <summary>
        /// Copies the field once so a concurrent DeleteSocket cannot null it between the check and
        /// the Connected read.
        /// </summary>
        public bool IsConnected
        {
            get { ClientSocket tcpClient = _tcpClient; return tcpClient != null && tcpClient.Connected; }
        }

        /// <summary>
        /// The port argument is ignored: the endpoint comes from the constructor, and the status is
        /// always reported as available.
        /// </summary>
        public EPortStatus PortStatus(string port)
        {
            return PortStatus();
        }

        public EPortStatus PortStatus()
        {
            return EPortStatus.Available;
        }

        /// <summary>
        /// The port name is ignored; the address and port given to the constructor are used.
        /// </summary>
        public bool Connect(string port)
        {
            return Connect();
        }

        /// <summary>
        /// Blocks until a handler signals or 30 seconds pass, and returns true only when the
        /// connect request was accepted and the signal arrived in time. Any exception is logged,
        /// the socket is disconnected, and false is returned.
        /// </summary>
        public bool Connect()
        {
            bool retVal;

            try
            {
                CreateSocket();

                if (!_tcpClient.Connected)
                {
                    // Manual-reset event passed with the connect request. TcpClient_OnConnected
                    // and TcpClient_OnDisconnected set any EventWaitHandle they receive as state,
                    // which ends the wait below.
                    EventWaitHandle waitToConnectEvt = new EventWaitHandle(false, EventResetMode.ManualReset);
                    if (_mngr.DebugLevel >= 5)
                    {
                        SrvUtil.mServer.LogDebug(string.Format("{0}: opened INSTEON controller [Port={1}:{2}]",
                            _mngr.PluginName, _ipAddr, _ipPort));
                        SrvUtil.mServer.LogDebug(string.Format("{0}: sending connect request to EZBridge", _mngr.PluginName));
                    }
                    retVal = _tcpClient.Connect(waitToConnectEvt);
                    if (retVal)
                    {
                        retVal = waitToConnectEvt.WaitOne(30000, _tcpClient.Connected);
                    }
                    return retVal;
                }
            }
            catch (Exception exc)
            {
                SrvUtil.mServer.LogError(string.Format("{0}: Couldn't connect to TCP port [{1}] and IP [{2}]!",
                    _mngr.PluginName, _tcpClient.Port, _tcpClient.RemoteAddress));
                SrvUtil.mServer.LogException(exc);
                // Starts closing the socket; the disconnect handler then deletes it, so the next
                // Connect creates a fresh one.
                Disconnect();
            }
            return false;
        }

        /// <summary>
        /// Only asks the socket to close. Detaching the handlers and clearing the field happen
        /// later, in TcpClient_OnDisconnected through DeleteSocket.
        /// </summary>
        public void Disconnect()
        {
            ClientSocket tcpClient = _tcpClient;
            if (tcpClient != null)
            {
                tcpClient.Disconnect(null);
            }
        }

        #endregion

        #region TCP + XML HELPERS

        /// <summary>
        /// Builds the XML text for one modem command. msg[1] selects the command name, every byte
        /// from index 2 onward becomes a numbered parameter, and msg[0] is never sent. For example,
        /// a SEND_INSTEON message with bytes 0x1A and 0x05 after the code yields parameter1 "0x1a"
        /// and parameter2 "0x5", since the hex is not padded. An unknown code throws, and Write
        /// does not catch it.
        /// </summary>
        private string GetXmlToSend(byte[] msg)
        {
            IPooledBuffer buffer = BuffersManager.GetBuffer();

            try
            {
                // When this is cleared, trailing bytes in msg are dropped and the command goes out
                // with no parameters.
                bool hasParams = true; //This command has one ore more parameter
                buffer.Append("<?xml version='1.0'?>\n");
                string cmdStr;
                switch ((EPlmFunctions)msg[1])
                {
                    case EPlmFunctions.GET_VERSION:
                        cmdStr = "GetVersion";
                        hasParams = false;
                        break;
                    case EPlmFunctions.SEND_GROUP:
                        cmdStr = "SndGrp";
                        break;
                    case EPlmFunctions.SEND_INSTEON:
                        cmdStr = "SndIns";
                        break;
                    case EPlmFunctions.SEND_X10:
                        cmdStr = "SndX10";
                        break;
                    case EPlmFunctions.START_LINKING:
                        cmdStr = "StLnk";
                        break;
                    case EPlmFunctions.CANCEL_LINKING:
                        cmdStr = "CancelLnk";
                        hasParams = false;
                        break;
                    case EPlmFunctions.SET_DEVICE:
                        cmdStr = "SetDev";
                        break;
                    case EPlmFunctions.PLM_RESET:
                        cmdStr = "RstPLM";
                        hasParams = false;
                        break;
                    case EPlmFunctions.GET_FIRST_LINK:
                        cmdStr = "GetLnk";
                        hasParams = false;
                        break;
                    case EPlmFunctions.GET_NEXT_LINK:
                        cmdStr = "GetNext";
                        hasParams = false;
                        break;
                    case EPlmFunctions.SET_CONFIG:
                        cmdStr = "SetCfg";
                        break;
                    case EPlmFunctions.GET_LINK_DATA:
                        cmdStr = "GetLnkData";
                        hasParams = false;
                        break;
                    case EPlmFunctions.LED_ON:
                        cmdStr = "LEDON";
                        hasParams = false;
                        break;
                    case EPlmFunctions.LED_OFF:
                        cmdStr = "LEDOFF";
                        hasParams = false;
                        break;
                    case EPlmFunctions.MANAGE_LINK:
                        cmdStr = "MngLnk";
                        break;
                    case EPlmFunctions.GET_CFG:
                        cmdStr = "GetCfg";
                        hasParams = false;
                        break;
                    default:
                        throw new Exception("Unknown command type received.");
                }
                buffer.AppendFormat("<command>{0}\n", cmdStr);
                // Parameter numbers start at 1 because index 2 holds the first parameter byte.
                for (int i = 2; hasParams && i < msg.Length; i++)
                {
                    buffer.AppendFormat("  <parameter{0}>0x{1}</parameter{0}>\n", i - 1, msg[i].ToString("x"));
                }
                buffer.Append("</command>\n");

                return buffer.ToString();
            }
            finally
            {
                BuffersManager.ReleaseBuffer(buffer);
            }
        }

        /// <summary>
        /// Synchronized on the instance, so appending to the shared buffer and parsing never
        /// overlap with another read or with changes to OnPacketReceived subscribers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void TcpClient_OnDataRead(System.Net.Sockets.TcpClient soc, object state)
        {
            m_lastRxTick = ApiUtil.ElapsedMilliseconds;

            string str = _tcpClient.ReceivedText;
            if (_mngr.DebugLevel >= 10)
            {
                SrvUtil.mServer.LogDebug(string.Format("{0}: EZBridge xml data received:  {1}", _mngr.PluginName, str));
            }

            // Releases any caller waiting on a handle passed as state, before the received text is
            // parsed.
            if (state != null && state is EventWaitHandle)
            {
                ((EventWaitHandle)state).Set();
            }

            if (!string.IsNullOrEmpty(str))
            {
                _receivedBuffer.Append(str);
                GetBytesFromXml();
            }
        }

        /// <summary>
        /// Parses exactly one response element. The first text under Response names it, and for
        /// listed names the text of every following Parameter element is collected. At the closing
        /// tag these texts are converted as base-16 bytes and raised as one packet. A GetRevision
        /// reply is collected the same way but only sets the version.
        /// </summary>
        private void ParseXmlMessage(string xmlStr)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(xmlStr);
            System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            XmlTextReader xml = new XmlTextReader(stream);
            // With no resolver, the reader fetches no external entities or DTDs referenced by the
            // incoming text.
            xml.XmlResolver = null;

            IList<string> bytesStr = new List<string>();
            int paramCount = 0;
            // False only for GetRevision, whose parameter is text rather than a byte and so is not
            // raised as a packet.
            bool sendMreOnRx = true;
            string respStr = string.Empty;
            try
            {
                while (xml.Read())
                {
                    switch (xml.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (xml.Name == "Response")
                            {
                                // Moves to the child text node. Its value, with newlines turned to
                                // spaces and trimmed, is the response name.
                                xml.Read();
                                respStr = xml.Value.Replace('\n', ' ').Trim();
                                switch (respStr)
                                {
                                    case "SndIns":
                                    case "GetVersion":
                                    case "SndGrp":
                                    case "SndX10":
                                    case "StLnk":
                                    case "CancelLnk":
                                    case "SetDev":
                                    case "RstPLM":
                                    case "GetLnk":
                                    case "GetNext":
                                    case "SetCfg":
                                    case "GetLnkData":
                                    case "LEDON":
                                    case "LEDOFF":
                                    case "MngLnk":
                                    case "GetCfg":
                                    case "InsStdMsg":
                                    case "InsExtMsg":
                                    case "X10Msg":
                                    case "InsLnkSts":
                                    case "BtnRpt":
                                    case "UsrRst":
                                    case "GrpEventRpt":
                                    case "LnkData":
                                        // Any nonzero count simply enables collecting Parameter
                                        // elements; the increments below never limit how many are
                                        // taken.
                                        paramCount = 1;
                                        break;

                                    case "GetRevision":
                                        paramCount = 1;
                                        sendMreOnRx = false;
                                        break;

                                    default:
                                        // Unknown response names leave collection off, so their
                                        // Parameter elements are skipped.
                                        paramCount = 0;
                                        break;
                                }
                            }
                            else if (paramCount > 0 && xml.Name.StartsWith("Parameter"))
                            {
                                xml.Read();
                                bytesStr.Add(xml.Value);
                                paramCount++;
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (xml.Name == "Response")
                            {
                                if (sendMreOnRx)
                                {
                                    bytes = new byte[bytesStr.Count];
                                    for (int idx = 0; idx < bytesStr.Count; idx++)
                                    {
                                        // Base-16 conversion accepts an optional "0x" prefix, so
                                        // "0x1a" gives 26. Text that is not hex throws
                                        // FormatException, which GetBytesFromXml does not catch.
                                        bytes[idx] = Convert.ToByte(bytesStr[idx], 16);
                                    }
                                    if (_mngr.DebugLevel >= 9)
                                    {
                                        SrvUtil.mServer.LogDebug(string.Format("{0}:{1} <=R= {2}",
                                            _tcpClient.RemoteAddress, _tcpClient.Port,
                                            SrvUtil.ConvertByteArrayToString(bytes)));
                                    }

                                    if (_packetReceived != null)
                                    {
                                        // Subscribers run on the socket's read thread while the
                                        // instance lock is held.
                                        _packetReceived(bytes);
                                    }
                                }
                                else
                                {
                                    switch (respStr)
                                    {
                                        case "GetRevision":
                                            // Parses the first parameter's text from its tenth
                                            // character onward, using the current culture's number
                                            // format; a shorter text throws.
                                            _ezbVersion = Convert.ToDouble(bytesStr[0].Substring(9));
                                            if (_mngr.DebugLevel >= 2)
                                            {
                                                SrvUtil.mServer.LogDebug(string.Format("{0}: EZBridge Version = {1:F2}",
                                                    _mngr.PluginName, _ezbVersion));
                                            }
                                            break;
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            finally
            {
                xml.Close();
            }
        }

        /// <summary>
        /// Handles every complete response, up to the last "&lt;/Response&gt;". An incomplete
        /// response after it waits in the buffer for the next read.
        /// </summary>
        private void GetBytesFromXml()
        {
            const string CLOSE_XML_TAG = "</Response>";
            string xml = _receivedBuffer.ToString();
            // The last closing tag is used so that everything before it can be cut out in one
            // step. For example, a buffer holding
            // "<Response>A</Response><Response>B</Response><Resp" is split after the second
            // closing tag, and "<Resp" stays for the next read.
            int index = xml.LastIndexOf(CLOSE_XML_TAG);
            if (index < 0)
            {
                // No complete response has arrived yet, so the text stays buffered until a later
                // read completes it.
                return;
            }

            //Remove data right to the </Response> tag
            xml = _receivedBuffer.ToString(0, index + CLOSE_XML_TAG.Length);
            _receivedBuffer.Remove(0, index + CLOSE_XML_TAG.Length);

            //Remove leading \n or \0 resulted from the method above
            while (_receivedBuffer.Length > 0 && (_receivedBuffer[0] == '\0' || _receivedBuffer[0] == '\n'))
            {
                _receivedBuffer.Remove(0, 1);
            }

            //Iterate for each XML response received
            while ((index = xml.IndexOf(CLOSE_XML_TAG)) >= 0)
            {
                try
                {
                    ParseXmlMessage(xml.Substring(0, index + CLOSE_XML_TAG.Length));
                }
                catch (XmlException exc)
                {
                    // A malformed response is only traced, so the responses after it are still
                    // parsed.
                    System.Diagnostics.Trace.TraceError(exc.ToString());
                }
                //Remove data left to the </Response> tag, plus its length
                xml = xml.Substring(index + CLOSE_XML_TAG.Length);

                // Stops once the text ends exactly at a closing tag, which is the case after the
                // last pass.
                if (xml.Length == 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Connects on demand and returns false if that fails. The result is true only when the
        /// text was sent and the write handler signalled within 5 seconds.
        /// </summary>
        public bool Write(byte[] bytes2Write)
        {
            if (!IsConnected && !Connect())
            {
                return false;
            }

            //This delay is needed while receiving / processing messages from
            //the controller, to give it some room so it can settle things
            int delay = MIN_RX_TICKS - (int)(ApiUtil.ElapsedMilliseconds - m_lastRxTick);
            // A zero or negative delay means the required gap has already passed.
            if (delay > 0)
            {
                Thread.Sleep(delay);
            }

            string xmlStr = GetXmlToSend(bytes2Write);
            if (_mngr.DebugLevel >= 9)
            {
                SrvUtil.mServer.LogDebug(string.Format("{0}:{1} =W=> {2}",
                    _tcpClient.RemoteAddress, _tcpClient.Port, SrvUtil.ConvertByteArrayToString(bytes2Write)));
                if (_mngr.DebugLevel >= 10)
                {
                    SrvUtil.mServer.LogDebug(string.Format("{0}: EZBridge xml data sent:  {1}", _mngr.PluginName, xmlStr));
                }
            }
            return Write(xmlStr);
        }

        /// <summary>
        /// TcpClient_OnDataWritten sets the handle when it arrives as state; without that signal
        /// the call returns false after 5 seconds.
        /// </summary>
        private bool Write(string command)
        {
            EventWaitHandle sentEvt = new EventWaitHandle(false, EventResetMode.ManualReset);
            return _tcpClient.SendText(command, sentEvt) && sentEvt.WaitOne(5000, false);
        }

        private void TcpClient_OnDataWritten(System.Net.Sockets.TcpClient soc, object state)
        {
            if (state != null && state is EventWaitHandle)
            {
                ((EventWaitHandle)state).Set();
            }
        }

        private void TcpClient_OnError(Exception ex, System.Net.Sockets.TcpClient socket, int errorCode)
        {
            // The error code is logged only when the error came with a socket.
            string errCodeStr = (socket == null) ? string.Empty : "Error code = " + errorCode;
            SrvUtil.mServer.LogException(string.Format("{0}: Exception in EZBridge socket operation. {1}",
                    _mngr.PluginName, errCodeStr), ex);
        }

        private void TcpClient_OnDisconnected(System.Net.Sockets.TcpClient soc, object state)
        {
            if (_mngr.DebugLevel >= 7)
            {
                SrvUtil.mServer.LogDebug(string.Format("{0}: disconnected from EZBridge", _mngr.PluginName));
            }
            if (state != null && state is EventWaitHandle)
            {
                ((EventWaitHandle)state).Set();
            }
            // Clears the field and detaches the handlers, so the next Connect builds a new socket.
            DeleteSocket();
        }

        private void TcpClient_OnConnected(System.Net.Sockets.TcpClient soc, object state)
        {
            if (_mngr.DebugLevel >= 7)
            {
                SrvUtil.mServer.LogDebug(string.Format("{0}: connected to EZBridge", _mngr.PluginName));
            }
            if (state != null && state is EventWaitHandle)
            {
                ((EventWaitHandle)state).Set();
            }
            // Asks for the revision on every connect; the reply sets the version in
            // ParseXmlMessage without raising a packet. This write runs inside the connect handler
            // and waits up to 5 seconds for its own completion.
            Write("<command>GetRevision</command>");
        }

        #endregion
    }
}
