/*
 * Drives a serial or USB powerline controller that speaks either a PLC or a PLM command set,
 * acting as an adapter for the server. Outgoing frames go through RawSendBuffer into
 * m_outputReportQueue, and the tmrSend_Tick thread writes them to _hwDriver. Longer jobs are
 * wrapped as QueuedCommand items on m_commandsQueue and run one at a time by tmrCommand_Tick.
 * Request helpers attach a handler to a private event, send, then block on an AutoResetEvent until
 * that handler queues a matching reply in _qPlcData or _qRemoteAckData. Most state is static, and
 * SetParameters must run before Initialize.
 */
using System;
using System.IO;				// for Stream
using System.Diagnostics;		// for Debug
using System.Collections;		// explicit use of Queue
using System.Threading;

namespace DorsaNia.mServer.Adapters
{
	/// <summary>
	/// Summary description for Insteon2414Manager.
	/// </summary>
	[Serializable()]
	public sealed partial class Insteon2414Manager : Api.BaseAdapterDriver
	{
		#region Inner Insteon/PLC/PLM constants

		/// <summary>
		/// Function ids sent as the second byte of a PLC frame, right after the 0x02 start byte.
		/// ValidMsgId accepts 0x40 to 0x4F in PLC mode. MIN_MESSAGE_ID has the same value as
		/// DOWNLOAD.
		/// </summary>
		private enum EPlcFunctions : byte
		{
			MIN_MESSAGE_ID  =   0x40,
			DOWNLOAD        =	0x40,
			UPLOAD          =	0x42,
			GET_CHECKSUM    =	0x44,
			MASK            =	0x46,
			SIMULATE_EVENT  =	0x47,
			GET_VERSION     =	0x48,
			MAX_MESSAGE_ID  = 	0x4F,
		};

		/// <summary>
		/// Function ids for PLM frames. SendInsteonMsgWaitResp uses SEND_INSTEON, SendX10Action
		/// uses SEND_X10, DoInPlxLinking uses MANAGE_LINK and SendGetVersion uses GET_VERSION.
		/// MANAGE_LINK equals MAX_MESSAGE_ID, so it falls inside the 0x50 to 0x6F range that
		/// ValidMsgId accepts for a PLM.
		/// </summary>
		private enum EPlmFunctions : byte
		{
			MIN_MESSAGE_ID  =   0x50,
			GET_VERSION  	=   0x60,
			SEND_GROUP		=   0x61,
			SEND_INSTEON 	=   0x62,
			SEND_X10     	=   0x63,
			START_LINKING	=   0x64,
			CANCEL_LINKING 	=   0x65,
			SET_DEVICE		=   0x66,
			PLM_RESET		=   0x67,
			ACK_RESPONSE	=   0x68,
			GET_FIRST_LINK  =   0x69,
			GET_NEXT_LINK   =   0x6A,
			SET_CONFIG		=   0x6B,
			GET_LINK_DATA   =   0x6C,
			LED_ON			=   0x6D,
			LED_OFF			=   0x6E,
			MANAGE_LINK			=   0x6F,
			MAX_MESSAGE_ID  =   0x6F,
		};

		/// <summary>
		/// Each value is a single bit, so several can be OR-ed into one configuration byte.
		/// </summary>
		private enum EPlmConfig : byte
		{
			LNKDB_USERDATA	=	0x10,
			DISABLE_LED_OPN	=	0x20,
			MONITOR_MODE	=	0x40,
			DISABLE_AUTOLNK	=	0x80,
		};

		private enum EPlmEvents : byte
		{
			PLMEV_GRP		=	0x01,
			PLMEV_BTN_TAP	=	0x02,
			PLMEV_BTN_HELD	=	0x03,
			PLMEV_BTN_RLSD	=	0x04,
		};

		/// <summary>
		/// First byte of a MANAGE_LINK payload. DoInPlxLinking first sends 0x00, the query value,
		/// as a literal, then UPDATE_ADD_LINK or DELETE_LINK.
		/// </summary>
		private enum EPlmLinkCtlFlags : byte
		{
			QUEREY_EXISTENCE	=	0x00,
			UPDATE_ADD_LINK		=	0x20,
			ADD_MASTER_LINK		=	0x40,
			ADD_SLAVE_LINK		=	0x41,
			DELETE_LINK			=	0x80,
		};

		// EInsteonCmds - List of Insteon hex codes for PLC operations.
		private enum EInsteonCmds : byte
		{ 
			/// <summary>
			/// Values sent as cmd1 of a direct message; cmd2 carries the argument.
			/// EZRAIN_PROGINF_RESP and EZRAIN_PROGINF_SET share 0x41 and 0x40 with EZRAIN_VALVE_OFF
			/// and EZRAIN_VALVE_ON. For that reason CheckForUpdate matches the raw byte 0x41 to
			/// spot sprinkler timer reports.
			/// </summary>
			ASSIGN_TO_GRP 	=   0x01,
			DEL_FROM_GRP    =   0x02,
			PING			=	0x10,
			TURN_ON			=	0x11,
			FAST_ON			=	0x12,
			TURN_OFF		=	0x13,
			FAST_OFF		=	0x14,
			BRIGHT			=	0x15,
			DIM				=	0x16,
			START_MAN_CHG	=	0x17,
			STOP_MAN_CHG	=	0x18,
			STATUS_RQ		=	0x19,
			STATUS_RPT		=	0x1A,
			CURRENT_STATUS	=	0x27,
			SET_MSB_ADDR	=	0x28,
			POKE_EE			=	0x29,
			POKE_EXTENDED	=	0x2A,
			PEEK_EE			=	0x2B,
			PEEK_INT_EE		=	0x2C,
			POKE_INT_EE		=	0x2D,
			EZRAIN_VALVE_ON		=   0x40,
			EZRAIN_VALVE_OFF	=   0x41,
			EZRAIN_PROG_ON		=   0x42,
			EZRAIN_PROG_OFF		=   0x43,
			EZRAIN_CONTROL		=   0x44,
			EZRAIN_PROGINF_RQ	=   0x45,
			EZRAIN_PROGINF_RESP	=   0x41,
			EZRAIN_PROGINF_SET	=   0x40,
		}

		/// <summary>
		/// ProcessEvent turns an integer event handle into one of these values. Only the four
		/// linking codes change adapter state. The 0x4C, 0x4D and 0x4F codes are also the bytes
		/// that SendLinkingCommand puts into a PLC simulate-event frame.
		/// </summary>
		private enum ESaladEvents : int
		{
			INIT			= 0x00,
			INST_RX_MYMSG	= 0x01,
			INST_RX_MSG		= 0x02,
			INST_RX_PKT		= 0x03,
			INST_TX_ACK		= 0x04,
			INST_TX_NACK	= 0x05,
			INST_RX_BADID	= 0x06,
			INST_RX_ENROLL	= 0x07,
			X10_RX_MSG		= 0x08,
			X10_RX_XMSG		= 0x09,			// extended
			BTN_TAP			= 0x0A,
			BTN_HOLD		= 0x0B,
			BTN_REL			= 0x0C,
			TICK			= 0x0D,
			ALARM			= 0x0E,
			MIDNIGHT		= 0x0F,
			_2_AM			= 0x10,
			RX_COM			= 0x11,
			SERIAL_RX_COM	= 0x12,
			DAUGHTER_CARD	= 0x13,
			LOAD_ON			= 0x14,
			// Salad response codes
			LINKING_BEGUN	= 0x4C,
			LINKING_QUIT	= 0x4D,
			LINKING_ENDED	= 0x4E,
			UNLINKING_BEGUN	= 0x4F,
			BUSY			= 0xFD,
			FREE			= 0xFE,
			UNKNOWN			= 0xFF
		};
		#endregion

		#region Own Private Constants

		/// <summary>
		/// _driverProt is compared with a device record's AProtocol and DProtocol to pick out the
		/// devices this adapter owns.
		/// </summary>
		private const string _driverName = "2414X";
		private const string _driverProt = "INSTEON";

		/// <summary>
		/// Flag byte placed at index 3 of every 6-byte command. The 0x10 bit marks an extended
		/// message, and GetLengthFromCommand tests it to choose the longer frame lengths.
		/// SendInsteonCommand ORs GROUP_BROADCAST with DIRECT_MSG, which gives 0xCF for group
		/// sends.
		/// </summary>
		private const byte DIRECT_MSG           = 0x0f;
		private const byte DIRECT_EXTND_MSG     = 0x1f;
		private const byte GROUP_BROADCAST      = 0xc0;

		private const int   PLC_VENDOR_ID		= 0x10BF;
		private const int   PLC_PRODUCT_ID		= 0x0004;

		private const int   NUM_INPUT_BUFS    	= 256;
		private const int   NUM_BUFS_2READ		= 1;
		private const int   HID_RCV_BUF_LEN     = 9;
		private const int   INSTEON_PACKET_LEN	= 9;

		private const int   BYTES_2WRITE_PER_USB_PACKET	    = 3;	// using INSTEON2448 code
		private const int   BYTES_2WRITE_PER_SER_PACKET_PLC	= 3;	// using INSTEON2448 code
		private const int   BYTES_2WRITE_PER_SER_PACKET_PLM	= 2;	// using INSTEON2448 code
		/// <summary>
		/// STD_EE_WRITE_DELAY (30 ms) is the pause before a request is resent after the controller
		/// answers with a NAK instead of 0x06.
		/// </summary>
		private const int   EE_BYTE_WRITE_DELAY	            = 7;
		private const int   MAX_EE_WRITE_DELAY	            = 21;
		private const int   STD_EE_WRITE_DELAY	            = 30;
		/// <summary>
		/// QueryRemoteVal pads each remote peek to at least this long. SendGetVersion also polls in
		/// steps of this size.
		/// </summary>
		private const int   REMOTE_RQ_DELAY		            = 210;	// minimum is 150ms (7 bits * (9+1) packets * 2x4ms + ...)
		private const int   SALAD_EVENT_DELAY		        = 20;	// salad function won't take any more
		/// <summary>
		/// DATARQ_RETRY_WAIT2 (420 ms) bounds each wait in the download and mask requests, and
		/// DATARQ_RETRY_WAIT3 (630 ms) does the same in uploads. DATARQ_RETRY_COUNT (10) caps how
		/// many unrelated replies one send may discard. Its value 10 is also used as the index of
		/// cmd1 in received messages.
		/// </summary>
		private const int   DATARQ_RETRY_WAIT   	        = 210;
		private const int   DATARQ_RETRY_WAIT2  	        = 420;
		private const int   DATARQ_RETRY_WAIT3  	        = 630;
		private const int   DATARQ_RETRY_COUNT              = 10;
		/// <summary>
		/// Bounds resends in the request helpers. Timeouts and NAKs are counted separately, and
		/// each count allows three sends.
		/// </summary>
		private const int   NAK_RETRY_COUNT		            = 3;
		private const int   USB_EVENT_SLEEP		            = 1000;	// PLC_USB port event wait time
		private const int   SEND_Q_WAIT_SLEEP		        = 1000;	// PLC_USB port event wait time
		/// <summary>
		/// The sender thread wakes at least this often, and shutdown joins each worker thread for
		/// this long.
		/// </summary>
		private const int   SENDER_EVENT_SLEEP	            = 5000;	// wait for post event
		private const int	ACK_EVENT_SLEEP		            = 2750;	// wait for ACK message event
		private const int	PLM_ECHO_TIMEOUT	            = 5;	// PLM USB return from write, INSTEON takes 18 msec
		private const int	SERIAL_TIMEOUT		            = 1000;	// wait 1 sec for a serial port command response
		private const int	PACKET_TIMEOUT		            = 2000;	// 2 sec wait for a serial port packet ... slow...
		/// <summary>
		/// Pause after every queued command. DeviceAdded also polls at this interval, and
		/// SendInsteonMsgWaitResp uses it for spacing.
		/// </summary>
		private const int	NEXT_CMD_DELAY		            = 250;	// milliseconds delay before next cmd
		
		/// <summary>
		/// Compared with _debugLevel to decide how much gets logged.
		/// </summary>
		private const int   DBG_LVL_LO                      = 2;    // debug levels adopted by this driver
		private const int   DBG_LVL_HI                      = 5;
		private const int   DBG_LVL_THREAD                  = 7;
		
		/// <summary>
		/// Threshold used by MapByteToPOn. SendX10Command also uses it as the step count for a 100%
		/// DimValue: round(16 * DimValue / 100).
		/// </summary>
		private const int   DIM_FULL_STEPS                  = 16;   // delta up to which not to dim
		
		/// <summary>
		/// Controller memory addresses. NEXT_LINK_PTR holds the pointer to the next free link
		/// record. A message written at INST_CMD_DATAADDR, or an X10 byte at X10_CMD_DATAADDR, is
		/// sent once a mask write hits the matching MASKADDR. INITPLX writes INST_EV_MASKADDR.
		/// </summary>
		private const ushort NEXT_LINK_PTR                  = 0xFBF8;
		private const ushort INST_CMD_DATAADDR              = 0x01A4;
		private const ushort INST_CMD_MASKADDR              = 0x0142;
		private const ushort X10_CMD_DATAADDR               = 0x0165;
		private const ushort X10_CMD_MASKADDR               = 0x0166;
		private const ushort INST_EV_MASKADDR               = 0x0167;
		private const byte   INST_MASKVAL_OR                = 0x12;
		private const byte   INST_MASKVAL_AND               = 0xFF;
		/// <summary>
		/// Memory locations inside remote devices, reached through peek and poke. QueryRemoteDbVals
		/// uses the ramp-rate and preset locations.
		/// </summary>
		private const ushort DEV_ADDR_ONLEVEL               = 0x320;
		private const ushort DEV_ADDR_RAMPRATE              = 0x21;
		private const ushort DEV_ADDR_PRESETON              = 0x32;
		private const ushort DEV_ADDR_FRSTLINK              = 0x0FF8;

		/// <summary>
		/// Growth step, in bytes, for m_messageBuffer.
		/// </summary>
		private const int MSG_BUF_BLOCK                     = 256;
		#endregion

		#region Private Members
		
		private static Version _version;
		
		/// <summary>
		/// Set to true by CheckDeviceFound once the port reports open, and set by SendGetVersion
		/// from whether a version arrived. Both worker loops run only while it stays true, and
		/// shutdown clears it. It is static, so every instance shares it.
		/// </summary>
		private static bool m_myPlxDetected;

		// input thread & synch event
		private Thread m_senderThread;
		private Thread m_commandsThread;
		/// <summary>
		/// Set by DoTerminateThreads so that both worker loops leave at their next check.
		/// </summary>
		private bool m_bKillThread;

		private static string _lastX10Adress;

		/// <summary>
		/// m_messageBuffer holds received bytes that are not yet consumed. m_msgBufCount is the
		/// number of valid bytes at its start, not its capacity. Both are changed only under
		/// lock(this).
		/// </summary>
		private byte[]	m_messageBuffer;
		private int		m_msgBufCount = 0;

		// output report processing and thread timing 
		private static Queue	  m_outputReportQueue;
		/// <summary>
		/// _qRemoteAckData receives 12- or 26-byte device messages from AckMessageArrived.
		/// _qPlcData receives controller replies to download, upload, mask and PLM requests. Each
		/// request clears its queue before sending, so stale replies are dropped.
		/// </summary>
		private Queue         _qRemoteAckData = new Queue(8);	//	queue received data coming from device if any
		private Queue         _qPlcData = new Queue(8);			//	queue received data coming from PLC if any

		/// <summary>
		/// m_evTry2Snd wakes the sender thread. Each wait event is set by the matching arrival
		/// handler right after it queues a reply.
		/// </summary>
		private static AutoResetEvent	m_evTry2Snd;
		private static AutoResetEvent   m_evWaitAckMsg;
		private static AutoResetEvent   m_evWaitDnldResp;
		private static AutoResetEvent   m_evWaitMaskResp;
		private static AutoResetEvent   m_evWaitUpldResp;

		// command queue and management of background commands
		private Queue			m_commandsQueue = new Queue(32);
		/// <summary>
		/// Wakes the command thread. Every enqueue onto m_commandsQueue is followed by Set, and the
		/// thread also wakes on its own every SEND_Q_WAIT_SLEEP.
		/// </summary>
		private static AutoResetEvent   m_evBkgProcess;
		
		/// <summary>
		/// AddCommandDelay uses these to keep X10 sends apart. After each X10 send, m_x10MinDelay
		/// becomes 650 ms, or _x10ThermoRqWait after a thermostat GET.
		/// </summary>
		private static long		m_lastX10SentTicks;
		private static int		m_x10MinDelay;

		private static long     _lasPktCheckTicks;
		/// <summary>
		/// Stamped in a finally block each time SendInsteonMsgWaitResp(address, cmd1, cmd2) runs.
		/// </summary>
		private static long     _lasMsgSentTicks;
		
		/// <summary>
		/// Startup options read by SetParameters. They decide which per-device commands
		/// StartWhenMainReady queues.
		/// </summary>
		private static bool     _bStartChkLink;
		private static bool     _bStartChkStat;
		private static bool     _bX10ExtSupported;
		
		/// <summary>
		/// The value -1 means no device notification is registered. InternalUninit unregisters a
		/// handle only when the value is something else.
		/// </summary>
		private IntPtr          m_deviceNotificationHandle = (IntPtr) (-1);

		// event handler for reports processing
		private delegate void PlcDataReceivedHandler(byte[] data);

		/// <summary>
		/// Each request subscribes a handler only while it waits and removes it in finally, so
		/// replies are queued only during a request. DeviceAdded treats a non-null OnRemoteDevAck
		/// as a sign that an ack wait is still in progress.
		/// </summary>
		private event PlcDataReceivedHandler OnPlcDataUpldRespEvent;
		private event PlcDataReceivedHandler OnPlcDataDnldRespEvent;
		private event PlcDataReceivedHandler OnPlcMessageRespEvent;
		private event PlcDataReceivedHandler OnRemoteDevAck;        // EZRain ACKed messages
		private event PlcDataReceivedHandler OnPlmRespEvent;
		/// <summary>
		/// ProcessEvent sets and clears these from controller events. DoAddOrRemove also sets
		/// _busyUnenroll directly when it queues an unenroll.
		/// </summary>
		private bool _busyEnroll = false;
		private bool _busyUnenroll = false;
		
		private static byte _plxType;
		private static byte _plxSubType;
		/// <summary>
		/// A nonzero _plxVersion means a version reply has been seen, and SendGetVersion polls for
		/// exactly that. _plxAddress is the controller's own address. CheckForUpdate uses it to
		/// ignore messages the controller sent itself, and DevicePokeData uses it as the link
		/// source.
		/// </summary>
		private static byte _plxVersion;
		private static InsteonAddress _plxAddress;
		
		/// <summary>
		/// Built in SetParameters from the MAPX10TOINSTn parameters, with keys and values
		/// upper-cased. AdditionalXml writes it back out.
		/// </summary>
		private static Hashtable _x10ToInsteonMapping;
		private static bool     _enableX10Ctrl;
		private static int      _x10ThermoRqWait;
		
		/// <summary>
		/// _isSerial is derived from the port name in SetParameters. _isPLM is switched by
		/// SendGetVersion and picks which frame format every request builds.
		/// </summary>
		private static string   _initPort;
		private static bool     _isSerial;
		private static bool     _isPLM;
		
		/// <summary>
		/// Created once by CheckDeviceFound and disposed by InternalUninit. It is static, so all
		/// instances share one port.
		/// </summary>
		private static IPlxDeviceDriver _hwDriver;
		#endregion
		
		#region Properties and Constructors
		public override string PluginName
		{ 
			get { return _driverName; }
		}

		public override string Protocol
		{
			get { return _driverProt; }
		}

		public override Version Version
		{
			get { return _version; }
		}

		/// <summary>
		/// The setter updates both the base property and the static copy that the hardware driver
		/// is built from.
		/// </summary>
		public override string Port
		{
			get { return _initPort; }
			set { base.Port = _initPort = value; }
		}
		
        public override string PortsList 
        { 
        	get { return Api.SrvUtil.GetServerSerialPorts(true); }
        }
        
		/// <summary>
		/// Emits one aparam element per mapping, named MapX10ToINST1, MapX10ToINST2 and so on,
		/// following the Hashtable's enumeration order. For example, key A1 with value 11.22.33
		/// gives name='MapX10ToINST1' value='A1=11.22.33'. This is how mappings that SetParameters
		/// removed from base.Parameters appear again. The pooled buffer is released in finally even
		/// if formatting throws.
		/// </summary>
		public override string AdditionalXml()
		{
			if (_x10ToInsteonMapping.Count > 0)
			{
				Api.IPooledBuffer bMaps = Api.BuffersManager.GetBuffer();
				try
				{
					int idx = 1;
					IDictionaryEnumerator enu = _x10ToInsteonMapping.GetEnumerator();
					while (enu.MoveNext())
					{
						string x10Addr = (string) enu.Key;
						string x10Cmd = (string) enu.Value;
						bMaps.AppendFormat("\t<{0} name='{1}' value='{2}' />\n", "aparam", "MapX10ToINST" + idx++, x10Addr + '=' + x10Cmd);
					}
					return bMaps.ToString();
				}
				finally
				{ Api.BuffersManager.ReleaseBuffer(bMaps); }
			}
			else
				return base.AdditionalXml();
		}

		/// <summary>
		/// Only resets the static detection flag, which every instance shares.
		/// </summary>
		public Insteon2414Manager()
		{
			m_myPlxDetected = false;
		}
		
		/// <summary>
		/// Reads the static mode flag that SendGetVersion sets while probing the controller.
		/// </summary>
		internal bool IsPLM
		{
			get { return _isPLM; }
		}
		#endregion
		
		#region ADLIB overrides
        #region Initialization / Uninitialization

		public override void SetParameters(Hashtable parameters)
		{
			base.SetParameters(parameters);
			_initPort = Api.SrvUtil.GetParamStr(base.Parameters, "Port", string.Empty);
			if (_initPort.Length == 0)
				throw new mHome.Api.AuServerException(
					(mHome.Api.AuServerError) 0x0001000C, 
					"PowerLinc - missing INIPORT parameter.");
			// Ports of four or five characters that start with COM count as serial, for example
			// COM3 or COM12. Anything else, COM123 included, is handed to the USB driver.
			_isSerial = (_initPort.Length == 5 || _initPort.Length == 4) && _initPort.StartsWith("COM");
			
			_bStartChkLink = Api.SrvUtil.GetParamBool(base.Parameters, "STARTUP_CHECK_LINK", true);
			_bStartChkStat = Api.SrvUtil.GetParamBool(base.Parameters, "STARTUP_CHECK_STAT", true);

			// The parameter is inverted: X10 control stays on unless DisableX10Control is true.
			// _x10ThermoRqWait defaults to 6500 ms.
			_enableX10Ctrl = !Api.SrvUtil.GetParamBool(base.Parameters, "DisableX10Control", false);
            _x10ThermoRqWait = Api.SrvUtil.GetParamInt(base.Parameters, "X10ThermoRqWait", 6500);
			if (_enableX10Ctrl)
			{
			    // X10EXT support is detected by finding that substring anywhere in the Supports
			    // parameter.
			    _bX10ExtSupported = Api.SrvUtil.GetParamStr(base.Parameters, "Supports", string.Empty).IndexOf("X10EXT") >= 0;
			    // Reads MAPX10TOINST1, MAPX10TOINST2 and so on, and stops at the first one that is
			    // missing or empty. A gap in the numbering therefore ends the scan.
			    int nIdx = 1;
			    for (;;)
				{
					string paramName = "MAPX10TOINST" + nIdx.ToString();
					string parVal = Api.SrvUtil.GetParamStr(base.Parameters, paramName, string.Empty).ToUpper();
					if (parVal.Length <= 0)
						break;
					// Splits at the first of = , : - | or space, giving at most two parts. For
					// example, A1=11.22.33 becomes key A1 and value 11.22.33. A value with no
					// separator is skipped.
					string[] assocs = parVal.Split("=,:-| ".ToCharArray(), 2);
					if (assocs.Length == 2)
					{
						// If a key is already present, Hashtable.Add throws ArgumentException. It
						// is swallowed, so the first mapping for a key is kept.
						try { _x10ToInsteonMapping.Add(assocs[0].Trim(), assocs[1].Trim()); }
						catch (ArgumentException) { }
					}
					// Each processed parameter is removed from base.Parameters, and AdditionalXml
					// writes it back out from the mapping.
					base.Parameters.Remove(paramName);
					nIdx++;
				}
			}
		}

		/// <summary>
		/// When the port is not open, only a warning is logged. FullHourEvent retries detection
		/// every hour.
		/// </summary>
		public override void Initialize()
		{
			base.Initialize();

			// make a preliminary check to see if device is connected.
			if (!CheckDeviceFound())
				_mServer.LogWarning("INSTEON PowerLinc 2414x Adapter is not connected.");
			else
				InternalInit();
		}

		public override void Uninitialize()
		{
			InternalUninit();
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// Under lock, creates the hardware driver the first time and hooks its packet event to
		/// ProcessPlxReceivedPacket. Detection is then simply whether the port reports open. Once
		/// the flag is true, later calls return it without touching the port.
		/// </summary>
		internal bool CheckDeviceFound()
		{
			lock (this)
			{
				if (!m_myPlxDetected)
				{
					if (_hwDriver == null)		// create the hw driver using interface
					{
						if (_isSerial)
						{
							_hwDriver = new PowerLincSerial(_debugLevel);
							((PowerLincSerial) _hwDriver).CommPortName = _initPort;
						}
						else
							_hwDriver = new PowerLincUSB(PowerLincUSB.EInsteonProductID.USB_2414, _debugLevel);
						_hwDriver.OnPacketReceived += new PacketReceivedDelegate(ProcessPlxReceivedPacket);
					}
					// A driver already created is reused on later calls. Only the port status is
					// checked again.
					m_myPlxDetected = _hwDriver.PortStatus() == CommLib.CommBase.EPortStatus.PortOpen;
				}
				return m_myPlxDetected;
			}
		}
		
		/// <summary>
		/// Startup waits for the server to run, so it happens on a pool thread and the caller is
		/// not blocked.
		/// </summary>
		private void InternalInit()
		{
			// give it some time to finish init, maybe even wait for server to be running
			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(StartWhenMainReady));
		}

		/// <summary>
		/// Runs startup in order. It clears the queues, binds QueuedCommand to this manager before
		/// any command runs, waits for the server, builds the threads and starts them only after
		/// Connect succeeds. If Connect fails, everything is torn down and the state ends as
		/// TotalAdapterError.
		/// </summary>
		private void StartWhenMainReady(System.Object state)
		{
			_state = Api.EAdapterState.Initializing;
			
			m_bKillThread = false;

			// Clearing both queues drops any frames or commands left over from a previous start.
			m_outputReportQueue.Clear();
			m_commandsQueue.Clear();
			QueuedCommand.SetManager(this);

			_lastX10Adress      = string.Empty;
			
			// Polls every 500 ms with no upper limit.
			while (!_mServer.IsRunning)
				Thread.Sleep(500);
			m_senderThread   = new Thread(new ThreadStart(this.tmrSend_Tick));
			m_commandsThread = new Thread(new ThreadStart(this.tmrCommand_Tick));
			m_senderThread.Name   = "tmrSend_Tick";
			m_commandsThread.Name = "tmrCommand_Tick";
			m_senderThread.IsBackground   = true;
			m_commandsThread.IsBackground = true;
			m_senderThread.Priority       = ThreadPriority.Normal;
			m_commandsThread.Priority     = ThreadPriority.BelowNormal;
			
			if (!_hwDriver.Connect())
			{
				InternalUninit();
				return;
			}

			m_senderThread.Start();
			m_commandsThread.Start();
			
			// GETVER is queued first because it settles _isPLM, and every later command builds
			// frames for that mode. In PLM mode, INITPLX and SETCLOCK do nothing.
			Thread.Sleep(1000);
			m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.GETVER));		// read PLM version
			m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.INITPLX));
			m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.SETCLOCK));
			if (_bStartChkLink)
				InitQueueRequests(EQuCmdType.LINK);							// and have fun making sure up-to-date
			if (_bStartChkStat)
			{
				InitQueueRequests(EQuCmdType.GETSTAT);
				InitQueueRequests(EQuCmdType.GETPRESETS);
			}
			if (_enableX10Ctrl)
			{
				InitQueueRequests(EQuCmdType.INITX10THERMO, mHome.Api.EModuleClass.Thermostat);
				InitQueueRequests(EQuCmdType.QRYX10THERMO, mHome.Api.EModuleClass.Thermostat);
			}
			// A single Set wakes the command thread to work through everything queued above.
			m_evBkgProcess.Set();								
			_state = Api.EAdapterState.Active;
		}

		/// <summary>
		/// Queues one command for each device whose AProtocol and DProtocol both equal _driverProt.
		/// </summary>
		private void InitQueueRequests(EQuCmdType cmdToUse)
		{
			foreach(Api.DeviceBaseRecord devrec in  _mServer.GetCurrentDevicesArray())
			{
				if (devrec.AProtocol == _driverProt && devrec.DProtocol == _driverProt)
					m_commandsQueue.Enqueue(new QueuedCommand(cmdToUse, devrec));
			}
		}

		/// <summary>
		/// Checks only AProtocol, the module class and a non-negative ZoneID. This lets it reach
		/// X10 thermostats whose DProtocol differs.
		/// </summary>
		private void InitQueueRequests(EQuCmdType cmdToUse, mHome.Api.EModuleClass classToCheck)
		{
			foreach(Api.DeviceBaseRecord devrec in  _mServer.GetCurrentDevicesArray())
			{
				if (devrec.AProtocol == _driverProt 
					&& devrec.DeviceModule.ModuleClass == classToCheck
					&& devrec.ZoneID >= 0)
					m_commandsQueue.Enqueue(new QueuedCommand(cmdToUse, devrec));
			}
		}

		/// <summary>
		/// A thread is joined only when its state equals exactly Running. If it is still Running
		/// after wait ms, it is aborted. The reference is cleared in every case.
		/// </summary>
		private void TerminateThread(ref Thread termThread, int wait)
		{
			if (termThread != null 
				&& termThread.ThreadState == System.Threading.ThreadState.Running)
			{
				termThread.Join(wait);
				if (termThread.ThreadState == System.Threading.ThreadState.Running)
					termThread.Abort();
			}
			termThread = null;
		}
		
		// because of the Join/Sleep, do the actual work in QueueUserWorkItem
		private void DoTerminateThreads(System.Object stateInfo)
		{
			try
			{
				// tell threads to quit
				m_bKillThread = true;
				m_myPlxDetected = false;
				m_evBkgProcess.Set();
				m_evTry2Snd.Set();
				// wait for a full time slice or two
				Thread.Sleep(1000);

				// restore OS modus operandi
				TerminateThread(ref m_commandsThread, SENDER_EVENT_SLEEP);
				TerminateThread(ref m_senderThread,   SENDER_EVENT_SLEEP);
			}
			catch (Exception x)
			{
				_mServer.LogException("Exception in SignalQuitAllThreads", x);
			}
		}

		/// <summary>
		/// Both worker threads call this from their catch blocks. Running the join on a pool thread
		/// keeps a worker from joining itself.
		/// </summary>
		private void SignalQuitAllThreads()
		{
			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(DoTerminateThreads));
		}

		/// <summary>
		/// Marks the adapter Terminating and starts the thread shutdown. It then sleeps one second
		/// so the pool job can set the quit flags before the driver is disposed. The adapter is
		/// left in TotalAdapterError.
		/// </summary>
		private void InternalUninit()
		{
			_state = Api.EAdapterState.Terminating;
			SignalQuitAllThreads();
			Thread.Sleep(1000);
				
			if (m_deviceNotificationHandle != (IntPtr) (-1))
				Win32Lib.UnregisterDeviceNotification(m_deviceNotificationHandle);
			m_deviceNotificationHandle = (IntPtr) (-1);
			
			if (_hwDriver != null)
			{
				_hwDriver.Dispose();
				_hwDriver = null;
			}
			
			m_outputReportQueue.Clear();
			m_commandsQueue.Clear();
			m_myPlxDetected = false;
			_state = Api.EAdapterState.TotalAdapterError;
		}
		
		/// <summary>
		/// For example, 0x62 is valid only in PLM mode and 0x46 only in PLC mode.
		/// </summary>
		private bool ValidMsgId(byte msgId)
		{
			return (!_isPLM && 0x40 <= msgId && msgId <= 0x4F) || (_isPLM && 0x50 <= msgId && msgId <= 0x6F);
		}
		
		/// <summary>
		/// Sends cmd through SendAction to every owned device whose Address equals instAddr.
		/// Nothing is sent while X10 control is disabled.
		/// </summary>
		private void MapX10ToInsteon(string instAddr, string cmd)
		{
			if (_enableX10Ctrl)
			{
				foreach(Api.DeviceBaseRecord devrec in  _mServer.GetCurrentDevicesArray())
				{
					if (devrec.AProtocol == _driverProt && devrec.DProtocol == _driverProt
						&& devrec.Address == instAddr)
						SendAction(devrec, cmd, 1, null);	
				}
			}
		}
		
		/// <summary>
		/// Works on a received message of at least 12 bytes. Byte 2 is the message kind, 3 to 5 the
		/// source, 6 to 8 the destination, 9 the flags, 10 cmd1 and 11 cmd2. Messages from the
		/// controller's own address are ignored.
		/// </summary>
		private void CheckForUpdate(byte[] commandArray)
		{
			if (commandArray.Length < 12)
				return;
			Api.DeviceBaseRecord dev;
			
			// The source address is resolved to a device record before the switch. A null result
			// stops processing once the kind-specific handling below is done.
			InsteonAddress sAddr = new InsteonAddress(commandArray[3], commandArray[4], commandArray[5]);
			if (sAddr.Equals(_plxAddress))
				return;
			InsteonAddress dAddr = new InsteonAddress(commandArray[6], commandArray[7], commandArray[8]);
			// Takes the top three flag bits, for example flags 0x2B give (0x20 >> 5) = 1. The
			// level cases below test for classes 1, 2, 3 and 6.
			byte hopsflgs= (byte) ((commandArray[9] & 0xE0) >> 5);
			dev = getDeviceByAddress(sAddr.Address);
			
			// Kinds 0x01, 0x03 and 0x04 go on to the level update below. Kind 0x02 is handled on
			// its own, and any other kind returns at once.
			switch (commandArray[2])
			{
				case 0x01:
				case 0x03:
				case 0x04:
					// group status directly sent to us
					if (dAddr.Equals(_plxAddress) && dev != null
						&& commandArray[2] == 0x01 && hopsflgs == 0x02)
					{
						// A kind 0x01 message addressed to the controller with class 2 becomes
						// "GROUP n ON" or "GROUP n OFF", where n is cmd2 and cmd1 is 0x11 or 0x13.
						// Any other cmd1 falls through to the level handling.
						string newStatus = string.Empty;
						switch (commandArray[DATARQ_RETRY_COUNT])
						{
							case 0x11:
								newStatus = "ON";
								break;

							case 0x13:
								newStatus = "OFF";
								break;

							default:
								break;
						}
						if (newStatus.Length > 0)
						{
							dev.DeviceCommandReceived(string.Format("GROUP {0} {1}", commandArray[11], newStatus));
							return;
						}
					}
					break;

				// Unless the message is class 6 with destination byte 8 equal to 0x01, it is
				// treated as a broadcast. Then cmd1 0x01 announces DeviceAdded and 0x02
				// DeviceRemoved for the source address, and the method returns.
				case 0x02:		// remote device ACK
					if (hopsflgs != 0x06 || commandArray[8] != 0x01)
					{
						// broadcast, create device if not exist
						if (commandArray[DATARQ_RETRY_COUNT] == 0x01)
						    _mServer.NotifyClients(mHome.Api.AuServerEventReason.DeviceAdded, sAddr.Address);
						else if (commandArray[DATARQ_RETRY_COUNT] == 0x02)
						    _mServer.NotifyClients(mHome.Api.AuServerEventReason.DeviceRemoved, sAddr.Address);
						return;
					}
					break;

				default:
					return;
			}

			// Only known devices get their state updated.
			if (dev == null)
				return;

			switch (commandArray[DATARQ_RETRY_COUNT])
			{
				// For class 1, the level comes from cmd2. For example, cmd2 128 gives round(100 *
				// 128 / 255) = 50. For class 3, or class 6 with byte 8 equal to 0x01, the message
				// has no level. Instead the code waits 600 ms and queues a status request.
				case 0x11:		// turn on
					if (hopsflgs == 0x01)
						dev.Level = (int) Math.Round(100.0 * commandArray[11] / 255.0);
					else if (hopsflgs == 0x03 || (hopsflgs == 0x06 && commandArray[8] == 0x01))
					{
						Thread.Sleep(600);
						QueuQueryDeviceStat(dev);
					}
					return;

				// Fast on sets the level to 100 only when cmd2 is 0 or 1.
				case 0x12:		// fast on
					if (commandArray[11] <= 1)
						dev.Level = 100;
					return;

				// The value -1 is the level this code uses for off. It is set for classes 1 to 3,
				// or for class 6 with byte 8 equal to 0x01.
				case 0x13:		// turn off
				case 0x14:		// fast off
					if ((hopsflgs >= 0x01 && hopsflgs <= 0x03) || (hopsflgs == 0x06 && commandArray[8] == 0x01))
						dev.Level = -1;
					return;

				// Bright and dim move the stored level by 3 without asking the device.
				case 0x15:		// bright
					dev.Level = dev.Level + 3;
					return;

				case 0x16:		// dim
					dev.Level = dev.Level - 3;
					return;

				// A stopped manual change leaves an unknown level, so a status query is queued.
				case 0x18:		// stop manual change
					QueuQueryDeviceStat(sAddr.Address);
					return;

				// These two cases use break instead of return, so a kind 0x04 message still
				// reaches the ack forwarding below. SetValveTimers acts only on 26-byte messages.
				case 0x27:		// sprinkler status
					if (dev.DeviceModule.ModuleClass == mHome.Api.EModuleClass.Sprinkler)
						((EZRainDevice) dev).EzrStatus = commandArray[11];
					break;

				case 0x41:		// sprinkler timers
					if (dev.DeviceModule.ModuleClass == mHome.Api.EModuleClass.Sprinkler)
						((EZRainDevice) dev).SetValveTimers(commandArray);
					break;

				default:
					break;
			}
			// pass the ACK on to whoever waits for it
			if (commandArray[2] == 0x04 && OnRemoteDevAck != null)
				OnRemoteDevAck(commandArray);
		}
		
		/// <summary>
		/// An address with no matching device queues nothing.
		/// </summary>
		private void QueuQueryDeviceStat(string devAddress)
		{
			QueuQueryDeviceStat(getDeviceByAddress(devAddress));
		}
		
		/// <summary>
		/// Queues GETSTAT through the constructor that takes a bool. That constructor does not
		/// store the flag, so the command's string stays unset.
		/// </summary>
		private void QueuQueryDeviceStat(Api.DeviceBaseRecord devrec)
		{
			if (devrec != null)
			{
				m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.GETSTAT, devrec, true));
				m_evBkgProcess.Set();								
			}
		}

		#endregion

		#region Background threads
		/// <summary>
		/// Queues a clock reload at midnight. SetPowerLincClock does nothing in PLM mode.
		/// </summary>
		public override void MidnightEvent()
		{
			m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.SETCLOCK));
			m_evBkgProcess.Set();
		}

		/// <summary>
		/// Retries detection every hour while the controller is not detected, and restarts the full
		/// startup once the port opens.
		/// </summary>
		public override void FullHourEvent()
		{
			if (!m_myPlxDetected && CheckDeviceFound())
				InternalInit();
		}

		public override bool CanEnroll
		{
			get { return true; }
		}

		/// <summary>
		/// Sends DeviceAdded while enrolling, otherwise DeviceRemoved while unenrolling, otherwise
		/// nothing. The address list comes from the base class.
		/// </summary>
		private void NotifyRollmentDone()
		{
			string addresses = DevicesAddressList;
			if (_busyEnroll)
				_mServer.NotifyClients(mHome.Api.AuServerEventReason.DeviceAdded, addresses);
			else if (_busyUnenroll)
				_mServer.NotifyClients(mHome.Api.AuServerEventReason.DeviceRemoved, addresses);
		}

		/// <summary>
		/// Works only while the controller is detected, and under lock. Enrolling does not set
		/// _busyEnroll here; that waits for the LINKING_BEGUN event, so repeated calls before then
		/// each queue ENTER_ENROLL. Unenrolling sets _busyUnenroll at once.
		/// </summary>
		private void DoAddOrRemove(bool isAdding)
		{
			if (m_myPlxDetected)
			    lock (this)
				{
				    if (isAdding)
				    {
				        if (!_busyEnroll)
				        {
				            m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.ENTER_ENROLL));
				            m_evBkgProcess.Set();
				        }
				    }
				    else if (!_busyUnenroll)
				    {
				        _busyUnenroll = true;
				        m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.ENTER_UNENROLL));
				        m_evBkgProcess.Set();
				    }
				}
		}

		public override void BeginDeviceEnrollment()
		{
		    DoAddOrRemove(true);
		}

		/// <summary>
		/// QUIT_ROLLMENT is queued only while enrollment is flagged as active. Any exception is
		/// swallowed.
		/// </summary>
		public override void AbortDeviceEnrollment()
		{
			try
			{
				if (_busyEnroll)
				{
					m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.QUIT_ROLLMENT));
					m_evBkgProcess.Set();
				}
			}
			catch
			{
			}
		}

		public override void BeginDeviceUnenrollment()
		{
		    DoAddOrRemove(false);
		}

		public override void AbortDeviceUnenrollment()
		{
			try
			{
				if (_busyUnenroll)
				{
					m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.QUIT_ROLLMENT));
					m_evBkgProcess.Set();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// PLM frames: 02 64 01 01 starts linking, 02 64 FF 01 starts unlinking, and the two-byte
		/// 02 65 cancels. PLC frames are simulate-event frames, 02 47 code 00, using code 4C, 4F or
		/// 4D. Other command types send nothing. The frame is only queued; no reply is awaited.
		/// </summary>
		private void SendLinkingCommand(EQuCmdType cmdType)
		{
			byte[] cmdArray = new byte[4];
			cmdArray[0]      = 0x02;
		
			if (IsPLM)
			{
				cmdArray[3]      = 0x01;
				switch (cmdType)
				{
					case EQuCmdType.ENTER_ENROLL:
						cmdArray[1] = 0x64;
						cmdArray[2] = 0x01;
						break;

					case EQuCmdType.ENTER_UNENROLL:
						cmdArray[1] = 0x64;
						cmdArray[2] = 0xFF;
						break;

					case EQuCmdType.QUIT_ROLLMENT:
						cmdArray    = new byte[2];
						cmdArray[0] = 0x02;
						cmdArray[1] = 0x65;
						break;
					default:
						return;
				}
			}
			else
			{
				cmdArray[1] = 0x47;
				cmdArray[3] = 0x00;
				switch (cmdType)
				{
					case EQuCmdType.ENTER_ENROLL:
						cmdArray[2] = 0x4C;
						break;
					case EQuCmdType.ENTER_UNENROLL:
						cmdArray[2] = 0x4F;
						break;
					case EQuCmdType.QUIT_ROLLMENT:
						cmdArray[2] = 0x4D;
						break;
					default:
						return;
				}
			}
			RawSendBuffer(cmdArray);
		}
		
		/// <summary>
		/// Enum.Parse on a decimal string matches by value, so 76 gives LINKING_BEGUN (0x4C). A
		/// numeric string for an undefined value parses without throwing, so the catch supplies
		/// UNKNOWN only when parsing itself fails.
		/// </summary>
		private void ProcessEvent(int nEventHandle)
		{
			ESaladEvents curEvent;
			try { curEvent = (ESaladEvents)Enum.Parse(typeof(ESaladEvents), nEventHandle.ToString()); } 
			catch { curEvent = ESaladEvents.UNKNOWN; }
			// Only the linking codes change state. LINKING_ENDED and LINKING_QUIT clear both the
			// enroll and unenroll flags.
			switch(curEvent)
			{
				case ESaladEvents.LINKING_BEGUN:
					_busyEnroll   = true;
					break;

				case ESaladEvents.UNLINKING_BEGUN:
					_busyUnenroll = true;
					break;

				case ESaladEvents.LINKING_ENDED:
				case ESaladEvents.LINKING_QUIT:
					_busyEnroll   = _busyUnenroll = false;
					break;
			}
			if (_debugLevel >= 4)
				_mServer.LogDebug("PowerLinc event: " + curEvent.ToString());
			Thread.Sleep(SALAD_EVENT_DELAY);
		}
		
		private Api.DeviceBaseRecord getDeviceByAddress(string devAddress)
		{
			return _mServer.GetDeviceByAddresAndProtocol(devAddress, _driverProt, _driverProt);
		}
		
		/// <summary>
		/// Appends, or with atStart prepends, under lock; empty input is ignored. Buffer.BlockCopy
		/// copies overlapping ranges correctly, so the in-place shift for atStart keeps the
		/// existing bytes intact.
		/// </summary>
		private void AddToMsgArray(byte[] data, bool atStart)
		{
			lock (this)
			{
				if (data.Length > 0)
				{
					int thisLen = data.Length;
					// The first allocation is one block of MSG_BUF_BLOCK bytes.
					if (m_messageBuffer == null || m_messageBuffer.Length == 0)
						m_messageBuffer = new byte[MSG_BUF_BLOCK];
					else if (m_msgBufCount + thisLen > m_messageBuffer.Length)
					{
						// make room but try to keep it linear, not too much reallocations
						int newLen = Math.Max(m_msgBufCount + thisLen, m_messageBuffer.Length + MSG_BUF_BLOCK);
						// Grows to max(needed, old + 256). For example, 250 bytes held in 256 plus
						// 12 new bytes gives 512, while 0 held in 256 plus 600 new gives 600.
						byte[] tempArray = new byte[newLen];
						System.Buffer.BlockCopy(m_messageBuffer, 0, tempArray, 0, m_msgBufCount);
						m_messageBuffer = tempArray;
					}
					if (atStart)
					{
						System.Buffer.BlockCopy(m_messageBuffer, 0, m_messageBuffer, thisLen, m_msgBufCount);
						System.Buffer.BlockCopy(data, 0, m_messageBuffer, 0, thisLen);
					}
					else
						System.Buffer.BlockCopy(data, 0, m_messageBuffer, m_msgBufCount, thisLen);
					m_msgBufCount += thisLen;
				}
			}
		}
		
		/// <summary>
		/// Drops count bytes from the front and moves the rest down. For example, with 12 bytes
		/// held, removing 5 leaves 7 at the start. Zero, a negative count or count &gt;=
		/// m_msgBufCount empties the buffer.
		/// </summary>
		private void RemoveFromMsgArray(int count)
		{
			lock (this)
			{
				// SendGetVersion passes the full count, which takes the else branch and empties
				// the buffer.
				if (count > 0 && count < m_msgBufCount)
				{
					System.Buffer.BlockCopy(m_messageBuffer, count, m_messageBuffer, 0, m_msgBufCount - count);
					m_msgBufCount -= count;
				}
				else
					m_msgBufCount = 0;
			}
		}
		
		/// <summary>
		/// Returns the full length of the frame starting at msgBuf[0], which is expected to be 0x02
		/// followed by the function byte. It returns -1 when more bytes are needed to decide, and
		/// -2 for a function byte it does not know.
		/// </summary>
		private int GetLengthFromCommand(byte[] msgBuf, int msgLen)
		{
			int msgBufLen;
			// the empty buffer case is caught by this check (length = 0?)
			if (msgLen < 2)
				return -1;
			switch (msgBuf[1])
			{
				case 0x40:		// download
					if (msgLen >= 7)
						return 7;
					else
						return -1;

				case 0x41:
					if (msgLen < 2 + 1)
						return -1;
					msgBufLen = msgBuf[2];
					if (msgLen < 2 + 1 + msgBufLen)
						return -1;
					else
						return 2 + 1 + msgBufLen;

				// The data length is in bytes 4 and 5, and nine bytes of framing are added. For
				// example, an 8-byte link-record read gives 17 and a 2-byte pointer read gives 11,
				// matching what DoInPlxLinking checks.
				case 0x42:		// upload, variable length
					if (msgLen < 2 + 4)
						return -1;
					msgBufLen = msgBuf[4] * 0x100 + msgBuf[5];
					if (msgLen >= 2 + 4 + 3 + msgBufLen)
						return 2 + 4 + 3 + msgBufLen;
					else
						return -1;

				// Scans from index 2 to the 0x03 terminator. For example, 02 43 41 42 03 gives 2 +
				// 2 + 1 = 5. If the terminator has not arrived yet, the result is -1.
				case 0x43:
					// variable length - message until the terminator
					if (msgLen < 2 + 1)
						return -1;
					msgBufLen = 0;
					int idxdol = 2;				// skip first two character
					while (msgBuf[idxdol] != 0x03)
					{
						if (++idxdol == msgLen)
							return -1;
						msgBufLen++;
					}
					return msgBufLen + 2 + 1;

				case 0x44:		// get checksum
					if (msgLen >= 5)
						return 5;
					else
						return -1;

				case 0x45:
					if (msgLen >= 3)
						return 3;
					else
						return -1;

				case 0x46:		// mask response
					if (msgLen >= 7)
						return 7;
					else
						return -1;

				case 0x47:		// simulate event
					if (msgLen >= 4)
						return 4;
					else
						return -1;

				case 0x48:		// getversion
				case 0x60:
					if (msgLen >= 9)
						return 9;
					else
						return -1;

				case 0x49:
					if (msgLen >= 4)
						return 4;
					else	
						return -1;

				case 0x4A:
				case 0x52:
					if (msgLen >= 4)
						return 4;
					else	
						return -1;

				// When byte 2 is 5, the frame is three bytes. Otherwise it is a 12-byte standard
				// message, or 26 bytes when flag byte 9 has the extended bit 0x10. These are the
				// sizes AckMessageArrived accepts.
				case 0x4F:
				case 0x50:
				case 0x51:
                    if (msgLen < 2 + 1)
                        return -1;
                    if (msgBuf[2] == 5)
                        return 3;
                    if (msgLen < 12)
                        return -1;
                    if ((msgBuf[9] & 0x10) == 0x10)
                    {
                        if (msgLen < 26)
                            return -1;
                        else
                            return 26;
                    }
                    return 12;

				case 0x53:
                    if (msgLen >= 10)
                        return 10;
                    else
                        return -1;

				case 0x54:
					if (msgLen < 3)
						return -1;
					if (msgBuf[2] != 1)
						return 3;
					if (msgLen >= 6)
						return 6;
					else
						return -1;
					
				case 0x55:
					if (msgLen >= 2)
						return 2;
					else
						return -1;

				case 0x57:
					if (msgLen >= 10)
						return 10;
					else
						return -1;

				// The echo of a SEND_INSTEON frame is 9 bytes: 02 62, the 6-byte command and a
				// status byte. It is 23 bytes when the command's flag byte 5 marks it extended.
				case 0x62:		// send insteon
					if (msgLen < 9)
						return -1;
					if ((msgBuf[5] & 0x10) == 0x10)
					{
						if (msgLen < 23)
							return -1;
						else
							return 23;
					}
					return 9;

				case 0x63:		// send X10
					if (msgLen >= 5)
						return 5;
					else
						return -1;

				case 0x61:		// send group
				case 0x69:		// get first link
				case 0x6A:		// get next link
				case 0x6C:		// get link data
					if (msgLen >= 3)
						return 3;
					else
						return -1;

				case 0x6F:		// plm manage link
					if (msgLen >= 12)
						return 12;
					else
						return -1;

				default :
					return -2;
			}
		}
		
		/// <summary>
		/// A stamp of zero means nothing has been sent yet, so there is no wait. For example, a
		/// last send 200 ms ago with a 650 ms delay sleeps 450 ms.
		/// </summary>
		private void AddCommandDelay(long lastCmdTicks, int delayVal)
		{
			if (lastCmdTicks == 0)
				return;
			long milSecsStamp = mHome.Api.ApiUtil.MilliSecTicks - lastCmdTicks;
			if ((int) milSecsStamp < delayVal)
				Thread.Sleep(delayVal - (int) milSecsStamp);
		}
		
		/// <summary>
		/// Waits for m_evTry2Snd, waking at least every SENDER_EVENT_SLEEP, then writes every
		/// queued frame to the driver in FIFO order. A failed write is logged and the loop moves on
		/// to the next frame.
		/// </summary>
		private void tmrSend_Tick()
		{
			try
			{
				if (_debugLevel >= DBG_LVL_THREAD)
					_mServer.LogDebug("Entering PowerLinc sender thread");
				
				byte[] outputreport = new byte[9];		// 0x02 0x62 6 bytes + 0x0D ( but let it grow )
				while(!m_bKillThread && m_myPlxDetected)
				{
					// A frame queued during the wait is still sent, because the inner loop checks
					// the queue count after the wait, not the wait's result.
					m_evTry2Snd.WaitOne(SENDER_EVENT_SLEEP, m_outputReportQueue.Count > 0);
					
					while (!m_bKillThread && m_myPlxDetected && m_outputReportQueue.Count > 0)
					{
						try
						{
							outputreport = (byte[])m_outputReportQueue.Dequeue();
							if (_debugLevel >= DBG_LVL_HI)
								_mServer.LogDebug("PowerLinc sending: "  + Api.SrvUtil.ConvertByteArrayToString(outputreport));
							// Try writing the output report to the output report endpoint in the device.
							if (_hwDriver != null)
								_hwDriver.Write(outputreport);
						}
						catch (Exception x)
						{
							_mServer.LogException(x);
						}
					}
				}
			}
			catch (Exception x)
			{
				// ResetAbort cancels the automatic rethrow of an abort. Either way, a full
				// shutdown is started so that the command thread stops too.
				if (x is ThreadAbortException)
					Thread.ResetAbort();
				else
					_mServer.LogException(x);
				// initiate a full cleanup
				SignalQuitAllThreads();
			}
			finally
			{
				if (_debugLevel >= DBG_LVL_THREAD)
					_mServer.LogDebug("Exiting PowerLinc sender thread");
			}
		}
		
		/// <summary>
		/// Runs queued commands strictly one at a time. Many commands block while waiting for
		/// device replies, so one slow command delays all the ones behind it. Exceptions from
		/// Execute are swallowed here.
		/// </summary>
		private void tmrCommand_Tick()
		{
			try
			{
				if (_debugLevel >= DBG_LVL_THREAD)
					_mServer.LogDebug("Entering PowerLinc commands queue thread");
				while (!m_bKillThread && m_myPlxDetected)
				{
					m_evBkgProcess.WaitOne(SEND_Q_WAIT_SLEEP, m_commandsQueue.Count > 0);
					while (!m_bKillThread && m_myPlxDetected && m_commandsQueue.Count > 0)
					{
						try { ((QueuedCommand) m_commandsQueue.Dequeue()).Execute(); }
						catch {}
					}
				}
			}
			catch(Exception x)
			{
				if (x is ThreadAbortException)
					Thread.ResetAbort();
				else
					_mServer.LogException(x);
				// initiate a full cleanup
				SignalQuitAllThreads();
			}
			finally
			{
				if (_debugLevel >= DBG_LVL_THREAD)
					_mServer.LogDebug("Exiting PowerLinc commands queue thread");
			}
		}
		
		#region EZRainDevive
		/// <summary>
		/// Device record for the sprinkler module class. Its Level packs the state: bits 0 to 7 are
		/// valves on, bits 8 to 11 are programs running, 0x1000 is pump mode, and 0x8000 is flipped
		/// on every timer change so that listeners see Level change. _valvesTimers holds 5 banks of
		/// 8 minutes each; bank 0 is the manual timers, and program n uses indexes n*8 to n*8+7.
		/// </summary>
		private class EZRainDevice : Api.DeviceBaseRecord
		{
			/// <summary>
			/// Sub-command values sent as cmd2 of EZRAIN_CONTROL through SendCtrlCmd.
			/// </summary>
			private enum EEzRainControlCmd : byte
			{
				FACTORY_RESET = 0x00,		// initialize device to factory status ( no value )
				COPY_RAM_2_EE = 0x01,		// Permanently store all changes done by the commands 2 to 9, 64 96ABCD in EEPROM memory ( no value )
				GET_VALVE_STATS = 0x02,		// Request to send a status report packet 65 10 XX ( no value )
				FURTHER_CMD_INIBIT = 0x03,	// Inhibit acceptance of further instructions ( no value )
				FURTHER_CMD_RESUME = 0x04,	// Resume acceptance of further instructions ( no value )
				SKIP_FORWARD = 0x05,		// Skip to the next valve in the program sequence ( no value )
				SKIP_BACKWARD = 0x06,		// Skip backwards in the program sequence ( no value )
				PUMP_MODE_ENABLE = 0x07,	// Pump mode ON ( no value )
				PUMP_MODE_DISABLE = 0x08,	// Pump mode OFF ( no value )
				VSTAT_RPT_ENABLE = 0x09,	// Automatic valve status reports ON ( no value )
				VSTAT_RPT_DISABLE = 0x0A,	// Automatic valve status reports OFF ( no value )
			};

			const int TOT_PROGS = 4;
			const int TOT_VALVES = 8;
			const int TOT_BANKS = 5;
			const int BANK_SIZE = TOT_VALVES;

			/// <summary>
			/// Layout of the device status byte: bits 0 to 2 are the active valve, bits 3 to 4 the
			/// program number, bit 5 program running, bit 6 pump mode, and bit 7 valve on.
			/// </summary>
			const byte VALVE_NUM_MASK	= 0x07;
			const byte PROG_NUM_MASK	= 0x18;
			const byte PROG_ON_MASK		= 0x20;
			const byte PUMP_BIT_MASK	= 0x40;
			const byte VALVE_ON_MASK	= 0x80;
			
			const int PROG_NUM_SHIFT	= 3;
			const int LEVEL_DATA_MASK   = 0x0FFF;	// 12 bits
			const int LEVEL_PUMP_MASK   = 0x1000;
			const int TIMERS_CHG_TOGGLE = 0x8000;   
			
			/// <summary>
			/// The shown code never assigns _myInsteonAddr. Every command helper sends to it as the
			/// target address.
			/// </summary>
			private InsteonAddress _myInsteonAddr;		// device instance
			private byte[] _valvesTimers;
			private bool   _v8IsPump;
			private byte   _currentStat;
			
			/// <summary>
			/// All 40 timers start at 2 until they are read from or written to the device.
			/// </summary>
			public EZRainDevice()
			{
				_valvesTimers = new byte[TOT_BANKS * TOT_VALVES];
				for (int idx = 0; idx < _valvesTimers.Length; idx++)
					_valvesTimers[idx] = 2;
			}

			/// <summary>
			/// Produces five groups of eight comma-separated values, with groups joined by a bar,
			/// for example 2,2,2,2,2,2,2,2|2,2,... The first length cut drops each group's trailing
			/// comma, and the second drops the final bar.
			/// </summary>
			public string ValvesTimes
			{
				get
				{
					Api.IPooledBuffer bDev = Api.BuffersManager.GetBuffer();
					try
					{
						int valveIdx = 0;
						for (int bankIdx = 0; bankIdx < TOT_BANKS; bankIdx++)
						{
							for (int idx = 0; idx < BANK_SIZE; idx++)
								bDev.Append(_valvesTimers[valveIdx++] + ",");
							bDev.Length -= 1;
							bDev.Append('|');
						}
						bDev.Length -= 1;
						return bDev.ToString();
					}
					finally
					{ Api.BuffersManager.ReleaseBuffer(bDev); }
				}
			}
			
			/// <summary>
			/// Runs under lock, and only when the status byte differs from the last one. For
			/// example, 0xC3 (valve on, pump, valve 3) gives 0x1000 | 0x08 | 0x80 = 0x1088, where
			/// 0x80 marks valve 8 running as the pump. A running program 1, from status bits 0x28,
			/// adds 1 &lt;&lt; 9 = 0x200.
			/// </summary>
			public byte EzrStatus
			{
				set
				{
				    lock (this)
				    {
						if (_currentStat != value)
						{
							_currentStat = value;
							
							int newLevel = 0;
							_v8IsPump = (_currentStat & PUMP_BIT_MASK) != 0;
							if (_v8IsPump)
								newLevel |= LEVEL_PUMP_MASK;
							if ((_currentStat & VALVE_ON_MASK) != 0)
							{
								newLevel |= 1 << (_currentStat & VALVE_NUM_MASK);
								if (_v8IsPump)
									newLevel |= VALVE_ON_MASK;
							}
							if ((_currentStat & PROG_ON_MASK) != 0)
								newLevel |= 1 << (((_currentStat & PROG_NUM_MASK) >> PROG_NUM_SHIFT) + TOT_VALVES);
							// The comparison leaves out bit 15, so the timer toggle alone never
							// triggers an assignment.
							if ((Level & (LEVEL_DATA_MASK | LEVEL_PUMP_MASK)) != newLevel)
								Level = newLevel;
						}
				    }
				}
			}	// EzrStatus
			
			private void ToggleTimersChange()
			{
			    Level ^= TIMERS_CHG_TOGGLE;
			}
			
			/// <summary>
			/// The index runs 0 to 39. Level is toggled only when the stored value actually
			/// changes.
			/// </summary>
			internal void SetValveTimer(byte timerIdx, byte timerVal)
			{
				if (_valvesTimers[timerIdx] != timerVal)
				{
					_valvesTimers[timerIdx] = timerVal;
					Level ^= TIMERS_CHG_TOGGLE;	// toggle to notify a change
				}
			}

			/// <summary>
			/// Reads a 26-byte extended report, where byte 11 is the bank and bytes 12 to 19 are
			/// its eight timers. For example, bank 2 updates indexes 16 to 23. Shorter messages are
			/// ignored.
			/// </summary>
			internal void SetValveTimers(byte[] instMsg)
			{
				bool newTimer = false;
				if (instMsg.Length == 26)
				{
					int progIdx = instMsg[11] * TOT_VALVES;
					int ofs = 12;
					while  (ofs < 20)
					{
						if (_valvesTimers[progIdx] != instMsg[ofs])
						{
							_valvesTimers[progIdx] = instMsg[ofs];
							newTimer = true;
						}
						progIdx++;
						ofs++;
					}
				}
				if (newTimer)
				    ToggleTimersChange();
			}
			
			/// <summary>
			/// Sends EZRAIN_CONTROL with the sub-command and waits for an ack that echoes it. For
			/// GET_VALVE_STATS, the ack's cmd2 is the status byte.
			/// </summary>
			private bool SendCtrlCmd(byte subcmd)
			{
				byte[] cmdArray;
				if (((Insteon2414Manager) AdapterDriver).SendInsteonMsgWaitAck(_myInsteonAddr, (byte) EInsteonCmds.EZRAIN_CONTROL, subcmd, out cmdArray))
				{
					if (subcmd == (byte) EEzRainControlCmd.GET_VALVE_STATS)
						EzrStatus = cmdArray[11];
					return true;
				}
				else
					return false;
			}

			/// <summary>
			/// Goes through QueryRemoteVal with justQuery false. That sets the high address byte,
			/// peeks, and pokes only if the value differs. It returns true whenever the peek reply
			/// matched, even if no poke was needed.
			/// </summary>
			private bool PokeToAddress(ushort memAddr, byte pokeVal)
			{
				// Read to presume the difference
				Insteon2414Manager mngr = AdapterDriver as Insteon2414Manager;
				if (mngr.QueryRemoteVal(_myInsteonAddr, memAddr, false, ref pokeVal))
					return true;
				return false;
			}
			
			private bool SendCommandWaitAck(byte cmd1, byte cmd2)
			{
				byte[] noCare;
				return ((Insteon2414Manager) AdapterDriver).SendInsteonMsgWaitAck(_myInsteonAddr, cmd1, cmd2, out noCare);
			}
			
			private bool SendCommandWaitAck(byte cmd1, byte cmd2, out byte[] retdata)
			{
				return ((Insteon2414Manager) AdapterDriver).SendInsteonMsgWaitAck(_myInsteonAddr, cmd1, cmd2, out retdata);
			}

			#region public services
			internal bool FactoryReset() { return SendCtrlCmd((byte) EEzRainControlCmd.FACTORY_RESET); }
			
			internal bool MakePermanent() { return SendCtrlCmd((byte) EEzRainControlCmd.COPY_RAM_2_EE); }

			/// <summary>
			/// Status broadcasts are enabled first, and a failure there stops the rest. The first
			/// option character then picks pump mode: '0' disables it, '1' enables it, and anything
			/// else leaves it unchanged.
			/// </summary>
			internal bool Initialize()
			{
				// invokability of other commands depends on autorpt being enabled
				if (!EnableValveStatBCast())
					return false;
				// this unit's adapter relies on pump existence
				switch (Options[0])
				{
					case '0':
						return DisablePump();
					case '1':
						return EnablePump();
					default:
						break;
				}
				return true;
			}

			/// <summary>
			/// Reads the status, then all five timer banks, which takes 40 peeks. It stops at the
			/// first bank that fails.
			/// </summary>
			internal bool QueryStatus()
			{
				if (!SendCtrlCmd((byte) EEzRainControlCmd.GET_VALVE_STATS))
					return false;
				// full query means getting the timers
				for (byte progIdx = 0; progIdx < TOT_BANKS; progIdx++)
				{
					if (!QueryProgramTimer(progIdx))
						return false;
				}
				return true;
			}

			internal bool InhibitFurtherCmd() { return SendCtrlCmd((byte) EEzRainControlCmd.FURTHER_CMD_INIBIT); }
			
			internal bool ResumeFurtherCmd() { return SendCtrlCmd((byte) EEzRainControlCmd.FURTHER_CMD_RESUME); }
			
			internal bool SkipForward() { return SendCtrlCmd((byte) EEzRainControlCmd.SKIP_FORWARD); }
			
			internal bool SkipBackward() { return SendCtrlCmd((byte) EEzRainControlCmd.SKIP_BACKWARD); }
			
			/// <summary>
			/// The local pump flag changes only after the device acks. The result is whatever
			/// MakePermanent returns.
			/// </summary>
			internal bool EnablePump()
			{
				if (SendCtrlCmd((byte) EEzRainControlCmd.PUMP_MODE_ENABLE))
				{
					_v8IsPump = true;
					return MakePermanent();
				}
				return false;
			}
			
			internal bool DisablePump()
			{
				if (SendCtrlCmd((byte) EEzRainControlCmd.PUMP_MODE_DISABLE))
				{
					_v8IsPump = false;
					return MakePermanent();
				}
				return false;
			}
			
			/// <summary>
			/// Succeeds only if the change is acked and then also stored permanently, because
			/// &amp;&amp; stops at the first failure.
			/// </summary>
			internal bool EnableValveStatBCast() { return SendCtrlCmd((byte) EEzRainControlCmd.VSTAT_RPT_ENABLE) && MakePermanent(); }
			
			internal bool DisableValveStatBCast() { return SendCtrlCmd((byte) EEzRainControlCmd.VSTAT_RPT_DISABLE) && MakePermanent(); }
			
			/// <summary>
			/// Valve numbers 1 to 8 become indexes 0 to 7. The index is also passed as the device
			/// memory address. MakePermanent runs after every successful poke, whether or not the
			/// cached value changed.
			/// </summary>
			private bool SetManualValveTimer(byte valveNum, byte minutes)
			{
				valveNum--;		// parameter-wise
				if (PokeToAddress(valveNum, minutes))
				{
					if (_valvesTimers[valveNum] != minutes)
					{
						_valvesTimers[valveNum] = minutes;
						ToggleTimersChange();
					}
					return MakePermanent();
				}
				else
					return false;
			}

			/// <summary>
			/// For example, "10,5,0" gives {10, 5, 0}. Convert.ToByte throws on text or on values
			/// over 255, and Execute logs the exception.
			/// </summary>
			private byte[] SplitBytesString(string s)
			{
				string[] values = s.Split(',');
				byte[] retnum = new byte[values.Length];
				for (int idx = 0; idx < values.Length; idx++)
					retnum[idx] = Convert.ToByte(values[idx]);
				return retnum;
			}
			
			private bool SetAllManualTimers(byte[] minutes)
			{
				return SetProgramAllTimers(0, minutes);
			}
			
			/// <summary>
			/// Program 2, valve 3 gives index 2 * 8 + 2 = 18, which is also the memory address
			/// poked. MakePermanent runs only when the cached value changed. Otherwise a successful
			/// poke returns true without it.
			/// </summary>
			private bool SetProgramValveTimer(byte progNum, byte valveNum, byte minutes)
			{
				valveNum--;		// parameter-wise
				ushort valveMemIdx = (ushort) (progNum * TOT_VALVES + valveNum);
				if (PokeToAddress(valveMemIdx, minutes))
				{
					if (_valvesTimers[valveMemIdx] != minutes)
					{
						_valvesTimers[valveMemIdx] = minutes;
						ToggleTimersChange();
						return MakePermanent();
					}
					return true;
				}
				return false;
			}

			/// <summary>
			/// Needs exactly eight values, or nothing is sent. Unchanged entries are skipped. The
			/// first changed entry in a run goes through PokeToAddress, and the following
			/// consecutive changes send a bare POKE_EE without an address. For example, changes at
			/// 0, 1 and 3 give PokeToAddress, then POKE_EE, then a skip, then PokeToAddress.
			/// </summary>
			private bool SetProgramAllTimers(byte progNum, byte[] minutes)
			{
				int   valveIdx = 0;
				bool  bSet = false;
				ushort valveMemIdx = (ushort) (progNum * TOT_VALVES);
				bool  bContinue = minutes.Length == TOT_VALVES;
				bool  bFirst = true;
				while (bContinue && valveIdx < TOT_VALVES)
				{
					if (_valvesTimers[valveMemIdx] != minutes[valveIdx])
					{
						bContinue = bFirst 
						    ? PokeToAddress(valveMemIdx, minutes[valveIdx]) 
						    : SendCommandWaitAck((byte) EInsteonCmds.POKE_EE, minutes[valveIdx]);
						if (bContinue)
						{
						    bSet = true;
						    _valvesTimers[valveMemIdx] = minutes[valveIdx];
						}
					    bFirst = false;
					}
					else
						bFirst = true;		// address must be set again for the next poke

					valveIdx++;
					valveMemIdx++;
				}
				// When anything was written, the timer toggle flips, and success needs both the
				// permanent store and an unbroken run of writes.
				if (bSet)
				{
				    ToggleTimersChange();
				    return MakePermanent() && bContinue;
				}
				else
					return bContinue;
			}
			
			/// <summary>
			/// Peeks the eight indexes of one bank, sending the index directly as cmd2 of PEEK_EE
			/// with no high-byte set. For example, program 1 covers 8 to 15. The value read is the
			/// ack's cmd2, and the first failure stops the loop.
			/// </summary>
			private bool QueryProgramTimer(byte progNum)
			{
				byte valveIdx = (byte) (progNum * TOT_VALVES);
				// assume device immediately preceding programming mode commands
				bool retval = true;
				bool valChgd = false;
				while (retval && valveIdx < (progNum+1) * TOT_VALVES)
				{
					byte[] ackRes;
					retval &= SendCommandWaitAck((byte) EInsteonCmds.PEEK_EE, valveIdx, out ackRes);
					if (retval)
					{
						valChgd |= _valvesTimers[valveIdx] != ackRes[11];
						_valvesTimers[valveIdx] = ackRes[11];
					}
					valveIdx++;
				}
				// if any differs toggle timers change to cause an event
				if (valChgd)
				    ToggleTimersChange();
				return retval;
			}
			
			/// <summary>
			/// Valve 9 becomes 0 after the modulo. Valve 0 wraps the byte to 255, and 255 % 8 gives
			/// 7. The ack's cmd2 is applied as the new status.
			/// </summary>
			internal bool TurnValveOn(byte valveNum)
			{
				valveNum -= 1;		// parameter-wise 1-8, device-wise & function = 0-7
				valveNum = (byte)(valveNum % 8);
				byte[] cmdArray;
				if (SendCommandWaitAck((byte) EInsteonCmds.EZRAIN_VALVE_ON, valveNum, out cmdArray))
				{
					EzrStatus = cmdArray[11];
					return true;
				}
				else
					return false;
			}
			
			internal bool TurnValveOff(byte valveNum)
			{
				valveNum -= 1;		// parameter-wise 1-8, device-wise & function = 0-7
				valveNum = (byte) (valveNum % 8);
				byte[] cmdArray;
				if (SendCommandWaitAck((byte) EInsteonCmds.EZRAIN_VALVE_OFF, valveNum, out cmdArray))
				{
					EzrStatus = cmdArray[11];
					return true;
				}
				else
					return false;
			}
			
			/// <summary>
			/// Program numbers 1 to 4 become 0 to 3 modulo 4, and the ack's cmd2 updates the
			/// status.
			/// </summary>
			internal bool StartProgram(byte progNum)
			{
				progNum -= 1;		// parameter-wise 1-4, device-wise = 0-3
				progNum = (byte) (progNum % 4);
				byte[] cmdArray;
				if (SendCommandWaitAck((byte) EInsteonCmds.EZRAIN_PROG_ON, progNum, out cmdArray))
				{
					EzrStatus = cmdArray[11];
					return true;
				}
				else
					return false;
			}
			
			internal bool StopProgram(byte progNum)
			{
				progNum -= 1;		// parameter-wise 1-4, device-wise = 0-3
				progNum = (byte)( progNum % 4);
				byte[] cmdArray;
				if (SendCommandWaitAck((byte) EInsteonCmds.EZRAIN_PROG_OFF, progNum, out cmdArray))
				{
					EzrStatus = cmdArray[11];
					return true;
				}
				else
					return false;
			}
			
			/// <summary>
			/// Accepted forms include VALVE 3 ON, VALVE 3 TIMER 15, VALVES TIMERS 1,2,3,4,5,6,7,8,
			/// PROGRAM 2 START, PROGRAM 2 TIMERS list, PROGRAM 2 VALVE 3 TIMER 10, PUMP ENABLE,
			/// STATRPT DISABLE, CMDACCEPT INHIBIT, SKIP FORWARD and PERMANENT. Missing words throw
			/// IndexOutOfRangeException, which Execute catches. Unknown words return false, and
			/// Execute then logs the command as invalid.
			/// </summary>
			internal bool ProcessEZRainCommand(string cmdStr)
			{
				string[] parts = cmdStr.Split(' ');
				switch(parts[0])
				{
					case "VALVE":
						switch(parts[2])
						{
							case "ON":
							case "START":
								return TurnValveOn(Convert.ToByte(parts[1]));
							case "OFF":
							case "STOP":
								return TurnValveOff(Convert.ToByte(parts[1]));
							case "TIMER":
								return SetManualValveTimer(Convert.ToByte(parts[1]), Convert.ToByte(parts[3]));
							default:
								break;
						}
						break;
						
					case "VALVES":
						if (string.Compare(parts[1], "TIMERS") == 0)
							return SetAllManualTimers(SplitBytesString(parts[2]));
						break;
						
					case "PROGRAM":		// trailing " ON" == " START"
						switch(parts[2])
						{
							case "ON":
							case "START":
								return StartProgram(Convert.ToByte(parts[1]));
							case "OFF":
							case "STOP":
								return StopProgram(Convert.ToByte(parts[1]));
							case "TIMERS":
								if (parts[3].Length > 0)
									return SetProgramAllTimers(Convert.ToByte(parts[1]), SplitBytesString(parts[3]));
								break;
							case "VALVE":
								if (string.Compare(parts[4], "TIMER") == 0)
									return SetProgramValveTimer(Convert.ToByte(parts[1]), Convert.ToByte(parts[3]), Convert.ToByte(parts[5]));
								break;
							default:
								break;
						}
						break;

					case "PUMP":		// trailing " MODE"
						switch(parts[1])
						{
							case "ENABLE":
								return EnablePump();
							case "DISABLE":
								return DisablePump();
							default:
								break;
						}
						break;

					case "STATRPT":		// trailing " BCAST/REPORT"
						switch(parts[1])
						{
							case "ENABLE":
								return EnableValveStatBCast();
							case "DISABLE":
								return DisableValveStatBCast();
							default:
								break;
						}
						break;

					case "CMDACCEPT":	// trailing " CONTROL"
						switch (parts[1])
						{
							case "INHIBIT":
								return InhibitFurtherCmd();
							case "RESUME":
								return ResumeFurtherCmd();
							default:
								break;
						}
						break;

					case "SKIP":
						switch(parts[1])
						{
							case "FORWARD":
								return SkipForward();
							case "BACKWARD":
								return SkipBackward();
							default:
								break;
						}
						break;
					
					case "PERMANENT":
						return MakePermanent();
						
					default:
						break;
				}
				
				return false;
			}
			#endregion
			
			#region overridden members
			public override string Address
			{
				get { return base.Address; }
			}

			/// <summary>
			/// Format is pump|programs|valves|timers. For example, status 0xA9 (valve on, program 1
			/// running, valve 1, no pump) gives 0|0100|01000000| followed by ValvesTimes.
			/// </summary>
			public override string CurrentStatus
			{
				get
				{
					char[] progString = new char[] {'0', '0', '0', '0'};
					char[] valvString = new char[] {'0', '0', '0', '0', '0', '0', '0', '0'};
					if ((_currentStat & VALVE_ON_MASK ) != 0)
					{
						valvString[_currentStat & VALVE_NUM_MASK] = '1';
						if (_v8IsPump)
							valvString[7] = '1';
					}
					if ((_currentStat & PROG_ON_MASK ) != 0)
						progString[(_currentStat & PROG_NUM_MASK) >> PROG_NUM_SHIFT] = '1';
					
					return string.Format("{0}|{1}|{2}|{3}", 
						(_v8IsPump ? "1" : "0"),
						new string(progString),
						new string(valvString),
						ValvesTimes);
				}
			}
			#endregion
		}
		#endregion
		#endregion
		#endregion
		
		#region local procs
		/// <summary>
		/// An address that InsteonAddress cannot parse ends the method silently. The PLM branch
		/// sends MANAGE_LINK frames. The PLC branch edits the link records in controller memory
		/// itself.
		/// </summary>
		private void DoInPlxLinking(string strAddress, bool isAdding)
		{
			InsteonAddress newAddr;
			try { newAddr = new InsteonAddress(strAddress); }
			catch { return; }
			
			// in case of PLM, use get/set to manage records, otherwise read/write the database
			if (IsPLM)
			{
				// A PLM edits links through the manage-link command: first a query with control
				// 0x00, then an add, or a delete only if the query is acknowledged.
				byte[] plmbuf = new byte[] {
					0x00,							//	0:		link control
					0x01,							//	1:		link group
					newAddr.Group,				//	2:		devAddress Group
					newAddr.IdH,				//	3:		devAddress idh
					newAddr.IdM,				//	4:		devAddress idm
					newAddr.IdL,					//	5:		devAddress idl
					0x00, 0x00, 0x00 };
				// A query that comes back acked, or any add, leads to the second frame. A delete
				// therefore goes ahead only when the query was acknowledged.
				if (Download2PlmWaitResp((byte) EPlmFunctions.MANAGE_LINK, plmbuf) || isAdding)
				{
					plmbuf[0] = (byte) (isAdding ? EPlmLinkCtlFlags.UPDATE_ADD_LINK : EPlmLinkCtlFlags.DELETE_LINK);
					if (Download2PlmWaitResp((byte) EPlmFunctions.MANAGE_LINK, plmbuf))
					{
						if (_debugLevel >= DBG_LVL_LO)
							_mServer.LogInfo(string.Format("Device [{0}] has been {1} this PLM's database.", newAddr.Address, (isAdding ? "linked in" : "unlinked from")));
					}
				}
				return;
			}

			// Both counters start at DATARQ_RETRY_COUNT, so the walk gives up after 10 bad reads
			// instead of looping forever.
			bool bDevFound = false;
			ushort newLinkPtr = 0;
			ushort addLinkPtr = 0;
			byte[] plcbuf     = null;
			int errorCounter     = DATARQ_RETRY_COUNT;	// no way we should have error DATARQ_RETRY_COUNT
			int readErrorCounter = DATARQ_RETRY_COUNT;	// no way have more than DATARQ_RETRY_COUNT errors
			try
			{
				// Link records are 8-byte entries chained by next pointers. The walk starts at the
				// slot given by the address itself and must stay at or above 0x8000.
				ushort nextAddr = newAddr.PlcLinkAddress;
				for(;;)
				{
					if (nextAddr < 0x8000)
						throw new mHome.Api.AuServerException(
							(mHome.Api.AuServerError) 0x0001000A, 
							"Can't grow link database below 32K limit.");
					// request for as long as there's a link record in chain
					if (!PlcRqForUpload(nextAddr, 8))
					{
						if (_debugLevel >= DBG_LVL_LO)
							_mServer.LogDebug("PowerLinc didn't respond to link/unlink request of " + strAddress);
						return;
					}
					byte[] ackData = (byte[]) _qPlcData.Dequeue();
					// A 17-byte reply carries the record address in bytes 2 to 3 and the next
					// pointer in byte 6 plus the top five bits of byte 7. Bits 1 and 2 of byte 7
					// hold the state, and bit 0 joins the stored address.
					if (ackData.Length == 17)			// otherwise retry a few times
					{
						ushort curAddr = (ushort) (ackData[2] * 0x100 + ackData[3]);
						if (curAddr == nextAddr)
						{
							// For example, byte 6 = 0xF3 and byte 7 = 0xAE give next pointer
							// 0xF3A8.
							ushort nextPtr = (ushort) (ackData[6] * 0x100 + (ackData[7] & 0xf8));
							InsteonAddress.STATE lnkState = (InsteonAddress.STATE) (ackData[7] & 0x06);
							
							byte highByte    = (byte) (InsteonAddress.HiByteFromAddress(newAddr.PlcLinkAddress) | (ackData[7] & 0x01));
							// there's no DevCategoryH in the link records
							InsteonAddress linkAddr =  new InsteonAddress(ackData[9], ackData[8], highByte, ackData[DATARQ_RETRY_COUNT], lnkState);
							
							// does it have to be added if it doesn't exist - NOTE: even if deleted it may exist
							if (isAdding)
							{
								// it could be deleted but it exists
								while (true)
								{
									// A deleted slot, whether found in the chain or just acquired,
									// is reused. The free-slot pointer is written first when a
									// slot was acquired, then the new record, then the previous
									// record's pointer to it. A failed step skips the steps after
									// it.
									if (lnkState == InsteonAddress.STATE.DELETED)
									{
										bool downldSucc = true;
										// update next
										if (newLinkPtr >= 0x8000)
										{
											byte[] dataBuff = new byte[2];
											dataBuff[0] = (byte) ((newLinkPtr & 0xFF00) >> 8);
											dataBuff[1] = (byte) (newLinkPtr & 0x00F8);
											downldSucc = Download2PlcWaitResp(NEXT_LINK_PTR, dataBuff);
										}
										else if (newLinkPtr != 0)
											throw new mHome.Api.AuServerException(
												(mHome.Api.AuServerError) 0x0001000A, 
												0, 
												"Can't grow link database below 32K limit.");
										
										// Setup new link
										if (downldSucc)
											downldSucc = Download2PlcWaitResp(nextAddr, newAddr.getLinkData(nextPtr));
										
										// previous link's ByAddrLSbits to this new one
										if (downldSucc && addLinkPtr != 0 && plcbuf != null)
											downldSucc = Download2PlcWaitResp(addLinkPtr, plcbuf);
										
										if (downldSucc)
										{
											if (_debugLevel >= DBG_LVL_LO)
												_mServer.LogInfo(string.Format("Device [{0}] has been linked in this PLC's database.", newAddr.Address));
										}
										else
										{
											if (_debugLevel >= DBG_LVL_LO)
												_mServer.LogWarning(string.Format("Device [{0}] failed to link in this PLC's database.", newAddr.Address));
										}
										return;
									}
									
									// check if this record is already newAddress
									if (newAddr.Equals(linkAddr))
									{
										if (_debugLevel >= DBG_LVL_LO)
											_mServer.LogDebug(string.Format("Device [{0}] is already linked in this PLC's database.", newAddr.Address));
										return;
									}

									// at the end of the chain get a new link descriptor
									if (nextPtr == 0)
									{
										// At the end of the chain, a 2-byte read of NEXT_LINK_PTR
										// gives an 11-byte reply holding the free slot. The new
										// record goes there, and the free pointer is lowered by 8.
										// The previous record's pointer bytes keep its low three
										// control bits.
										byte devLinkCtl = (byte)(ackData[7] & 0x07);
										// acquire a new link
										while (true)
										{
											if (!PlcRqForUpload(NEXT_LINK_PTR, 2))
												return;
											ackData = (byte[]) _qPlcData.Dequeue();
											if (ackData.Length == 11)
											{
												curAddr = (ushort) (ackData[2] * 0x100 + ackData[3]);
												if (curAddr == NEXT_LINK_PTR)		// create a new link here, make it known
												{
													nextPtr  = (ushort) (ackData[6] * 0x100 + (ackData[7] & 0xf8));
													// For example, a free slot at 0xF000 leaves 0xEFF8
													// as the next free slot.
													newLinkPtr = (ushort) (nextPtr - 0x8);
													plcbuf  = new byte[2];
													plcbuf[0] = (byte) ((nextPtr & 0xFF00) >> 8);
													plcbuf[1] = (byte) ((nextPtr & 0x00F8) | devLinkCtl);
													// add currently accessed section to be updated
													addLinkPtr = nextAddr;
													nextAddr   = nextPtr;
													nextPtr    = 0;
													lnkState   = InsteonAddress.STATE.DELETED;
													break;
												}
											}
											// else retry a few times
											if (--readErrorCounter <= 0)
												break;
										}
										// new link acquired, set it up
										if (lnkState == InsteonAddress.STATE.DELETED)
											continue;
									}
									else
										nextAddr = nextPtr;
									break;
								}	// while true link can be created
								// Each pass that ends at the chain's end without writing uses up
								// one error count, which keeps the loop finite.
								if (nextPtr == 0 && --errorCounter <= 0)	// * Must garantee a time stop
									break;
								continue;
							}

							// for this record to be deleted, address must match
							if (lnkState != InsteonAddress.STATE.DELETED && newAddr.Equals(linkAddr))
							{
								// Clears state bits 1 and 2 in the control byte, for example 0x0F
								// becomes 0x09. The byte is written at the record address plus
								// one.
								byte[] maskbuff = new byte[1];
								maskbuff[0] = (byte) (ackData[7] & ~6);
								if (Download2PlcWaitResp((ushort) (nextAddr+1), maskbuff))
									bDevFound = true;
							}
							// may have more records so move onto the next link
							if (nextPtr != 0)
							{
								// The walk goes on to the end of the chain, so every matching
								// record gets cleared.
								nextAddr = nextPtr;
								continue;
							}
							// else done
							if (bDevFound)
							{
								if (_debugLevel >= DBG_LVL_LO)
									_mServer.LogDebug(
										string.Format("Device [{0}] has been unlinked from this PowerLinc's database.", newAddr.Address));
							}
							else
							{
								if (_debugLevel >= DBG_LVL_LO)
									_mServer.LogDebug(
										string.Format("Device [{0}] is not found in this PowerLinc's database.", newAddr.Address));
							}
							break;
						}
						else if (--errorCounter <= 0)	// * Must garantee a time stop
							break;
					}
					else if (--errorCounter <= 0)		// * Must garantee a time stop
						break;
				}			// for ever ...
			}
			catch(Exception x)
			{
				_mServer.LogException(x);
			}
		}
		
		private void DoInDeviceLinking(string strAddress, bool isAdding)
		{
			// we shall not deal with device linking - most devices should have their buttons defined
			// and launch their own way of linking - important is that this software and modem be set to linking mode
		}
		
		/// <summary>
		/// Only dimmable modules are handled. With justQuery true, device values are read into the
		/// record. With false, record values are written to the device wherever they differ. Ramp
		/// rate comes before preset, and the first failure returns false.
		/// </summary>
		private bool QueryRemoteDbVals(Api.DeviceBaseRecord devrec, bool justQuery)
		{
			if (devrec.DeviceModule.IsDimmable)
			{
				byte deviceMemVal;

				InsteonAddress myAddr      = new InsteonAddress(devrec.Address);
				if (devrec.DeviceModule.SupportsRampRate)
				{
					deviceMemVal = MapRampToByte(devrec.RampRate);
					if (!QueryRemoteVal(myAddr, DEV_ADDR_RAMPRATE, justQuery, ref deviceMemVal))
						return false;
					devrec.RampRate = MapByteToRamp(deviceMemVal);
				}
				if (devrec.DeviceModule.SupportsPresetOn)
				{
					deviceMemVal = MapPOnToByte(devrec.PresetOn);
					if (!QueryRemoteVal(myAddr, DEV_ADDR_PRESETON, justQuery, ref deviceMemVal))
						return false;
					devrec.PresetOn = MapByteToPOn(deviceMemVal);
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Scales 0 to 100 into 0 to 255 by truncation. For example, 50 gives 127 and 100 gives
		/// 255.
		/// </summary>
		private static byte MapPOnToByte(short POn100)
		{
			return (byte) (POn100 * 255.9999 / 100.0);
		}
		
		/// <summary>
		/// Snaps the byte to a multiple of 32, or to 255. For example, 117 has low bits 21, which
		/// is over 16, so it rounds up to 128 and gives 50. 72 masks down to 64 and gives 25.
		/// Values up to 16 become 32, which gives 13. 0xF5 becomes 0xFF and gives 100.
		/// </summary>
		private static short MapByteToPOn(byte POn255)
		{
			byte lowBit = (byte) (POn255 & 0x1f);
			if (lowBit > DIM_FULL_STEPS)		// all multiples of 16 represent multiples of 32
			{
				if (POn255 > 0xf0)				// close to or greater than ~95.3%
					POn255 = 0xff;				// make sure we map it to 100
				else
					POn255 += (byte) (32 - lowBit);
			}
			else if (POn255 <= DIM_FULL_STEPS)
				POn255 = 32;
			else
				POn255 &= 0xE0;
			
			// POn255 * 100 is integer arithmetic before the division. For example, 32 gives 3200 /
			// 255.9999 = 12.500005, which rounds to 13.
			short POn100 = (short) Math.Round(POn255 * 100 / 255.9999);
			return POn100;
		}
		
		/// <summary>
		/// Row 0 holds ramp times in milliseconds and row 1 the matching device bytes. Both lookups
		/// scan columns from last to first and assume both rows rise together.
		/// </summary>
		static readonly short[,] RampRateMapping;

		/// <summary>
		/// Returns the byte of the highest column whose time is at or below msecRamp. Anything
		/// below column 1's time maps to column 0.
		/// </summary>
		private static byte MapRampToByte(short msecRamp)
		{
			int rateCount = RampRateMapping.GetLength(RampRateMapping.Rank - 1);
			for (int idx = rateCount-1; idx > 0 ; idx--)
			{
				if (msecRamp >= RampRateMapping[0, idx])
					return (byte) RampRateMapping[1, idx];
			}
			return (byte) RampRateMapping[1, 0];	// return the fastest ramp rate
		}
		
		/// <summary>
		/// Same scan in reverse: the highest column whose device byte is at or below instRamp gives
		/// the time.
		/// </summary>
		private static short MapByteToRamp(byte instRamp)
		{
			int rateCount = RampRateMapping.GetLength(RampRateMapping.Rank - 1);
			for (int idx = rateCount-1; idx > 0 ; idx--)
			{
				if (instRamp >= RampRateMapping[1, idx])
					return RampRateMapping[0, idx];
			}
			return RampRateMapping[0, 0];		// return fastest ramp rate
		}
		
		/// <summary>
		/// Peeks memLoc, then checks that the ack came from mainDevice with PEEK_EE as cmd1. Its
		/// cmd2 is the current value, which is either returned or compared before a poke. If the
		/// exchange took under REMOTE_RQ_DELAY, the thread then sleeps the full 210 ms.
		/// </summary>
		private bool QueryRemoteVal(InsteonAddress mainDevice, ushort memLoc, bool justQuery, ref byte memVal)
		{
			long startStamp = mHome.Api.ApiUtil.MilliSecTicks;
			if (DevicePeekData(mainDevice, memLoc, false, 0))
			{
				byte[] ackData = (byte[]) _qRemoteAckData.Dequeue();
				InsteonAddress gotAddr = new InsteonAddress(ackData[3], ackData[4], ackData[5]);
				if (gotAddr.Equals(mainDevice) 
				    && ackData[DATARQ_RETRY_COUNT] == (byte) EInsteonCmds.PEEK_EE)
				{
					if (justQuery)
						memVal = ackData[11];
					else if (ackData[11] != memVal)		// avoid re-flash
						DevicePokeData(mainDevice, memLoc, false, memVal);
					// The result of the poke is not checked; true is returned once the peek
					// matched.
					if (mHome.Api.ApiUtil.MilliSecTicks - startStamp < REMOTE_RQ_DELAY)	// protocol delay
						Thread.Sleep(REMOTE_RQ_DELAY);
					return true;
				}
			}
			return false;
		}

		private void DevicePokeDbRec(InsteonAddress devAddress, ushort memAddr, byte flag)
		{
			DevicePokeData(devAddress, memAddr, true, flag);
		}

		/// <summary>
		/// The direct form sends POKE_EE with the value in cmd2, writing at the address left by the
		/// previous peek. The record form builds a 20-byte extended message whose tail carries the
		/// controller's own address.
		/// </summary>
		private bool DevicePokeData(InsteonAddress devAddress, ushort memAddr, bool isDbRecord, byte flagOrData)
		{
			byte[] cmdBuf = new byte[6];
			cmdBuf[0]   = devAddress.IdH;
			cmdBuf[1]   = devAddress.IdM;
			cmdBuf[2]   = devAddress.IdL;

			if (isDbRecord)
			{
				// generic extended insteon message
				cmdBuf = new byte[SALAD_EVENT_DELAY];
				// The buffer is zeroed, so every byte not set below goes out as 0.
				Array.Clear(cmdBuf, 0, cmdBuf.Length);
				// dest addr in extd-cmd portion
				cmdBuf[0] = devAddress.IdH;
				cmdBuf[1] = devAddress.IdM;
				cmdBuf[2] = devAddress.IdL;
				cmdBuf[3] = DIRECT_EXTND_MSG;
				cmdBuf[4] = (byte) EInsteonCmds.POKE_EE;
				cmdBuf[5] = Convert.ToByte(memAddr & 0xFF);
				cmdBuf[6]	  = 0x08;	// arbitrary, since handling link record independent from database
				// handling as if taking flag, not db rec data
				cmdBuf[7]   = flagOrData;
				// link from insteon pkt protocol
				cmdBuf[8]   = _plxAddress.Group;
				cmdBuf[9]   = _plxAddress.IdH;
				cmdBuf[DATARQ_RETRY_COUNT] = _plxAddress.IdM;
				cmdBuf[11]   = _plxAddress.IdL;
				cmdBuf[12]   = 0x80;
				cmdBuf[13]   = 0x1f;					// message type = EXT_DATA
				cmdBuf[14]  = 0;						// ext-data[0]
			}
			else
			{
				// single byte direct insteon message
				cmdBuf[3]   = DIRECT_MSG;
				cmdBuf[4]   = (byte) EInsteonCmds.POKE_EE;
				cmdBuf[5]   = flagOrData;				// otherwise this is the value to set
			}
			return SendInsteonMsgWaitAck(cmdBuf);
		}

		/// <summary>
		/// Sends two acked messages, SET_MSB_ADDR with the high byte and then PEEK_EE with the low
		/// byte. For example, 0x0320 sends 0x03 and then 0x20. The second ack stays in
		/// _qRemoteAckData for the caller to dequeue.
		/// </summary>
		private bool DevicePeekData(InsteonAddress devAddress, ushort address, bool isDbRecord, byte bytes2Read)
		{
			byte[] commandLine = GetInsteonCmdArray(devAddress, (byte) EInsteonCmds.SET_MSB_ADDR, Convert.ToByte((address & 0xFF00) >> 8));
			if (!SendInsteonMsgWaitAck(commandLine))
				return false;

			// The extended form rebuilds the frame one byte longer, with the requested count (0 to
			// 15) in the last byte.
			if (isDbRecord)
			{
				commandLine = new byte[commandLine.Length + 1];
				System.Array.Clear(commandLine, 0, commandLine.Length);
				commandLine[0] = devAddress.IdH;
				commandLine[1] = devAddress.IdM;
				commandLine[2] = devAddress.IdL;
				commandLine[3] = DIRECT_EXTND_MSG;
				commandLine[6] = (byte) (bytes2Read & 0x0f);	// in lower nibble cmd2 bit 3, extended peek requested bytes 0 - 15		
			}
			else
				commandLine[3] = DIRECT_MSG;
			commandLine[4] = (byte) EInsteonCmds.PEEK_EE;
			commandLine[5] = Convert.ToByte(address & 0xFF);
			return SendInsteonMsgWaitAck(commandLine);
		}
		#endregion
        
		#region Callbacks
		/// <summary>
		/// For an owned device, LINK is queued and the caller blocks until the queue empties and no
		/// ack wait is active. The device is then pinged, and only when it answers are status and
		/// preset writes queued. An X10PDIM thermostat is queried instead.
		/// </summary>
		public override void DeviceAdded(Api.DeviceBaseRecord devrec)
		{
			if (IsPlxFound() && string.Compare(devrec.AProtocol, _driverProt, false) == 0)
			{
				if (string.Compare(devrec.DProtocol, _driverProt, false) == 0)
				{
					// link before anything
					m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.LINK, devrec));
					m_evBkgProcess.Set();
					// This loop has no timeout; it waits as long as commands keep arriving or an
					// ack wait stays open.
					while (OnRemoteDevAck != null || m_commandsQueue.Count > 0)
						Thread.Sleep(NEXT_CMD_DELAY);
					
					if (PingDevice(new InsteonAddress(devrec.Address)))
					{
						// get status first, then set any link data conflicting online levels
						m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.GETSTAT, devrec));
						m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.SETPRESETS, devrec));
						m_evBkgProcess.Set();
					}
				}
				else if (devrec.DeviceModule.ModuleClass == mHome.Api.EModuleClass.Thermostat 
				         && string.Compare(devrec.DProtocol, "X10PDIM") == 0 && _enableX10Ctrl)
					QueryThermostat(devrec);
			}
		}

		/// <summary>
		/// Queues UNLINK only when the controller is found and both protocols match.
		/// </summary>
		public override void DeviceRemoved(Api.DeviceBaseRecord devrec)
		{
			if (IsPlxFound() && devrec.AProtocol == _driverProt && devrec.DProtocol == _driverProt)
			{
				m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.UNLINK, devrec));
				m_evBkgProcess.Set();
			}
		}
		#endregion

		#region DataArived
		/// <summary>
		/// Each handler queues the reply before setting its event, so a woken waiter always finds
		/// the data.
		/// </summary>
		private void PlcUpldRqRespArrived(byte[] data)
		{
			_qPlcData.Enqueue(data);
			m_evWaitUpldResp.Set();
		}
		
		private void DwnldRqRespArrived(byte[] data)
		{
			_qPlcData.Enqueue(data);
			m_evWaitDnldResp.Set();
		}
		
		private void MaskRespArrived(byte[] data)
		{
			_qPlcData.Enqueue(data);
			m_evWaitMaskResp.Set();
		}

		/// <summary>
		/// Messages of any length other than 12 or 26 bytes are dropped and do not wake the waiter.
		/// </summary>
		private void AckMessageArrived(byte[] data)
		{
			if (data.Length == 12 || data.Length == 26)
			{
				_qRemoteAckData.Enqueue(data);
				m_evWaitAckMsg.Set();
			}
		}
		#endregion
		#region Outbound - PLC/Insteon Communication
		
		/// <summary>
		/// Only queues the frame and wakes the sender; it returns before the bytes are written.
		/// </summary>
		private void RawSendBuffer(byte[] outputreport)
		{
			m_outputReportQueue.Enqueue(outputreport);
			m_evTry2Snd.Set();
		}

		/// <summary>
		/// Sends the PLC frame 02 46 addrH addrL or and; for example, 0x0142 gives address bytes 01
		/// 42. It waits for a 7-byte reply for the same address and succeeds when the last byte is
		/// 0x06. PLM mode returns false without sending.
		/// </summary>
		private bool SendMaskRqWaitResp(ushort address, byte orByte, byte andByte)
		{
			if (_isPLM)
				return false;

			// The event is reset and the handler attached before sending, so a reply cannot slip
			// in before the wait starts.
			m_evWaitMaskResp.Reset();
			OnPlcMessageRespEvent += new PlcDataReceivedHandler(this.MaskRespArrived);
			try
			{
				// build mask packet
				byte[] cmdAndCRC = new byte[6];		// mask cmd has 4, crc 2
				cmdAndCRC[0] = 0x02;
				cmdAndCRC[1] = (byte) EPlcFunctions.MASK;
				cmdAndCRC[2] = Convert.ToByte((address & 0xFF00) >> 8);
				cmdAndCRC[3] = Convert.ToByte(address & 0x00FF);
				cmdAndCRC[4] = orByte;
				cmdAndCRC[5] = andByte;

				// Allows three sends after timeouts and three after NAKs, each counted down before
				// its test.
				int nRetry = NAK_RETRY_COUNT;
				int retryAttempt = NAK_RETRY_COUNT;
				while (true)
				{
					int cycles = DATARQ_RETRY_COUNT;
					_qPlcData.Clear();

					RawSendBuffer(cmdAndCRC);			// Send the Command!
					byte[] maskResp = null;
					while (maskResp == null)
					{
						m_evWaitMaskResp.WaitOne(DATARQ_RETRY_WAIT2, (_qPlcData.Count > 0));
						if (_qPlcData.Count == 0)
							break;
						byte[] resp = (byte[]) _qPlcData.Peek();
						ushort addr = (ushort) (resp[2] * 0x100 + resp[3]);
						// Up to 10 unrelated replies are discarded per send. The matching reply is
						// only peeked, so it stays queued until the next request clears the queue.
						if (resp.Length == 7 && resp[1] == (byte) EPlcFunctions.MASK && address == addr)
							maskResp = resp;
						// else some unaware response...
						else if (--cycles <= 0)
							return false;
						else
							_qPlcData.Dequeue();		// discard and retry
					}
					// no response, send again
					if (maskResp == null)
					{
						if (--retryAttempt > 0)
							continue;
						return false;
					}
					if (maskResp[maskResp.Length-1] == 0x06)	// good chk
						return true;
					// else assume NAK
					if (--nRetry <= 0)
						return false;
					_mServer.LogDebug("PowerLinc NAK received - retrying.");
					Thread.Sleep(STD_EE_WRITE_DELAY);
				}
			}
			finally
			{ OnPlcMessageRespEvent -= new PlcDataReceivedHandler(this.MaskRespArrived); }
		}

		/// <summary>
		/// Builds the frame 02 40 addrH addrL lenH lenL chkH chkL data. The checksum is computed
		/// while bytes 0, 1, 6 and 7 are still zero, and the header bytes are filled in afterwards.
		/// At most 128 data bytes are allowed. For example, the 9-byte clock write to 0x158 is a
		/// 17-byte frame.
		/// </summary>
		private bool Download2PlcWaitRespSplit(ushort toAddress, byte[] data)
		{
			if (_isPLM)
				return false;

			if (data.Length > 0x80)
				throw new ArgumentException("PowerLinc: invalid data length to download to the PLC.");

			m_evWaitDnldResp.Reset();
			OnPlcDataDnldRespEvent += new PlcDataReceivedHandler(this.DwnldRqRespArrived);
			try
			{
				byte[] downloadCmdArray = new byte[8 + data.Length];
				downloadCmdArray[2] = Convert.ToByte((toAddress & 0xFF00) >> 8);
				downloadCmdArray[3] = Convert.ToByte(toAddress & 0xFF);
				downloadCmdArray[4] = Convert.ToByte((data.Length & 0xFF00) >> 8);
				downloadCmdArray[5] = Convert.ToByte(data.Length & 0xFF);
				System.Buffer.BlockCopy(data, 0, downloadCmdArray, 8, data.Length);
				ushort twosCompChecksum = Api.SrvUtil.GetTwosComplementChecksum(downloadCmdArray);
				downloadCmdArray[6] = Convert.ToByte((twosCompChecksum & 0xFF00) >> 8);
				downloadCmdArray[7] = Convert.ToByte(twosCompChecksum & 0xFF);

				// download instr.
				downloadCmdArray[0] = 0x02;
				downloadCmdArray[1] = (byte) EPlcFunctions.DOWNLOAD;

				int nRetry = NAK_RETRY_COUNT;
				int retryAttempt = NAK_RETRY_COUNT;
				while (true)
				{
					int cycles = DATARQ_RETRY_COUNT;
					_qPlcData.Clear();
					RawSendBuffer(downloadCmdArray);
					byte[] dnldResp = null;
					while (dnldResp == null)
					{
						m_evWaitDnldResp.WaitOne(DATARQ_RETRY_WAIT2, _qPlcData.Count > 0);
						if (_qPlcData.Count == 0)
							break;
						byte[] resp = (byte[]) _qPlcData.Peek();
						ushort addr = (ushort) (resp[2] * 0x100 + resp[3]);
						int length = resp[4] * 0x100 + resp[5];
						// A reply counts only if its function, address and length all match the
						// request, for example address 01 58 with length 00 09.
						if (length == data.Length && resp[1] == (byte) EPlcFunctions.DOWNLOAD && toAddress == addr)
							dnldResp = resp;
						// else something's wrong
						else if (--cycles <= 0)
							return false;
						else
							_qPlcData.Dequeue();		// discard and retry
					}
					// no response, send again
					if (dnldResp == null)
					{
						if (--retryAttempt > 0)
							continue;
						return false;
					}
					if (dnldResp[dnldResp.Length-1] == 0x06)	// good chk
						return true;
					// else assume NAK response
					if (--nRetry <= 0)
						return false;
					_mServer.LogDebug("PowerLinc NAK received - retrying.");
					Thread.Sleep(STD_EE_WRITE_DELAY);
				}
			}
			finally
			{ OnPlcDataDnldRespEvent -= new PlcDataReceivedHandler(this.DwnldRqRespArrived); }
		}

		private bool Download2PlcWaitResp(ushort toAddress, byte[] data)
		{
			if (data.Length <= 0x80)
				return Download2PlcWaitRespSplit(toAddress, data);
			else
				throw new ArgumentException("PowerLinc: invalid data length to download to the PLC.");
		}

		/// <summary>
		/// Sends 02 fn data. The PLM echoes the frame and adds a status byte, so a match is data
		/// length + 3 long, repeats fn and the first three data bytes, and has its status at index
		/// data.Length + 2.
		/// </summary>
		private bool Download2PlmWaitResp(byte plmFn, byte[] data)
		{
			if (!_isPLM)
				return false;

			m_evWaitDnldResp.Reset();
			OnPlmRespEvent += new PlcDataReceivedHandler(this.DwnldRqRespArrived);
			try
			{
				byte[] downloadCmdArray = new byte[2 + data.Length];

				// download instr.
				downloadCmdArray[0] = 0x02;
				downloadCmdArray[1] = plmFn;
				System.Buffer.BlockCopy(data, 0, downloadCmdArray, 2, data.Length);

				int nRetry = NAK_RETRY_COUNT;
				int retryAttempt = NAK_RETRY_COUNT;
				while (true)
				{
					int cycles = DATARQ_RETRY_COUNT;
					_qPlcData.Clear();
					RawSendBuffer(downloadCmdArray);
					byte[] dnldResp = null;
					while (dnldResp == null)
					{
						m_evWaitDnldResp.WaitOne(DATARQ_RETRY_WAIT2, _qPlcData.Count > 0);
						if (_qPlcData.Count == 0)
							break;
						byte[] resp = (byte[]) _qPlcData.Peek();
						if (resp.Length - 3 == data.Length 
							&& resp[1] == plmFn
							&& resp[2] == data[0] && resp[3] == data[1] && resp[4] == data[2])
							dnldResp = resp;
						// else something's wrong
						else if (--cycles <= 0)
							return false;
						else
							_qPlcData.Dequeue();		// discard and retry
					}
					// no response, send again
					if (dnldResp == null)
					{
						if (--retryAttempt > 0)
							continue;
						return false;
					}
					// For example, a 6-byte SEND_INSTEON gives a 9-byte echo with its status at
					// index 8. The value 0x06 means accepted.
					if (dnldResp[data.Length + 2] == 0x06)	// good chk
						return true;
					// else assume NAK response
					if (--nRetry <= 0)
						return false;
					_mServer.LogDebug("PowerLinc NAK received - retrying.");
					Thread.Sleep(STD_EE_WRITE_DELAY);
				}
			}
			finally
			{ OnPlmRespEvent -= new PlcDataReceivedHandler(this.DwnldRqRespArrived); }
		}

		/// <summary>
		/// True only means the controller accepted the message, not that the device answered. In
		/// PLC mode, the six bytes are written at INST_CMD_DATAADDR and then a mask write of OR
		/// 0x12, AND 0xFF starts transmission. The send time is stamped in finally even on failure.
		/// </summary>
		private bool SendInsteonMsgWaitResp(InsteonAddress devAddress, byte cmd1, byte cmd2)
		{
			try
			{
				// The sleep is applied only when the previous send was under NEXT_CMD_DELAY ago.
				int spanval = (int) (mHome.Api.ApiUtil.MilliSecTicks - _lasMsgSentTicks);
				if (spanval < NEXT_CMD_DELAY)
					Thread.Sleep(spanval);
				
				byte[] commandArray = GetInsteonCmdArray(devAddress, cmd1, cmd2);
				// send a generic insteon pkt containing 6 bytes (3 addr + 2 bytes + 1 crc)
				if (_isPLM)
				{
					if (Download2PlmWaitResp((byte) EPlmFunctions.SEND_INSTEON, commandArray))
						return true;
				}
				else
				{
					if (Download2PlcWaitResp(INST_CMD_DATAADDR, commandArray))		// works with standard pkt
						return SendMaskRqWaitResp(INST_CMD_MASKADDR, INST_MASKVAL_OR, INST_MASKVAL_AND);
				}
			}
			finally
			{
				_lasMsgSentTicks = mHome.Api.ApiUtil.MilliSecTicks;
			}
			return false;
		}
		
		/// <summary>
		/// Same path as the overload above, but with no spacing and no timestamp.
		/// </summary>
		private bool SendInsteonMsgWaitResp(byte[] msg)
		{
			if (_isPLM)
			{
				if (Download2PlmWaitResp((byte) EPlmFunctions.SEND_INSTEON, msg))
					return true;
			}
			else
			{
				if (Download2PlcWaitResp(INST_CMD_DATAADDR, msg))				// works with standard pkt
					return SendMaskRqWaitResp(INST_CMD_MASKADDR, INST_MASKVAL_OR, INST_MASKVAL_AND);
			}
			return false;
		}

		/// <summary>
		/// Layout: bytes 0 to 2 are the target address (high, middle, low), byte 3 is DIRECT_MSG,
		/// and bytes 4 and 5 are cmd1 and cmd2.
		/// </summary>
		private byte[] GetInsteonCmdArray(InsteonAddress devAddress, byte cmd1, byte cmd2)
		{
			byte[] commandArray = new byte[6];
			commandArray[0]   = devAddress.IdH;
			commandArray[1]   = devAddress.IdM;
			commandArray[2]   = devAddress.IdL;
			commandArray[3]   = DIRECT_MSG;
			commandArray[4]   = cmd1;
			commandArray[5]   = cmd2;
			return commandArray;
		}

		/// <summary>
		/// The ack queue is cleared and the event reset before subscribing, so only acks that
		/// arrive after this send count. Success means the controller accepted the message and at
		/// least one ack arrived within ACK_EVENT_SLEEP. The ack is left queued.
		/// </summary>
		private bool SendInsteonMsgWaitAck(byte[] commandArray)
		{
			_qRemoteAckData.Clear();
			m_evWaitAckMsg.Reset();
			OnRemoteDevAck += new PlcDataReceivedHandler(this.AckMessageArrived);
			try
			{
				if (SendInsteonMsgWaitResp(commandArray))
				{
					m_evWaitAckMsg.WaitOne(ACK_EVENT_SLEEP, _qRemoteAckData.Count > 0);
					if (_qRemoteAckData.Count > 0)
						return true;
				}
			}
			finally
			{ OnRemoteDevAck -= new PlcDataReceivedHandler(this.AckMessageArrived); }
			return false;
		}

		private bool SendInsteonMsgWaitAck(InsteonAddress devAddress, byte cmd1, byte cmd2)
		{
			return SendInsteonMsgWaitAck(GetInsteonCmdArray(devAddress, cmd1, cmd2));
		}
		
		/// <summary>
		/// Dequeues the first ack and accepts it only if it is 12 or 26 bytes, comes from
		/// thisDevice, has flag bit 0x20 set, and echoes cmd1 at index 10. STATUS_RQ accepts any
		/// cmd1. On failure, dataFromRemote is null.
		/// </summary>
		private bool SendInsteonMsgWaitAck(InsteonAddress thisDevice, byte cmd1, byte cmd2, out byte[] dataFromRemote)
		{
			bool bSent = SendInsteonMsgWaitAck(thisDevice, cmd1, cmd2);
			if (bSent)
			{
				dataFromRemote = (byte[]) _qRemoteAckData.Dequeue();
				if (dataFromRemote.Length == 12 || dataFromRemote.Length == 26)	// accept extended responses too
				{
					// if the device who sent it is the same that this PLC was sending to
					InsteonAddress srcAddr = new InsteonAddress(dataFromRemote[3], dataFromRemote[4], dataFromRemote[5]);
					if (srcAddr.Equals(thisDevice) && (dataFromRemote[9] & 0x20) != 0 )	// some flags must be on
					{
						// either the caller want to take anything as valid response or its cmd is being acknowledged
						if (dataFromRemote[DATARQ_RETRY_COUNT] == cmd1 || cmd1 == (byte) EInsteonCmds.STATUS_RQ)
							return true;
					}
				}
			}
			dataFromRemote = null;
			return false;
		}

		private bool PingDevice(InsteonAddress devAddress)
		{
			return SendInsteonMsgWaitAck(devAddress, (byte) EInsteonCmds.PING, (byte) 0);
		}
		
		/// <summary>
		/// Sends 02 42 addrH addrL lenH lenL and waits for a reply of 9 + length bytes for the same
		/// address, ending in 0x06. The reply is peeked, not dequeued, so the caller removes it
		/// from _qPlcData.
		/// </summary>
		private bool PlcRqForUpload(ushort toAddress, ushort length2Upld)
		{
			byte[] cmdAndCRC = new byte[6];
			cmdAndCRC[0] = 0x02;
			cmdAndCRC[1] = (byte) EPlcFunctions.UPLOAD;
			cmdAndCRC[2] = Convert.ToByte((toAddress & 0xFF00) >> 8);
			cmdAndCRC[3] = Convert.ToByte(toAddress & 0xFF);
			cmdAndCRC[4] = Convert.ToByte((length2Upld & 0xFF00) >> 8);
			cmdAndCRC[5] = Convert.ToByte(length2Upld & 0xFF);
			if (_debugLevel >= DBG_LVL_LO)
				_mServer.LogDebug("Requesting data @ address 0x" + toAddress.ToString("X"));
			
			m_evWaitUpldResp.Reset();
			OnPlcDataUpldRespEvent += new PlcDataReceivedHandler(this.PlcUpldRqRespArrived);
			try
			{
				int nRetry = NAK_RETRY_COUNT;
				int retryAttempt = NAK_RETRY_COUNT;
				while (true)
				{
					int cycles = DATARQ_RETRY_COUNT;
					_qPlcData.Clear();
					RawSendBuffer(cmdAndCRC);
					byte[] upldResp = null;
					while (upldResp == null)
					{
						m_evWaitUpldResp.WaitOne(DATARQ_RETRY_WAIT3, _qPlcData.Count > 0);
						if (_qPlcData.Count == 0)
							break;
						byte[] resp = (byte[]) _qPlcData.Peek();
						ushort addr = (ushort) (resp[2] * 0x100 + resp[3]);
						// For example, an 8-byte request expects 17 bytes, as GetLengthFromCommand
						// computes for function 0x42.
						if (resp.Length == 9 + length2Upld && resp[1] == (byte) EPlcFunctions.UPLOAD && toAddress == addr)
							upldResp = resp;
						else if (--cycles <= 0)	// likely this is an asynch answer to this request
							return false;
						else
							_qPlcData.Dequeue();		// discard
					}
					// event wait timed out without getting the right signal, send again
					if (upldResp == null)
					{
						if (--retryAttempt > 0)
							continue;
						return false;
					}
					if (upldResp[upldResp.Length-1] == 0x06)	// good chk
						return true;
					// else assume NAK response
					if (--nRetry <= 0)
						return false;
					if (_debugLevel >= 4)
						_mServer.LogDebug("PowerLinc NAK received - retrying.");
					Thread.Sleep(STD_EE_WRITE_DELAY);
				}
			}
			finally
			{ OnPlcDataUpldRespEvent -= new PlcDataReceivedHandler(this.PlcUpldRqRespArrived); }
		}
		#endregion
		
		/// <summary>
		/// When not detected, retries detection and restarts startup. The result is whatever flag
		/// CheckDeviceFound just set, even though the worker threads start later.
		/// </summary>
		private bool IsPlxFound()
		{
			if (!m_myPlxDetected)
			{
				if (CheckDeviceFound())
					InternalInit();
				else
				{
					_mServer.LogError("INSTEON PowerLinc adapter not detected - can't perform the action.");
					return false;
				}
			}
			return m_myPlxDetected;
		}
		#region Command sending
        /// <summary>
        /// The work is only queued. The "INSTEON" case returns false even when queued. X10
        /// protocols return the detection flag when X10 control is on, and false otherwise.
        /// </summary>
        public override bool SendAction(Api.DeviceBaseRecord devrec, string cmd, int repeatCount, object reserved)
        {
			if (!IsPlxFound())
				return false;

			// other modems rely on insteon addresses only but PLC allows to use X10 unit addr into its database and transmit it
			// do not (should not) transmit insteon rqs to X10 devices
			switch (devrec.DProtocol.ToUpper())
			{
				case "INSTEON":
					m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.INSTEONMSG, devrec, cmd));
					m_evBkgProcess.Set();
					return false;
				
				case "X10":
				case "X10PDIM":
				case "X10EXT":
					if (_enableX10Ctrl)
					{
						m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.X10MSG, devrec, cmd));
						m_evBkgProcess.Set();
						return m_myPlxDetected;
					}
					return false;

				default:
					_mServer.LogError("PowerLinc: unknown protocol " + devrec.DProtocol);
					break;
			}
			return false;
		}
		#endregion
		
		/// <summary>
		/// Queues thermostat set-up only while X10 control is enabled.
		/// </summary>
		public override void InitThermostat(Api.DeviceBaseRecord devrec)
		{
			if (_enableX10Ctrl)
			{
				m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.INITX10THERMO, devrec));
				m_evBkgProcess.Set();
			}
		}

		public override void QueryThermostat(Api.DeviceBaseRecord devrec)
		{
			if (_enableX10Ctrl)
			{
				m_commandsQueue.Enqueue(new QueuedCommand(EQuCmdType.QRYX10THERMO, devrec));
				m_evBkgProcess.Set();
			}
		}

		/// <summary>
		/// Only sprinkler modules of this protocol get a dedicated record; any other module returns
		/// null.
		/// </summary>
		public override Api.DeviceBaseRecord CreateDeviceForModule(Api.IKnownModule devModule)
		{
			if (devModule.ModuleProtocol == _driverProt && devModule.ModuleClass == mHome.Api.EModuleClass.Sprinkler)
				return new EZRainDevice();
			return null;
		}

		#region command queue items
		/// <summary>
		/// One unit of background work. _mngr is static, so SetManager must run before any command
		/// executes.
		/// </summary>
		private class QueuedCommand
		{
			private static Insteon2414Manager _mngr;
			/// <summary>
			/// The address is captured at submit time, so LINK and UNLINK use it even if the
			/// record's address later changes.
			/// </summary>
			private string _addressAtSubmit;
			
			private EQuCmdType _cmdType;
			private Api.DeviceBaseRecord _devrec;
			private string _cmdStr;

			public static void SetManager(Insteon2414Manager mngr)
			{
				_mngr = mngr;
			}
			
			public QueuedCommand(EQuCmdType cmdType)
				: this(cmdType, null, string.Empty){}
			public QueuedCommand(EQuCmdType cmdType, Api.DeviceBaseRecord devrec)
				: this(cmdType, devrec, string.Empty) {}
			public QueuedCommand(EQuCmdType cmdType, Api.DeviceBaseRecord devrec, string cmdStr)
				: this(cmdType, devrec, false)
			{
				_cmdStr = cmdStr.ToUpper();
			}
			/// <summary>
			/// The triggerOnResp flag is not stored. Commands built through this constructor alone
			/// leave _cmdStr unset.
			/// </summary>
			public QueuedCommand(EQuCmdType cmdType, Api.DeviceBaseRecord devrec, bool triggerOnResp)
			{
				_cmdType = cmdType;
				if (devrec != null)
				{
					_devrec = devrec;
					_addressAtSubmit = _devrec.Address;
				}
				// else assume it must be passed as argument and check on execution
			}
			
			/// <summary>
			/// Does nothing once the server stops running. Every command is followed by a
			/// NEXT_CMD_DELAY pause, and exceptions are logged.
			/// </summary>
			public void Execute()
			{
				if (!_mServer.IsRunning)
					return;

				try
				{
					switch(_cmdType)
					{
						case EQuCmdType.PING:
							_mngr.PingDevice(new InsteonAddress(_devrec.Address));
							break;
						
						case EQuCmdType.INSTEONMSG:
						case EQuCmdType.INSTGRPMSG:
							// actual bulk of the whole thing
							// dealing with sprinkler controller ?
							if (_devrec.DeviceModule.ModuleClass == mHome.Api.EModuleClass.Sprinkler)
							{
								if (!((EZRainDevice) _devrec).ProcessEZRainCommand(_cmdStr))
									_mServer.LogError("PowerLinc - invalid sprinkler command: " + _cmdStr);
							}
							else
								SendInsteonCommand();
							break;
						
						case EQuCmdType.X10MSG:
							SendX10Command();
							break;
						
						case EQuCmdType.GETSTAT:
							// only sprinkler devices may be instructed to do this
							if (_devrec is EZRainDevice)
							{
								((EZRainDevice) _devrec).Initialize();
								((EZRainDevice) _devrec).QueryStatus();
							}
							else
							{
								byte[] dataFromRemote;
								// cmd2 of the status ack is scaled from 0 to 255 into 0 to 100, so
								// 0xFF gives 100 and 0x40 gives 25.
								if (_mngr.SendInsteonMsgWaitAck(new InsteonAddress(_devrec.Address), (byte) EInsteonCmds.STATUS_RQ, (byte) 0, out dataFromRemote))
									// OB Station level is always 1 - 100
									_devrec.Level = (int) Math.Round(dataFromRemote[11] * 100.0 / 255.0);
							}
							break;

						case EQuCmdType.GETPRESETS:
						case EQuCmdType.SETPRESETS:
							_mngr.QueryRemoteDbVals(_devrec, _cmdType == EQuCmdType.GETPRESETS);
							break;
						
						// Linking works on the controller first and the device second; UNLINK
						// below runs them in the opposite order.
						case EQuCmdType.LINK:
							_mngr.DoInPlxLinking(_addressAtSubmit, true);
							_mngr.DoInDeviceLinking(_addressAtSubmit, true);
							break;
						
						case EQuCmdType.UNLINK:
							_mngr.DoInDeviceLinking(_addressAtSubmit, false);
							_mngr.DoInPlxLinking(_addressAtSubmit, false);
							break;
						
						case EQuCmdType.GETVER:
							SendGetVersion();
							break;
						
						case EQuCmdType.SETCLOCK:
							SetPowerLincClock();
							break;
						
						// Writes OR 0xFF, AND 0 at INST_EV_MASKADDR. In PLM mode,
						// SendMaskRqWaitResp returns false without sending.
						case EQuCmdType.INITPLX:
							_mngr.SendMaskRqWaitResp(INST_EV_MASKADDR, 0xFF, (byte) 0);	// listen to events
							break;

						case EQuCmdType.INITX10THERMO:
							InitThermostat();
							break;

						case EQuCmdType.QRYX10THERMO:
							QueryThermostat();
							break;
						
						case EQuCmdType.ENTER_ENROLL:
						case EQuCmdType.ENTER_UNENROLL:
						case EQuCmdType.QUIT_ROLLMENT:
						    _mngr.SendLinkingCommand(_cmdType);
						    break;

					}
					Thread.Sleep(NEXT_CMD_DELAY);
				}
				catch (Exception x)
				{ _mServer.LogException(x); }
			}
			
			/// <summary>
			/// _isPLM is set true and then flipped at the top of each try, so the tries alternate
			/// PLC 02 48, PLM 02 60, PLC, and so on, for up to 10 tries. Whichever mode is current
			/// when _plxVersion becomes nonzero is kept. That value also decides detection.
			/// </summary>
			private void SendGetVersion()
			{
				int retrycount = DATARQ_RETRY_COUNT;
				// guess it's a PLM
				_isPLM = true;
				byte[] plmRqCmd = new byte[2];
				plmRqCmd[0]	= 0x02;
				do
				{
					// Each try switches between PLC and PLM mode before choosing the id, so both
					// version requests are tried in turn.
					_hwDriver.IsPLM = _isPLM = !_isPLM;
					// The receive buffer is emptied so that leftover bytes from the other mode's
					// attempt cannot be mistaken for the reply.
					plmRqCmd[1] = _isPLM ? (byte) EPlmFunctions.GET_VERSION : (byte) EPlcFunctions.GET_VERSION;
					_mngr.RemoveFromMsgArray(_mngr.m_msgBufCount);
					// send a message
					_mngr.RawSendBuffer(plmRqCmd);
					
					// wait until it gets sent
					do { Thread.Sleep(REMOTE_RQ_DELAY); }
					while (Insteon2414Manager.m_outputReportQueue.Count > 0);

					// wait for answer if device online
					int timeout = _isSerial ? SERIAL_TIMEOUT * plmRqCmd.Length : SERIAL_TIMEOUT;
					// Waits 2000 ms on serial ports (1000 ms per request byte) and 1000 ms on USB,
					// polling every 210 ms.
					do
					{
						Thread.Sleep(REMOTE_RQ_DELAY);
						timeout -= REMOTE_RQ_DELAY;
					}
					while (timeout > 0 && Insteon2414Manager._plxVersion == 0);
				}
				while(--retrycount > 0 && Insteon2414Manager._plxVersion == 0);	// wait until received or count is = 0
				Insteon2414Manager.m_myPlxDetected = !(Insteon2414Manager._plxVersion == 0);
			}
			
			/// <summary>
			/// PLC only. Writes nine bytes at controller address 0x158: minutes since midnight as
			/// two bytes, year % 100, month, day, a day-of-week bit, hour, minute and second.
			/// </summary>
			private void SetPowerLincClock()
			{
				if (_isPLM)
					return;

				DateTime nowStamp = DateTime.Now;
				DateTime midNight = new DateTime(nowStamp.Year, nowStamp.Month, nowStamp.Day, 0, 0, 0, 0);
				TimeSpan span = nowStamp - midNight;
				// For example, 14:35 gives 875 = 0x036B, written as bytes 03 6B.
				int totMins = span.Hours * 60 + span.Minutes;
				// Monday maps to bit 0 and Sunday to bit 6, so Wednesday gives 1 << 2 = 0x04.
				int dow = (nowStamp.DayOfWeek == DayOfWeek.Sunday) ? 6 : (int) nowStamp.DayOfWeek - 1;
				byte[] timeData = new byte[9];
				timeData[0] = Convert.ToByte((totMins & 0xFF00) >> 8);
				timeData[1] = Convert.ToByte(totMins & 0xFF);
				timeData[2] = Convert.ToByte(nowStamp.Year % 100);
				timeData[3] = Convert.ToByte(nowStamp.Month);
				timeData[4] = Convert.ToByte(nowStamp.Day);
				timeData[5] = Convert.ToByte((1 << dow));
				timeData[6] = Convert.ToByte(nowStamp.Hour);
				timeData[7] = Convert.ToByte(nowStamp.Minute);
				timeData[8] = Convert.ToByte(nowStamp.Second);
				_mngr.Download2PlcWaitResp(0x158, timeData);
			}
			
			private void SendInsteonCommand()
			{
				byte[] cmdArray = new byte[6];
				// Group sends use a zero address and flags 0xCF. ON puts 0x11 with cmd2 0xFF, OFF
				// puts 0x13 with cmd2 0, and any other word is logged and dropped.
				if (_cmdType == EQuCmdType.INSTGRPMSG)
				{
					cmdArray[0] = 0;
					cmdArray[1] = 0;
					cmdArray[2] = 0;
					cmdArray[3] = (byte) (GROUP_BROADCAST | DIRECT_MSG);
					switch(_cmdStr)
					{
						case "ON":
							cmdArray[4] = 0x11;
							cmdArray[5] = 0xff;
							break;
						case "OFF":
							cmdArray[4] = 0x13;
							break;
						default:
							_mServer.LogError("PowerLinc - invalid group command: " + _cmdStr);
							return;
					}
				}
				else
				{
					InsteonAddress devAddress = new InsteonAddress(_devrec.Address);
					cmdArray[0]   = devAddress.IdH;
					cmdArray[1]   = devAddress.IdM;
					cmdArray[2]   = devAddress.IdL;
					cmdArray[3]   = DIRECT_MSG;
					
					int onLevel = 0;
					int dimDelta = -1;
					// "ON 40" is split into ON with an explicit level of 40. A level outside 0 to
					// 100, or one that does not parse, falls back to GetNextOnLevel.
					if (_cmdStr.StartsWith("ON "))
					{
						string[] assigned = _cmdStr.Split(' ');
						try
						{
							_cmdStr = assigned[0];
							dimDelta = int.Parse(assigned[1]);
						}
						catch {}
					}

					switch(_cmdStr)
					{
						case "ON":		// special case for Dimmers: if not specified, full on
							cmdArray[4] = (byte) EInsteonCmds.TURN_ON;
							if (dimDelta >= 0 && dimDelta <= 100)
								onLevel = dimDelta;
							else
								onLevel = _devrec.GetNextOnLevel();
							break;
							
						case "FAST ON":
							cmdArray[4] = (byte) EInsteonCmds.FAST_ON;
							cmdArray[5] = 0xff;
							break;
						
						case "OFF":		// special case for Dimmers: if not specified, full off
							cmdArray[4] = (byte) EInsteonCmds.TURN_OFF;
							break;
						
						case "FAST OFF":
							cmdArray[4] = (byte) EInsteonCmds.FAST_OFF;
							break;
						
						case "DIM":
							cmdArray[4] = (byte) EInsteonCmds.TURN_ON;
							onLevel = _devrec.Level - _devrec.DimValue;
							break;
						
						case "BRIGHT":
							cmdArray[4] = (byte) EInsteonCmds.TURN_ON;
							if (_devrec.Level < 0)	// ScaleRange indeterminate - let PLC use computed
								_devrec.Level = 0;
							onLevel = _devrec.Level + _devrec.DimValue;
							break;
						
						case "PING":
							cmdArray[4] = (byte) EInsteonCmds.PING;
							break;
						
						default:
							_mServer.LogError("PowerLinc - invalid direct command: " + _cmdStr);
							return;
					}

					// The target level 0 to 100 is scaled to cmd2. For example, 40 gives
					// round(102) = 0x66, and DIM at Level 60 with DimValue 20 also gives 40.
					// Results of 0 or below leave cmd2 at 0.
					if (onLevel > 0)
					{
						// in PLC ON cmd (and all else) cmd[5] holds the level val (multiplied by 255)
						// wanted on-level is always scaled 0 - 100
						onLevel = (int) Math.Round(onLevel * 255.0 / 100.0);
						if (onLevel < 0)
							onLevel = 0;
						else if (onLevel > 0x0ff)
							onLevel = 0x0ff;
						cmdArray[5] = Convert.ToByte(onLevel);
					}
				}
				
				if (_mngr._debugLevel >= DBG_LVL_THREAD)
					_mServer.LogDebug(string.Format("PowerLinc executing INSTEON command: {0} {1}", _devrec.Address, _cmdStr));
				// The send result is not checked, and the device level is not updated here.
				_mngr.SendInsteonMsgWaitResp(cmdArray);
			}

			/// <summary>
			/// BRIGHT and DIM go out as a single extended command only in PLC mode with X10EXT
			/// support on an X10EXT device. A device at Level -1 gets ON instead. Otherwise the
			/// code repeats steps of 6, round(16 * DimValue / 100) times; for example, DimValue 25
			/// gives 4 sends.
			/// </summary>
			private void SendX10Command()
			{
				if (!_enableX10Ctrl)
					return;
				
				if (_mngr._debugLevel >= DBG_LVL_THREAD)
					_mServer.LogDebug(string.Format("PowerLinc executing X10 command: {0} {1}", _devrec.Address, _cmdStr));

				switch (_cmdStr)
				{
					case "BRIGHT":
						// Extended X10 has no such commands but x10 normal can do dim/brighten
						if (!_isPLM && _bX10ExtSupported && string.Compare(_devrec.DProtocol, "X10EXT") == 0)
						{
							SendX10Action("BRIGHT", _devrec.DimValue);	// kindly send it over
							return;
						}
						if (_devrec.Level == -1)
						{
							SendX10Action("ON", 0);
							return;
						}
						
						// From the second step on, brightening stops early once Level reaches 99,
						// and dimming stops once Level is 1 or below.
						int nbroundtrips = (int) Math.Round(DIM_FULL_STEPS * _devrec.DimValue / 100.0);
						const int X10_DIMSTEP = 6;
						bool bExpiring = true;
						int retryCount = 0;
						while (true)
						{
							if (retryCount >= nbroundtrips)
								break;
							if (!bExpiring && _devrec.Level >= 99)
								break;
							SendX10Action("BRIGHT", X10_DIMSTEP);
							bExpiring = false;
							retryCount++;
						}
						return;

					case "DIM":
						if (!_isPLM && _bX10ExtSupported && string.Compare(_devrec.DProtocol, "X10EXT") == 0)
						{
							SendX10Action("DIM", _devrec.DimValue);	// kindly send it over
							return;
						}
						if (_devrec.Level == -1)
						{
							SendX10Action("ON", 0);
							return;
						}
						nbroundtrips = (int) Math.Round(DIM_FULL_STEPS * _devrec.DimValue / 100.0);
						bExpiring = true;
						retryCount = 0;
						while (true)
						{
							if (retryCount >= nbroundtrips)
								break;
							if (!bExpiring && _devrec.Level <= 1)
								break;
							SendX10Action("DIM", X10_DIMSTEP);
							bExpiring = false;
							retryCount++;
						}
						return;
						
					default:			// one time over the wires
						SendX10Action(_cmdStr, 0);		// Send commands
						break;
				}
			}
			
			/// <summary>
			/// Thermostats translate the command first, and an empty translation sends nothing. A
			/// parse result of 0xFFFF means the command could not be parsed, so nothing is sent.
			/// Otherwise the thread waits out the X10 spacing before sending.
			/// </summary>
			private void SendX10Action(string origCmd, int dimDelta)
			{
				if (!_enableX10Ctrl)
					return;
				
				string addrAndCmd;
				X10CommandStruct x10Cmd = new X10CommandStruct();
				if (_devrec.DeviceModule.ModuleClass == mHome.Api.EModuleClass.Thermostat)
				{
					addrAndCmd = X10Module.TranslateToThermoCommand(_devrec, origCmd);
					if (addrAndCmd.Length == 0)
						return;
				}
				else
					addrAndCmd = string.Format("{0} {1} {2}", _devrec.Address, origCmd, dimDelta);
				if (0xFFFF == X10Controller.ParseX10Command(_devrec, addrAndCmd, ref x10Cmd, !_isPLM && _bX10ExtSupported))
					return;
				
				// force delay before sending X10 command
				_mngr.AddCommandDelay(m_lastX10SentTicks, m_x10MinDelay);
				if (_mngr._debugLevel >= 8)
					_mServer.LogDebug("PowerLinc sending X10 command: " + addrAndCmd);
				
				bool bDloadAddress = false;
				bool bDloadData    = false;

				// PLM mode sends two SEND_X10 frames: the address byte with flag 0x00, then the
				// function byte with flag 0x80. The function is sent only if the address was
				// accepted.
				if (_isPLM)
				{
					byte[] cmdBuf = new byte[2];
					cmdBuf[0] = Cm11aController.GetTheAddress(x10Cmd);
					cmdBuf[1] = 0x00;		// BIT ENABLE
					if (_mngr.Download2PlmWaitResp((byte) EPlmFunctions.SEND_X10, cmdBuf))
					{
						bDloadAddress = true;
						cmdBuf[0] = Cm11aController.GetTheFunction(x10Cmd);		// function
						cmdBuf[1] = 0x80;		// BIT ENABLE
						if (_mngr.Download2PlmWaitResp((byte) EPlmFunctions.SEND_X10, cmdBuf))
							bDloadData = true;
					}
				}
				else
				{
					byte[] cmdBuf = new byte[1];
					// In PLC mode, each byte of an extended sequence is written from index 1 on.
					// The first two are masked with OR 0xA0 and the rest with OR 0xA8. The first
					// failed write or mask stops the sequence.
					if (x10Cmd.IsExtCode)
					{
						// get first done
						byte[] cmdX10Seq = Cm11aController.GetCommandArray(x10Cmd);

						if (_mngr._debugLevel >= DBG_LVL_HI)
							_mServer.LogDebug("PowerLinc sending extended X10: " + Api.SrvUtil.ConvertByteArrayToString(cmdX10Seq));
						bool bAddressNext = true;
						for (int idx = 1; idx < cmdX10Seq.Length; idx++)
						{
							cmdBuf[0] = cmdX10Seq[idx];
							bAddressNext = idx <= 2;
							bDloadAddress = bDloadData = false;
							if (!_mngr.Download2PlcWaitResp(X10_CMD_DATAADDR, cmdBuf))
								break;
							bDloadAddress = true;
							if (!_mngr.SendMaskRqWaitResp(X10_CMD_MASKADDR, (byte) (bAddressNext ? 0xa0 : 0xa8), 0xff))
								break;
							// else ok!
							bDloadData = true;
						}
					}
					else
					{
						// process normal addresses and commands
						cmdBuf[0] = Cm11aController.GetTheAddress(x10Cmd);
						// A normal PLC send writes the address and then masks OR 0x80, AND 0xF7.
						// It then writes the function and masks OR 0x88, AND 0xFF, and the
						// function goes out only if the address step succeeded.
						if (_mngr.Download2PlcWaitResp(X10_CMD_DATAADDR, cmdBuf))
							if (_mngr.SendMaskRqWaitResp(X10_CMD_MASKADDR, 0x80, 0xf7))
							{
								bDloadAddress = true;
								// transmit N or F command
								cmdBuf[0] = Cm11aController.GetTheFunction(x10Cmd);
								if (_mngr.Download2PlcWaitResp(X10_CMD_DATAADDR, cmdBuf))
									if (_mngr.SendMaskRqWaitResp(X10_CMD_MASKADDR, 0x88, 0xff))
									{
										bDloadData = true;	// no echo - send response back
									}
							}
					}
				}
				// download + mask writing to these addresses worked
				if (bDloadAddress)
				{
					// Only a complete send to a non-thermostat passes the address and command to
					// X10Module.
					if (bDloadData && _devrec.DeviceModule.ModuleClass != mHome.Api.EModuleClass.Thermostat)
					{
						// split returns at least 1 string
						string[] addrCmdAndDelta = addrAndCmd.Split(" ".ToCharArray(), 2);
						X10Module.AcceptX10Address(addrCmdAndDelta[0]);
						X10Module.AcceptX10Command(addrCmdAndDelta[1], dimDelta);
					}
					
					// The next X10 send waits 650 ms, or _x10ThermoRqWait (default 6500 ms) after
					// a thermostat GET command.
					m_lastX10SentTicks = mHome.Api.ApiUtil.MilliSecTicks;
					// after done transmitting X10 command send a get rq for thermostat modules
					if (_devrec.DeviceModule.ModuleClass == mHome.Api.EModuleClass.Thermostat && origCmd.StartsWith("GET"))
						m_x10MinDelay = _x10ThermoRqWait;
					else
						m_x10MinDelay = 650;
				}
			}
			
			/// <summary>
			/// Acts only on devices assigned to this plugin by name, and only while X10 control is
			/// enabled.
			/// </summary>
			private void InitThermostat()
			{
				if (!_enableX10Ctrl || _devrec.Adapter != _mngr.PluginName)
					return;
				// perform X10 thermostat initialization by doing the set commands persistent
				X10Module.QueryX10Thermostat(_mngr, _devrec, X10Module.ThermostatInitCommands(_devrec), _mngr._debugLevel);
			}
			
			private void QueryThermostat()
			{
				if (!_enableX10Ctrl || _devrec.Adapter != _mngr.PluginName)
					return;
				X10Module.QueryX10Thermostat(_mngr, _devrec, X10Module.ThermostatQueryCommands(_devrec), _mngr._debugLevel);
			}
		}
		#endregion

		/// <summary>
		/// Background job types dispatched by QueuedCommand.Execute. GETPRESETS and SETPRESETS
		/// share one handler. ENTER_ENROLL, ENTER_UNENROLL and QUIT_ROLLMENT all go to
		/// SendLinkingCommand.
		/// </summary>
		private enum EQuCmdType
		{
			LINK				= 0,
			UNLINK				= 1,
			GETSTAT				= 2,
			GETPRESETS			= 3,		// Setpresets and Getpresets call same function with diff. bool par
			SETPRESETS			= 4,
			INSTEONMSG			= 5,
			X10MSG				= 6,
			INITX10THERMO       = 7,
			QRYX10THERMO		= 8,
			GETVER				= 9,
			SETCLOCK			= 10,
			PING				= 11,
			INSTGRPMSG			= 12,
            ENTER_ENROLL        = 13,
            ENTER_UNENROLL      = 14,
            QUIT_ROLLMENT       = 15,
            INITPLX             = 16,
		};
	}
}
