/*
 * Runs an asynchronous receive loop over one accepted socket. It reads up to 1024 bytes at a time
 * into a single reused buffer and passes each chunk to OnDataReceived before it starts the next
 * read. A zero-byte read raises OnDisconnected, then shuts down, closes and clears the socket. Any
 * other failure is logged, raises OnDisconnected and closes the socket. ReceiveData must be called
 * once to start the loop.
 */
#region usings

using System;
using System.Net.Sockets;

#endregion

namespace DorsaNia.mServer.Lib {
    internal class ClientWrapper {
        private const int PACKET_SIZE = 1024;

        private Socket _client;
        private byte[] _data;

        public ClientWrapper(Socket client) {
            _data = new byte[PACKET_SIZE];
            _client = client;
        }

        public event DisconnectedHandler OnDisconnected;
        public event DataReceivedHandler OnDataReceived;

        public Socket Client {
            get {
                return _client;
            }
        }

        public void ReceiveData() {
            _client.BeginReceive(_data, 0, PACKET_SIZE, SocketFlags.None,
                StreamReceive, null);
        }

        private void StreamReceive(IAsyncResult ar) {
            int received = 0;
            try {
                received = _client.EndReceive(ar);
                // EndReceive returns 0 when the remote side has closed its end of the connection.
                if(received < 1) {
                    OnDisconnected(this);
                    try {
                        try {
                            _client.Shutdown(SocketShutdown.Both);
                            _client.Close();
                        } catch {
                            // ignored
                        }
                    } finally {
                        _client = null;
                    }
                    return;
                }

                // The next BeginReceive fills the same buffer and starts only after this handler
                // returns, so the bytes are valid only while the handler runs.
                OnDataReceived(this, _data, received);

                _client.BeginReceive(_data, 0, PACKET_SIZE, SocketFlags.None, StreamReceive, null);
            } catch(Exception ex) {
                mServerManager.LogEx("Error receiving data.", ex);
                if(_client != null) {
                    try {
                        OnDisconnected(this);
                    } catch {
                        // ignored
                    }
                    try {
                        _client.Close();
                    } catch {
                        // ignored
                    } finally {
                        _client = null;
                    }
                }
            }
        }
    }
}
