#region Using directives

using System;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Text;
using DorsaNia.mServer.Api;
using M=DorsaNia.mServer.Api.SrvUtil;
using H=DorsaNia.mHome.Api.ApiUtil;

#endregion

namespace DorsaNia.mServer.CommLib
{
	/// <summary>
	/// Provides the base functionality for port handling.
	/// - Port setup management via Win ports API.
	/// - Port traffic log to debug log.
	/// - Rx buffering, thread safe reads.
	/// - Tx blocking call.
	/// </summary>
	public abstract class BufferedComm : IDisposable
	{
		private const int MIN_TIME_CLOSE_TO_OPEN = 80;

		private string					m_portname = "COM1";
		private bool					m_online;
		private bool					m_auto;
		private Exception				m_rxException;
		private bool					m_rxExceptionReported;
		private SerialPort			m_serPort;

		// Thread safe setting of both properties implies lock
		protected long				m_lastTxTick;
		protected long				m_lastRxTick;

		protected const short	QUEUEMPTY		= -1;
		protected const int		MAX_QUEU_LEN	= 4096;
		private byte[]				rcvQ			= new byte[MAX_QUEU_LEN];
		private int					rcvQFront;
		private int					rcvQEnd;
		private int					rcvQFrontPeek;
		private object				_synchLock		= new object();
		private int					_debugLevel;
		private enum ELogAs			{ READ, WRITE };

		/// <summary>
		/// Provide a subclass with the opportunity to filter and handle input on the fly.
		/// </summary>
		protected abstract void OnRxChar(byte ch);

		public string CommPortName 
		{ 
			get { return m_portname; }
			set { if(value == String.Empty) throw new ArgumentException("Empty port name is not allowed."); 
				m_portname = value; }
		}

		protected int DebugLevel 
		{ 
			get { return _debugLevel; }
			set { _debugLevel = value; }
		}

		/// <summary>
		/// BufferedComm constructor
		/// </summary>
		public BufferedComm(int debugLevel)
		{
			_debugLevel = debugLevel;
			FlushRcvBuf();
		}

		/// <summary>
		/// Returns the Port status.
		/// </summary>
		/// <returns>EPortStatus</returns>
		public virtual EPortStatus PortStatus(string portName)
		{
			string[] names = SerialPort.GetPortNames();
			// Mono lists only /dev/ttyS*: a port that stands under its name (a device, or a link to one) is listed too.
			if(File.Exists(portName)) names = new string[] { portName };
			foreach(string name in names)
			{
				if(String.Compare(portName, name, true) == 0) 
				{
					// The port this instance already holds is reported without a test open, since
					// opening it again would fail as reserved.
					if(String.Compare(m_portname, name, true) == 0 && Online) return EPortStatus.Available;
					try 
					{
						SerialPort port = new SerialPort(portName);
						port.Open();
						port.Close();
						// Gives the driver time to release the port before anyone opens it again.
						Thread.Sleep(MIN_TIME_CLOSE_TO_OPEN);
						return EPortStatus.Available;
					}
					catch(UnauthorizedAccessException)
					{
						return EPortStatus.Unavailable;
					}
				}
			}
			return EPortStatus.Absent;
		}

		/// <summary>
		/// Open the port to be used
		/// </summary>
		public virtual bool Open()
		{
			lock(_synchLock)
			{
				FlushRcvBuf();
				// The receive buffer is flushed even when the port is already open, which discards
				// any unread bytes.
				if(m_online) return false;
				CommBaseSettings settings = CommSettings();
				m_serPort = new SerialPort(settings.m_portName);
				m_portname = settings.m_portName;
				m_serPort.Open();
				// Online is taken from the port itself right after Open, so a failed open leaves
				// it false even when no exception is thrown.
				m_online = m_serPort.IsOpen;
				m_serPort.BaseStream.Flush();
				// A configured timeout of 0 becomes -1, which SerialPort treats as an infinite
				// wait.
				m_serPort.ReadTimeout = settings.m_readTimeout == 0 ? -1 : settings.m_readTimeout;
				m_serPort.WriteTimeout = settings.m_writeTimeout == 0 ? -1 : settings.m_writeTimeout;
				m_serPort.BaudRate = settings.m_baudRate;
				m_serPort.DataBits = settings.m_dataBits;
				m_serPort.Parity = settings.m_parity;
				m_serPort.StopBits = settings.m_stopBits;
				m_serPort.Handshake = settings.m_handShake;
				m_serPort.Encoding = settings.m_encoding;
				m_serPort.NewLine = settings.m_mewLine;
				m_serPort.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);
				m_serPort.ErrorReceived += new SerialErrorReceivedEventHandler(OnReceiveError);
				m_serPort.PinChanged += new SerialPinChangedEventHandler(OnPinChang);
				// Mono raises no DataReceived: a reader thread takes the bytes as they arrive.
				if(Environment.OSVersion.Platform == PlatformID.Unix) new Thread(PollRx) { IsBackground = true }.Start(m_serPort);
				m_rxException = null;
				m_rxExceptionReported = false;
				m_auto = false;
				// Auto reopen stays off until AfterOpen succeeds, so a failing AfterOpen cannot
				// trigger a reopen loop through CheckOnline.
				if(AfterOpen()) 
				{ 
					m_auto = settings.m_autoReopen;
					DTR = settings.m_dataTerminalReady;
					return true; 
				}
				// Close runs BeforeClose(false) and waits MIN_TIME_CLOSE_TO_OPEN before the false
				// return.
				Close();
				return false;
			}
		}

		private void QueuRxChars(byte[] data)
		{
			foreach(byte b in data)
			{
				lock(_synchLock)
				{
					// Store first, then wrap the end index to 0 once it reaches the array length.
					// With 4096 slots, writing slot 4095 leaves the end at 0.
					rcvQ[rcvQEnd++] = b;
					// Compares against the array length, not MAX_QUEU_LEN, so the wrap always
					// matches the real buffer size.
					Interlocked.CompareExchange(ref rcvQEnd, 0, rcvQ.Length);
					// Front equal to end means empty, so a full ring cannot be told apart from an
					// empty one. The overrun is thrown when the write catches up with the front,
					// so at most 4095 bytes can be held.
					if(rcvQFront == rcvQEnd) ThrowException("Rx buffer overrun");
				}
				// Logging and the subclass callback run outside the lock, so they cannot block
				// readers that take the same lock.
				LogByte(b, ELogAs.READ);
				OnRxChar(b);
			}
		}

		/// <summary>
		/// OnDataReceived event handler for the Serial Port.
		/// </summary>
		/// <param name="sender">Who created this event.</param>
		/// <param name="e">Event arguments.</param>
		private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			if(DebugLevel >= 11) M.mServer.LogDebug(m_portname + ": SerialDataReceivedEventArgs = SerialSata." + e.EventType);
			switch (e.EventType)
			{
				case SerialData.Eof:
					if(DebugLevel >= 10) M.mServer.LogDebug(String.Format("{0}: received [EOF]",m_portname));
					break;
				case SerialData.Chars:
					break;
				default:
					return;
			}

			ReadRx();
		}

		private void PollRx(object port)
		{
			SerialPort p = (SerialPort)port;
			while(p.IsOpen)
			{
				try { if(p == m_serPort && p.BytesToRead > 0) ReadRx(); else Thread.Sleep(5); }
				catch(Exception) { Thread.Sleep(5); }
			}
		}

		private void ReadRx()
		{
			// Only the bytes counted now are read, so Read does not wait for more.
			int n = m_serPort.BytesToRead;
			if(n > 0)
			{
				byte[] datas = new byte[n];
				// SerialPort.read() is blocking until the buffer contains at least one byte
				m_serPort.Read(datas, 0, n);
				Interlocked.Exchange(ref m_lastRxTick, H.ElapsedMilliseconds);
				if(DebugLevel >= 10) M.mServer.LogDebug(String.Format("{0}: received packet {1}", m_portname, M.ConvertByteArrayToString(datas, 0, n)));
				try
				{
					QueuRxChars(datas);
				}
				catch(CommPortException ex)
				{
					// Kept for CheckOnline, since nothing catches on the serial event thread.
					m_rxException = ex;
					m_rxExceptionReported = false;
					OnRxException(ex);
				}
			}
		}

		/// <summary>
		/// OnError event handler for the Serial Port.
		/// </summary>
		/// <param name="sender">Who created this event.</param>
		/// <param name="e">Event arguments.</param>
		private void OnReceiveError(object sender, SerialErrorReceivedEventArgs e)
		{
			if(DebugLevel >= 11) M.mServer.LogDebug(m_portname + ": SerialErrorReceivedEventArgs = SerialError." + e.EventType);
			// Marks the error as pending, so CheckOnline will raise it once. It is also
			// chained into later exceptions.
			m_rxExceptionReported = false;
			string info = String.Format("{0} port error: {1}", m_portname, e.EventType);
			if(m_rxException == null)
			{
				m_rxException = new CommPortException(info);
			}
			else
			{
				// Each later error wraps the previous one, so the whole chain stays visible.
				m_rxException = new CommPortException(info, m_rxException);
			}
		}

		private void OnPinChang(object sender, SerialPinChangedEventArgs e)
		{
			if(DebugLevel >= 11) M.mServer.LogDebug(m_portname + ": SerialPinChangedEventArgs = SerialPinChange." + e.EventType);
			OnStatusChange(e.EventType);
		}

		/// <summary>
		/// Blocking Send bytes from Tx buffer
		/// </summary>
		/// <param name="tosend">bytes</param>
		protected virtual void Send(byte[] tosend)
		{
			LogBytes(tosend, ELogAs.WRITE);

			CheckOnline();
			m_serPort.Write(tosend, 0, tosend.Length);
			Interlocked.Exchange(ref m_lastTxTick, H.ElapsedMilliseconds);
		}

		/// <summary>
		/// Send one char
		/// </summary>
		/// <param name="tosend">1 bytes</param>
		protected virtual void Send(byte tosend)
		{
			byte[] b = new byte[1];
			b[0] = tosend;
			Send(b);
		}

		/// <summary>
		/// Logging
		/// </summary>
		private void LogByte(byte b, ELogAs op)
		{
			if(DebugLevel >= 9)
			{
				byte[] tmp = new byte[1];
				tmp[0] = b;
				LogBytes(tmp, op);
			}
		}

		/// <summary>
		/// Logging
		/// </summary>
		private void LogBytes(byte[] b, ELogAs op)
		{
			if(DebugLevel >= 9) M.mServer.LogDebug(String.Format("{0} {1} {2}", m_portname, op == ELogAs.WRITE ? "=W=>" : "<=R=", M.ConvertByteArrayToString(b)));
		}

		/// <summary>
		/// Close the port.
		/// </summary>
		public virtual void Close()
		{
			if(m_online)
			{
				if(DebugLevel >= 9) M.mServer.LogDebug(String.Format("Port {0} closed.", m_portname));
				m_auto = false;
				BeforeClose(false);	// A subclass can do some shutting down before port is left
				InternalClose();		// Shut down the port
				m_rxException = null;
				m_rxExceptionReported = false;
			}
		}

		private void InternalClose()
		{
			m_online = false;
			m_serPort.Close();
			FlushRcvBuf();
			Thread.Sleep(MIN_TIME_CLOSE_TO_OPEN);
		}

		public virtual void Dispose()
		{
			Close();
			GC.SuppressFinalize(this);
		}

		~BufferedComm()
		{
			Dispose();
		}

		public bool Online
		{
			get 
			{ 
				if(!m_online) return false;
				return CheckOnline();
			}
		}

		private bool CheckOnline()
		{
			// Exception are fetched from Rx handler
			if(m_rxException != null && !m_rxExceptionReported) 
			{
				// Set before throwing, so each Rx error is raised only once.
				m_rxExceptionReported = true;
				ThrowException("Rx error");
			}

			// Test the port reason for being offline
			else if(m_online) 
					{ if(m_serPort.IsOpen) return true; ThrowException("Offline - error 1"); }
			else 
			{ if(m_auto && Open()) return true; ThrowException("Offline - error 2"); }

			return false;
		}

		public virtual void Flush()
		{
			CheckOnline();
			m_serPort.BaseStream.Flush();
		}

		protected void ThrowException(string reason)
		{
			// Any thrown error first closes the port with the error flag, so the caller always
			// sees it offline afterwards.
			if(m_online) 
			{ 
				BeforeClose(true); 
				InternalClose(); 
			}
			// Attaches the pending Rx error as the inner exception when there is one.
			if(m_rxException == null) throw new CommPortException(reason);
			throw new CommPortException(reason, m_rxException);
		}

		/// <summary>
		/// Clear the receive buffer
		/// </summary>
		protected void FlushRcvBuf()
		{
			// rcvQ array shouldn't be touched while receiving
			lock(_synchLock)
			{
				Interlocked.Exchange(ref rcvQFront, 0);
				Interlocked.Exchange(ref rcvQEnd, 0);
				Interlocked.Exchange(ref rcvQFrontPeek, 0);
			}
		}

		/// <summary>
		/// Updates the FrontOfRcvQ pointer
		/// Need synchronizing due to PeekReceivedByte() may be running
		/// </summary>
		protected void AcceptPeekedData()
		{
			// Commits every byte peeked so far by moving the read front up to the peek position.
			Interlocked.Exchange(ref rcvQFront, rcvQFrontPeek);
		}
		
		/// <summary>
		/// Updates the rcvQFrontPeek pointer
		/// Need synchronizing due to PeekReceivedByte() may be running
		/// </summary>
		protected void SyncPeekPointer()
		{
			// Discards any peek progress, so the next peek starts at the first unread byte.
			Interlocked.Exchange(ref rcvQFrontPeek, rcvQFront);
		}

		/// <summary>
		/// Return one byte from the Rx buffer
		/// </summary>
		protected short GetReceivedByte()
		{
			short b;

			lock(_synchLock)
			{
				if(rcvQFront != rcvQEnd)
				{
					b = rcvQ[rcvQFront++];
					Interlocked.CompareExchange(ref rcvQFront, 0, rcvQ.Length);
				}
				else 
				{
					b = QUEUEMPTY;
				}
			}
			
			return b;
		}

		protected byte[] GetReceivedBytes()
		{
			int n = AvailBytesCount;
			byte[] buf = new byte[n];
			for(int i=0; i < n; i++)
			{
				// Assumes nothing else consumes between the count and the reads. Otherwise
				// QUEUEMPTY (-1) would be stored as 255.
				buf[i] = (byte)GetReceivedByte();
			}
			return buf;
		}

		/// <summary>
		/// Return one byte from the Rx buffer without removing it
		/// </summary>
		protected short PeekReceivedByte()
		{
			short b;

			lock(_synchLock)
			{
				// Peek has its own index, so bytes stay in the queue until AcceptPeekedData or a
				// read moves the front.
				if(rcvQFrontPeek != rcvQEnd)
				{
					b = rcvQ[rcvQFrontPeek++];
					Interlocked.CompareExchange(ref rcvQFrontPeek, 0, rcvQ.Length);
				}
				else 
				{
					b = QUEUEMPTY;
				}
			}
			
			return b;
		}

		/// <summary>
		/// Return one byte from the Rx buffer without removing it
		/// Fill buffer with n bytes
		/// </summary>
		protected short PeekReceivedByte(int nBytes)
		{
			// Peeks nBytes+1 bytes and returns the last, or QUEUEMPTY as soon as the queue runs
			// dry. With nBytes 0 it returns the next byte.
			if(nBytes < 0) throw new ArgumentException("Illegal value " + nBytes + " in call to 'PeekBytes()'");
			int	 n = nBytes;
			short b;
			do
			{
				b = PeekReceivedByte();
			}
			while(n-- > 0 && b != QUEUEMPTY);
			return b;
		}

		protected int AvailBytesCount
		{
			get
			{
				lock(_synchLock)
				{
					// Handles the wrap. With front 4090 and end 6 the count is 4096+6-4090 = 12.
					if(rcvQEnd >= rcvQFront) return rcvQEnd - rcvQFront;
	
					else return rcvQ.Length + rcvQEnd - rcvQFront;
				}
			}
		}

		protected bool RTS
		{ 
			get { return m_serPort.RtsEnable; }
			set { m_serPort.RtsEnable = value; }
		}

		protected bool DTR
		{ 
			get { return m_serPort.DtrEnable; }
			set { m_serPort.DtrEnable = value; }
		}

		protected bool Break
		{ 
			get { return m_serPort.BreakState; }
			set { m_serPort.BreakState = value; }
		}

		protected virtual CommBaseSettings CommSettings()
		{
			CommBaseSettings s = new CommBaseSettings();
			// Keeps the default port name when none is set.
			if(m_portname != null && m_portname.Length > 0) s.m_portName = m_portname;
			return s;
		}

		/// <summary>
		/// A subclass has the opportunity to do 
		/// some tasks after port open.
		/// Return false to fail the port opening.
		/// true means subclass did succeed.
		/// </summary>
		protected virtual bool AfterOpen()
		{
			return true;
		}

		/// <summary>
		/// A subclass has the opportunity to do 
		/// some tasks before being closed.
		/// The error flag is set when Close() was cause by
		/// an error (exception)
		/// </summary>
		protected virtual void BeforeClose(bool error)
		{
			// Do nothing
		}

		/// <summary>
		/// Notify changes in modem status.
		/// </summary>
		protected virtual void OnStatusChange(SerialPinChange pinChange)
		{
			// Do nothing
		}

		/// <summary>
		/// A subclass has the opportunity to do 
		/// some tasks on Rx exception.
		/// Typically, the subclass will start a reconnect.
		/// </summary>
		protected virtual void OnRxException(Exception e)
		{
			// Do nothing
		}
	}

	///<summary>
	/// A simple lightweight class for storing port settings.
	/// Provides SetStandard() for simple initialization.
	///</summary>
	public class CommBaseSettings
	{
		/// <summary>
		/// This default keeps a trailing colon, unlike the "COM1" default in BufferedComm.
		/// </summary>
		public string	m_portName	= "COM1:";
		public int		m_baudRate	= 9600;
		public int		m_dataBits	= 8;
		public StopBits m_stopBits	= StopBits.One;
		public Parity	m_parity	;
		public int      m_readTimeout  = 500;
		public int      m_writeTimeout = 500;
		public Encoding m_encoding	= Encoding.ASCII;
		public string	m_mewLine	= Environment.NewLine;
		public bool		m_autoReopen;
		public bool		m_dataTerminalReady;
		public Handshake	m_handShake;

		public void SetStandard(string port, int baud, Handshake hs)
		{
			m_dataBits	= 8;
			m_stopBits	= StopBits.One;
			m_parity	= Parity.None;
			m_portName	= port;
			m_baudRate	= baud;
			m_handShake	= hs;
		}

		public override string ToString()
		{
			// The format string ends with "]" but has no opening bracket.
			return string.Format("Port={0}, Baud={1}, Data Bits={2}, Parity={3}, Stop Bits={4}]", 
					m_portName, m_baudRate, m_dataBits, m_parity, m_stopBits);
		}
	}
}
