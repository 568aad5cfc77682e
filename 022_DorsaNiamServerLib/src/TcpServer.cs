/*
 * Listens for IPv4 TCP connections on a configured port and turns short text messages from IP
 * cameras into motion notifications for their drivers. Start runs a background thread that binds,
 * listens and loops on Accept, wrapping each connection in ClientWrapper and subscribing to its
 * events. Stop closes the listener, so the blocked Accept throws and the loop ends. Each received
 * chunk is decoded, trimmed and matched to a camera by the sender's IP address. _totClients counts
 * up on accept and down on disconnect.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

#endregion

namespace DorsaNia.mServer.Lib {
    internal class TcpServer {
        private const int PACKET_SIZE = 1024;

        private int _port;
        private int _maxConnections;

        private Socket _listener;

        private Thread _listenerThread;

        private int _totClients;

        public TcpServer(int port, int maxConnections) {
            // Ports outside 1025..65535, such as 80 or 70000, throw ArgumentException before any
            // state is set.
            if(port < 1025 || port > 65535) {
                throw new ArgumentException(string.Format("Invalid server port value {0}. It should be between 1025 and {1}.", port, 65535));
            }

            _port = port;
            _maxConnections = maxConnections;
        }

        /// <summary>
        /// The finalizer runs Stop so the listening socket is closed even without an explicit call.
        /// </summary>
        ~TcpServer() {
            Stop();
        }

        public void Start() {
            _listenerThread = new Thread(_Accept_);
            _listenerThread.IsBackground = true;
            _listenerThread.Name = "mServer TCP Listener";
            _listenerThread.Priority = ThreadPriority.BelowNormal;

            _listenerThread.Start();
        }

        public void Stop() {
            if(_listenerThread != null) {
                // close the server socket
                if(_listener != null) {
                    try {
                        try {
                            // Closing the listener is what unblocks Accept on the listener thread
                            // and ends its loop.
                            _listener.Close();
                        } catch {
                            // ignored
                        }
                    } finally {
                        _listener = null;
                    }
                }

                // Waits at most 100 ms, then drops the thread reference whether or not it has
                // ended.
                _listenerThread.Join(100);
                _listenerThread = null;
            }
        }

        private void _Accept_() {
            Socket listener;
            try {
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                    ProtocolType.Tcp);
                _listener = listener;
                listener.Bind(new IPEndPoint(IPAddress.Any, _port));
                // The backlog limits pending, not-yet-accepted connections, not open clients.
                listener.Listen(_maxConnections);
            } catch(SocketException e) {
                mServerManager.LogEx("External TCP server could not listen on the configured port.", e);
                return;
            }

            bool exit = false;
            while(!exit) {
                try {
                    // accept a new connection
                    Socket client = listener.Accept();
                    var wrappedClient = new ClientWrapper(client);
                    wrappedClient.OnDisconnected += Listener_OnDisconnected;
                    wrappedClient.OnDataReceived += Listener_OnDataReceived;

                    _totClients++;

                    if(mServerManager._debugLevel >= 8) {
                        mServerManager.LogDbg("External TCP client connection received.");
                    }
                    wrappedClient.ReceiveData();
                } catch(SocketException e) {
                    // Closing the listener during Stop also lands here, so the exception is logged
                    // only while the server is marked running.
                    exit = true;

                    if(mServerManager._isRunning) {
                        mServerManager.LogEx("External TCP client socket exception.", e);
                    }
                } catch(ObjectDisposedException) {
                    exit = true;
                } catch(ThreadInterruptedException) {
                    exit = true;
                } catch(ThreadAbortException) {
                    exit = true;
                    // ResetAbort cancels the abort so the thread can leave the loop and return
                    // normally.
                    Thread.ResetAbort();
                } catch(Exception e) {
                    // Any other error is logged and the loop keeps accepting.
                    mServerManager.LogEx("Error in creating TCP client connection.", e);
                }
            }
        }

        private void Listener_OnDisconnected(ClientWrapper sender) {
            _totClients--;
            // Unsubscribing drops this server's handlers from the wrapper once its connection has
            // ended.
            sender.OnDisconnected -= Listener_OnDisconnected;
            sender.OnDataReceived -= Listener_OnDataReceived;
            if(mServerManager._debugLevel >= 8) {
                mServerManager.LogDbg("External TCP client disconnected.");
            }
        }

        private void Listener_OnDataReceived(ClientWrapper sender, byte[] data, int len) {
            var msg = new StringBuilder(Encoding.ASCII.GetString(data, 0, len));

            // strip off quotes, newlines & carriage returns
            while(msg.Length > 0 && (msg[msg.Length - 1] == '"' || msg[msg.Length - 1] == '\'' || msg[msg.Length - 1] == '\r' ||
                  msg[msg.Length - 1] == '\n')) {
                msg.Length = msg.Length - 1;
            }
            while(msg.Length > 0 && (msg[0] == '"' || msg[0] == '\'')) {
                msg.Remove(0, 1);
            }

            if(mServerManager._debugLevel >= 7) {
                mServerManager.LogDbg(string.Format("External TCP client sent {0} bytes: \"{1}\"", len, msg));
            }

            // Splits at the first '|' only, so any later '|' stays in the second part.
            string[] msgs = msg.ToString().Split("|".ToCharArray(), 2);

            // Keeps the host part of "a.b.c.d:port".
            string hostAddress = sender.Client.RemoteEndPoint.ToString().Split(':')[0]; // ignore port

            // discover from which device the IP message originated
            IEnumerator<AbstractDevice> devices = mServerManager._getDevicesEnumerator();
            while(devices.MoveNext()) {
                AbstractDevice d = devices.Current;
                // Only the first IIpCamera whose Address matches, ignoring case, is handled; the
                // loop stops after it even if parsing fails.
                if(d is IIpCamera && string.Compare(d.Address, hostAddress, true) == 0) {
                    try {
                        var status =
                                (ECamRecordingState)Enum.Parse(typeof(ECamRecordingState), msgs[1].Substring("MOTION".Length), true);
                        var driver = (ICameraDriver)mServerManager._getAdapter(d.Adapter);

                        driver.MotionDetected((ICamera)d, status);
                    } catch(Exception e) {
                        mServerManager.LogEx(
                            String.Format("Error in parsing the TCP received message [{0}]", ApiUtil.TruncateStr(msg.ToString(), 50)),
                            e
                        );
                    }
                    break;
                }
            }
        }
    }
}
