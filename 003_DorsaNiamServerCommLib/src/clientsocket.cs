/*
 * Wraps a TcpClient that connects to one IPv4 endpoint and reports all activity through events.
 * Connect starts an asynchronous connect; ConfirmConnect then starts the read loop, in which
 * WaitForData arms a read and OnDataReceived stores the bytes and their UTF-8 text, raises
 * OnDataRead and arms the next read. A read of zero bytes closes the socket and raises
 * OnDisconnected. Sends are asynchronous writes that raise OnDataWriten when they complete. The
 * Received and Sent properties return their value once and then clear it, and errors go to OnError
 * or, when it has no handler, to the server log.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.CommLib
{
	public class ClientSocket
	{
		private const int BUFLEN = 1024;
		/// <summary>
		/// Applied as the send and receive timeout in milliseconds; these options govern
		/// synchronous socket calls, not the Begin/End calls this class uses.
		/// </summary>
		private const int TIMEOUT = 2000;
		
		public delegate void ConnectionDelegate(TcpClient soc, object state);
		public delegate void ErrorDelegate(Exception ex, TcpClient socket, int ErroCode);
		
		private ConnectionDelegate _oncon;
		private ConnectionDelegate _ondiscon;
		private ConnectionDelegate _ondata;
		private ConnectionDelegate _onsent;
		private ErrorDelegate _onerr;
		
		public event ConnectionDelegate OnConnected
		{
			add { _oncon += value; }
			remove { _oncon -= value; }
		}
		public event ConnectionDelegate OnDisconnected
		{
			add { _ondiscon += value; }
			remove { _ondiscon -= value; }
		}
		public event ConnectionDelegate OnDataRead
		{
			add { _ondata += value; }
			remove { _ondata -= value; }
		}
		public event ConnectionDelegate OnDataWriten
		{
			add { _onsent += value; }
			remove { _onsent -= value; }
		}
		public event ErrorDelegate OnError
		{
			add { _onerr += value; }
			remove { _onerr -= value; }
		}
		
		private AsyncCallback _rcvrCallBack;
		private AsyncCallback _sndrCallBack;
		
		private TcpClient _mainSocket;
		private IPEndPoint _remoteEP;
		/// <summary>
		/// Holds the port given to the constructor until Disconnect sets it to -1, so Port doubles
		/// as a disconnected marker.
		/// </summary>
		private int _remotePort = -1;
		
		private byte[] _dataBuffer = new byte[BUFLEN];
		private byte[] _receivedBytes;
		private byte[] _sentBytes;
		
		private String _receivedText = String.Empty;
		private String _sentText = String.Empty;
		
		public int Port
		{
			get { return _remotePort; }
		}
		public bool Connected
		{
			get { return _mainSocket.Connected; }
		}
		
		public String RemoteEndPointStr
		{
			get
			{
				return _remoteEP.ToString();
			}
		}
		public String RemoteAddress
		{
			get
			{
				// Performs a reverse DNS lookup on each read, so it can block and can throw when
				// the address does not resolve.
				return Dns.GetHostEntry(_remoteEP.Address).HostName;
			}
		}
		/// <summary>
		/// Returns the endpoint's port, the same number as Port until Disconnect runs.
		/// </summary>
		public int RemoteHost
		{
			get
			{
				return _remoteEP.Port;
			}
		}
		
		/// <summary>
		/// Read-once value: the bytes are returned and the field is cleared, so a second read
		/// returns null until more data arrives.
		/// </summary>
		public byte[] ReceivedBytes
		{
			get
			{
				byte[] bytes = null;
				if (_receivedBytes != null)
				{
					bytes = _receivedBytes;
					_receivedBytes = null;
				}
				return bytes;
			}
		}
		public String ReceivedText
		{
			get
			{
				String rec = _receivedText;
				_receivedText = String.Empty;
				return rec;
			}
		}
		
		public byte[] SentBytes
		{
			get
			{
				byte[] bytes = _sentBytes;
				_sentBytes = null;
				return bytes;
			}
		}

		public String SentText
		{
			get
			{
				String rec = _sentText;
				_sentText = String.Empty;
				return rec;
			}
		}
		
		/// <summary>
		/// The ip must be a literal IPv4 address, because IPAddress.Parse does not resolve host
		/// names. NoDelay turns off Nagle batching so small writes go out at once.
		/// </summary>
		public ClientSocket(String ip, int port)
		{
			_mainSocket = new TcpClient(AddressFamily.InterNetwork);
			_mainSocket.NoDelay = true;
			_mainSocket.SendTimeout = _mainSocket.ReceiveTimeout = TIMEOUT;
			IPAddress ipAddress = IPAddress.Parse(ip);
			_remoteEP = new IPEndPoint(ipAddress, port);
			_remotePort = port;
		}
		
		/// <summary>
		/// A true result means only that the attempt started; the outcome arrives later through
		/// OnConnected or OnError, and state is passed on to OnConnected.
		/// </summary>
		public bool Connect(Object state)
		{
    		try
    		{
				_mainSocket.BeginConnect(_remoteEP.Address, _remoteEP.Port, new AsyncCallback(ConfirmConnect), state);
				return true;
    		}
    		catch (ArgumentException ae)
    		{
    			ReportException(ae);
    		}
    		catch (InvalidOperationException ioe)
    		{
    			ReportException(ioe);
    		}
    		catch (SocketException se)
    		{
    			ReportException(se);
    		}
    		return false;
		}
		
		void ConfirmConnect (IAsyncResult asyn)
		{
			try
			{
				// EndConnect throws here when the connection failed, so the reads and OnConnected
				// below run only for a connected socket.
				_mainSocket.EndConnect(asyn);
				
				_receivedBytes = null;
				_receivedText = String.Empty;
				
				//set up receipt of data
				WaitForData();
				if (_oncon != null) _oncon(_mainSocket, asyn.AsyncState);
			}
    		catch (ObjectDisposedException ode)
    		{
    			ReportException(ode);
    		}
    		catch (SocketException se)
    		{
    			ReportException(se);
    		}
    		catch (Exception e)
    		{
    			ReportException(e);
    		}
		}
		
		public bool Disconnect(Object state)
		{
    		try
    		{
    			_remotePort = -1;
    			
    			_receivedBytes = null;
				_receivedText = String.Empty;
				
    			_mainSocket.Close();
    			if (_ondiscon != null) _ondiscon(_mainSocket, state);
    			return true;
    		}
    		catch (SocketException se)
    		{
    			ReportException(se);
    		}
    		return false;
		}
		
		void WaitForData ()
		{
			try
			{
				if  (_rcvrCallBack == null)
				{ 
					_rcvrCallBack = new AsyncCallback(this.OnDataReceived); 
				} 
				// The state passed to BeginRead is null, so OnDataRead and OnDisconnected raised
				// from the receive path always get a null state.
				_mainSocket.GetStream().BeginRead(_dataBuffer, 0, _dataBuffer.Length, _rcvrCallBack, null); 
			}
			catch(SocketException se)
			{
				ReportException(se);
			}
		}
		
		private void OnDataReceived (IAsyncResult asyn)
		{
			try
			{
				int iRx = _mainSocket.GetStream().EndRead(asyn);
				// A read of zero bytes means the peer closed the connection.
				if (iRx < 1)
				{
					_mainSocket.Close();
					if(!_mainSocket.Connected)
						if (_ondiscon != null) _ondiscon(_mainSocket, asyn.AsyncState);
				}
				else
				{
					_receivedBytes = _dataBuffer;
					
					// Only the decoded chars are kept in the text; a new decoder per read means a
					// multibyte UTF-8 character split across two reads is not rejoined.
					char[] chars = new char[iRx + 1];
					System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
					int charCount = d.GetChars(_dataBuffer, 0, iRx, chars, 0);
					_receivedText = new String(chars, 0, charCount);
					
					// Handlers should read ReceivedBytes or ReceivedText here, before WaitForData
					// arms the next read and a later read replaces the values.
					if (_ondata != null) _ondata(_mainSocket, asyn.AsyncState);
					WaitForData();
				}
			}
			catch (ArgumentException ae)
			{
				ReportException(ae);
			}
    		catch (InvalidOperationException ioe)
    		{
   				_mainSocket.Close();
				if(!_mainSocket.Connected)
					if (_ondiscon != null) _ondiscon(_mainSocket, asyn.AsyncState);
    			ReportException(ioe);
    		}
    		catch (SocketException se)
    		{
    			ReportException(se);
				if(!_mainSocket.Connected)
					if (_ondiscon != null) _ondiscon(_mainSocket, asyn.AsyncState);
    		}
    		catch (System.IO.IOException ioex)
    		{
    			_mainSocket.Close();
    			if (_ondiscon != null) _ondiscon(_mainSocket, asyn.AsyncState);
    			ReportException(ioex);
    		}
			catch (Exception e)
			{
				ReportException(e);
			}
		}
		
		private bool SendBytes (byte[] data, object state, bool isText)
		{
			try
			{
				// Nothing is sent while the server is not running; the call returns false without
				// raising OnError.
				if (!SrvUtil.mServer.IsRunning) return false;
				if (_sndrCallBack == null)
				{
					_sndrCallBack += new AsyncCallback(OnDataSent);
				}
				_mainSocket.GetStream().BeginWrite(data, 0, data.Length, _sndrCallBack, state);
				
				// Records what was queued: text is decoded back as ASCII, and byte data is stored
				// as given.
				if (isText)
					_sentText = ASCIIEncoding.ASCII.GetString(data);
				else
					_sentBytes = data;
				return true;
			}
			catch (SocketException se)
			{
				ReportException(se);
			}
			catch (ArgumentException ae)
			{
				ReportException(ae);
			}
			catch (ObjectDisposedException ode)
			{
				ReportException(ode);
			}
			catch (InvalidOperationException ioe)
			{
				ReportException(ioe);
			}
			catch (System.IO.IOException ioex)
			{
				ReportException(ioex);
			}
			return false;
		}
		
		void OnDataSent (IAsyncResult asyn)
		{
			try
			{
				_mainSocket.GetStream().EndWrite(asyn);
				if (_onsent != null) _onsent(_mainSocket, asyn.AsyncState);
			}
			catch (Exception ex)
			{
				ReportException(ex);
			}
		}

		/// <summary>
		/// Without an OnError handler the exception is logged only while the server runs. With a
		/// handler, a SocketException is passed with the socket and its ErrorCode, and any other
		/// exception with a null socket and code 0. An exception thrown while reporting is
		/// swallowed.
		/// </summary>
		private void ReportException(Exception ex)
		{
			try
			{
				if ((_onerr == null) && SrvUtil.mServer.IsRunning)
				{
					SrvUtil.mServer.LogException(
						String.Format("Unreported exception in ClientSocket class. Remote endpoint [{0}].", _remoteEP), ex);
				}
				else if (ex is SocketException)
					_onerr(ex, _mainSocket, ((SocketException)ex).ErrorCode);
				else
					_onerr(ex, null, 0);
			}
			catch{}
		}
		
		public bool SendBytes(byte[] data, object state)
		{
			return SendBytes(data, state, false);
		}
		
		/// <summary>
		/// Encodes the text as ASCII, so any character outside ASCII is sent as '?'.
		/// </summary>
		public bool SendText(String text, object state)
		{
			return SendBytes(ASCIIEncoding.ASCII.GetBytes(text), state, true);
		}
	}
}
