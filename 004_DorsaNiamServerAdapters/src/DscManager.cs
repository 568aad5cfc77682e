/*
 * Connects the server to a security panel over a serial port, or over a socket path inside the
 * nested driver, and keeps tables of 8 partitions and 128 zones that are pushed to alarm devices.
 * InternalStartup creates the response event and the nested HardwareDrvr, subscribes
 * MessageArrived and runs InternalInit. InternalInit polls the panel; on success it builds the
 * tables, sets the panel clock and sends setup requests and a status request. Outgoing requests
 * are framed by HardwareMessage as a three-digit code, data, hex checksum and CR LF, and
 * WriteToDevice blocks on _evRespRcvd until MessageArrived sees a CMD_ACK line. Incoming lines are
 * split at LF, posted in order to MessageArrived, checksum-checked and applied to the tables,
 * which are then handed to every matching IAlarmDevice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO.Ports;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.CommLib;

namespace DorsaNia.mServer.Adapters
{

	/// <summary>
	/// _deviceFound gates every use of the driver and tables from outside. The tables are null
	/// until a poll has succeeded, so each public entry point checks _deviceFound first.
	/// </summary>
	public sealed class DscManager : AbstractAdapterDriver
	{
		public override string PluginName { get { return _driverName; } }
		public override Version PluginVersion { get { return _version; } }

		/// <summary>
		/// Hands the current tables to the device only after a successful init; otherwise the
		/// device's status is left as it was.
		/// </summary>
		public override void QueryDevice(AbstractDevice devrec)
		{
			if (_deviceFound && _commDrv != null && devrec is IAlarmDevice)
				((IAlarmDevice)devrec).PrepStatus(_partitions, _zones);
		}

		#region Private/Protected Methods	
		protected override void InternalSetParams()
		{
			// The 1700 ms default is also read by CommSettings and WriteToDevice, and
			// InitTheSystem raises it by 100 ms after each failed serial poll.
			_iRespTimeout = GetParamInt("ResponseTimeout", SERIAL_TIMEOUT);
		}

		protected override void InternalShutdown()
		{
			// Cleared first so QueryDevice, MidnightEvent and SendCommand stop using the driver
			// and tables being torn down.
			_deviceFound = false;
			if (_commDrv != null)
			{
				// Detaching before Dispose stops new lines from being posted to MessageArrived.
				_commDrv.OnAsynchMessageReceived -= new AsynchMsgDelegate(MessageArrived);
				_commDrv.Dispose();
				_commDrv = null;
			}
			// InternalStartup recreates the event; the tables come back only through
			// CreatePartitionsAndZones after a successful poll.
			SrvUtil.DisposeWaitHandle(ref _evRespRcvd);
			_partitions = null;
			_zones = null;
		}

		protected override void InternalStartup()
		{
			// The event must exist before any write, since WriteToDevice waits on it for the
			// acknowledgement.
			_evRespRcvd = new System.Threading.AutoResetEvent(false);
			// The constructor throws AuServerException when COMPort or BAUD is missing, so no
			// handler is attached and init never runs.
			_commDrv = new HardwareDrvr(this);
			// Subscribed before InternalInit so the poll's CMD_ACK reaches MessageArrived and sets
			// the event the poll waits on.
			_commDrv.OnAsynchMessageReceived += new AsynchMsgDelegate(MessageArrived);
			InternalInit();
		}

		private void InternalInit()
		{
			// Serializes init attempts made at startup, from SendCommand and from the retry
			// MessageArrived queues on a bad line.
			lock (_syncLock)
			{
				if (_commDrv == null)
					throw new System.ApplicationException("Must set a device first.");

				State = EAdapterState.Initializing;
				// For serial, IsAvailable means the port reports Available; for the socket path it
				// means a TcpClient is present.
				if (_commDrv.IsOnline || _commDrv.IsAvailable)
				{
					try
					{
						InitTheSystem();
						// InitTheSystem returns early without setting _deviceFound when every poll
						// fails, which lands here as Offline.
						State = _deviceFound ? EAdapterState.Initialized : EAdapterState.Offline;
					}
					catch (Exception e)
					{
						// With no server instance the exception is dropped and State stays
						// Initializing.
						if (SrvUtil.mServer != null)
						{
							SrvUtil.mServer.LogException($"{_driverName} Initialization Error!", e);
							State = EAdapterState.Offline;
						}
					}
				}
				else
				{
					_commDrv.ReportUnavailable();
					State = EAdapterState.Offline;
				}
			}
		}

		/// <summary>
		/// Re-syncs the panel clock and resends the setup requests and status request once a day;
		/// skipped until a poll has succeeded.
		/// </summary>
		public override void MidnightEvent()
		{
			if (_deviceFound && _commDrv != null)
			{
				SetSystemClock();
				GetSystemData();
			}
		}

		private void InitTheSystem()
		{
			_bShowOpenMessage = true;
			// Serial gets three polls, other links one. With retry 3 the loop runs with retry 2,
			// 1, 0 after the decrement; a failure at 0 logs and returns. Serial polls therefore
			// wait 1700, 1800 and 1900 ms.
			int retry = (_commDrv.IsSerial) ? 3 : 1;
			while (retry-- > 0)
			{
				if (PollDSC())
					break;

				else if (retry == 0)
				{
					SrvUtil.mServer.LogError($"{_driverName}: error communicating with the system!");
					return;
				}

				// The port is closed after a failed attempt so the next WriteToDevice reopens it
				// with the longer read timeout.
				_iRespTimeout += SERIAL_XM_MSEC_ADD;
				if (_commDrv != null)
					_commDrv.Close();
			}
			// Reached only through the break on a successful poll.
			_deviceFound = true;
			// Rebuilt on every successful init, so earlier status is dropped until the panel
			// reports again.
			CreatePartitionsAndZones();
			SetSystemClock();
			GetSystemData();
		}

		private void CreatePartitionsAndZones()
		{
			_partitions = new SPartitionInfo[TOTAL_PARTITIONS];
			_zones = new SZoneInfo[TOTAL_ZONES];

			for (int i = 0; i < TOTAL_PARTITIONS; i++)
			{
				// Every field starts as the code of '!' cast to its enum and keeps it until a
				// panel message writes that field.
				_partitions[i].armLogicalStatus = (EArmingStatus)((int)'!');
				_partitions[i].armUpState = (EArmUpState)((int)'!');
				_partitions[i].armPhysicalState = (EArmState)((int)'!');
			}

			for (int i = 0; i < TOTAL_ZONES; i++)
			{
				_zones[i].defn = (EZoneDefinition)((int)'!');
				_zones[i].status = (EZoneStatus)((int)'!');
			}
		}

		private bool PollDSC()
		{
			// True only if the panel acknowledges within the timeout, because GenericRequest
			// returns WriteToDevice's wait result.
			return _commDrv == null ? false : GenericRequest(EAppOrigCmds.POLL);
		}

		private bool SetSystemClock()
		{
			// HH MM MM DD YY
			if (_commDrv != null)
			{
				HardwareMessage msg;
				DateTime dt = DateTime.Now;

				// Ten digits in order: hour, minute, month, day and two-digit year.
				String tmp = dt.ToString("HHmmMMddyy");
				tmp = tmp.Replace('.', Convert.ToString((int)dt.DayOfWeek + 1)[0]);
				msg = new HardwareMessage(EAppOrigCmds.SET_DATIM, tmp);
				// The result is whether an acknowledgement arrived in time, not just whether the
				// bytes were written.
				return _commDrv.WriteToDevice(msg);
			}
			return false;
		}

		private void GetSystemData()
		{
			// Each request waits for its acknowledgement and is retried up to three times; the
			// results are ignored.
			GenericRequest(EAppOrigCmds.TM_STAMP_CTL, "0");
			GenericRequest(EAppOrigCmds.TEMP_BCAST_CTL, "0");
			// because the first one has (almost always) no respone
			GenericRequest(EAppOrigCmds.TEMP_BCAST_CTL, "0");
			GenericRequest(EAppOrigCmds.DESC_ARM_CTL, "1");
			GenericRequest(EAppOrigCmds.STATUS_RPT);
		}

		/// <summary>
		/// With retry 3, failures sleep 50 ms and loop at 2 and 1, then stop at 0, so at most three
		/// writes happen and the last failure also sleeps. With no driver it returns false without
		/// sending.
		/// </summary>
		private bool GenericRequest(EAppOrigCmds rq, String data)
		{
			HardwareMessage msg = new HardwareMessage(rq, data);
			int retry = 3; ;
			bool result = false;
			if (_commDrv != null)
				do
				{
					result = _commDrv.WriteToDevice(msg);
					if (!result)
						Thread.Sleep(MIN_RX_TICKS);

					if (result)
						break;
				} while (--retry > 0);
			return result;
		}

		private bool GenericRequest(EAppOrigCmds rq)
		{
			// Empty data makes the frame just the code plus checksum.
			return GenericRequest(rq, string.Empty);
		}

		/// <summary>
		/// Runs on the dispatcher, one received line at a time, so table updates are not
		/// interleaved with each other.
		/// </summary>
		private void MessageArrived(byte[] data)
		{
			// if it has user code info, then ignore any validation- the data match part is requiered...
			int startInd = (data.Length > 2 && data[2] == ':' && data.Length > 2 && data[5] == ':') ? 9 : 0;
			// The checksum covers the bytes from startInd up to the last four. A line of four
			// bytes or fewer gets 1 against 0, so it always fails the check and is rejected.
			byte datasum = (data.Length <= 4) ? ((byte)(1)) : SrvUtil.GetSimpleChecksum(data, startInd, data.Length - 4);
			// The last four bytes are two hex checksum characters and CR LF; for example, "A3\r\n"
			// parses to 0xA3.
			byte csumdata = (data.Length <= 4) ? ((byte)(0)) : Convert.ToByte(Encoding.ASCII.GetString(data, data.Length - 4, 2), 16);

			if (datasum != csumdata)
			{
				SrvUtil.mServer.LogError($"{_driverName} invalid data length or checksum of received message: {SrvUtil.ConvertByteArrayToString(data)}");
				return;
			}

			try
			{
				// much safer to use Convert.ToUint16
				EDscOrigCmds rqnum = (EDscOrigCmds)(ushort)Convert.ToUInt16(Encoding.ASCII.GetString(data, startInd, 3));
				// Takes everything after the 3-digit code and before the 4 trailing bytes. For
				// "6501CC\r\n" (8 bytes, startInd 0) the code is "650" and final is 8-0-7 = 1
				// character, "1".
				string final = Encoding.ASCII.GetString(data, startInd + 3, data.Length - startInd - 7);
				if (DebugLevel >= 3)
				{
					SrvUtil.mServer.LogDebug($"{_driverName} message rcvd (R): [{rqnum} - ({(ushort)rqnum:00#}) {final}]");
					if (rqnum == EDscOrigCmds.SYSTEM_ERROR)
					{
						// A non-numeric error payload throws and is handled as an invalid line
						// below; an unknown number shows the text for entry 0.
						int err = Int32.Parse(final);
						SrvUtil.mServer.LogDebug($"{_driverName} system error: [{((DscErrorMessages.ContainsKey(err)) ? DscErrorMessages[err] : DscErrorMessages[0])}]");
					}
				}

				// CMD_ACK is one of the last received messages from the device in response to a command. 
				if (rqnum == EDscOrigCmds.CMD_ACK)
					_evRespRcvd.Set();

				// The event has already been set above, so a waiting sender may resume before this
				// line's table change is applied.
				byte part, zone;
				switch (rqnum)
				{
					case EDscOrigCmds.CMD_ACK:
						{
							// The payload is the acknowledged request's code; 30 to 33 are the arm
							// codes in EAppOrigCmds. These cases index by the 1-based
							// _lastArmedPartition that SendCommand set, then reset it to 0.
							switch (Convert.ToUInt16(final))
							{
								case 30:
								case 33:
									_partitions[_lastArmedPartition - 1].armLogicalStatus = EArmingStatus.Armed_Away;
									_lastArmedPartition = 0;
									break;
								case 32:
									_partitions[_lastArmedPartition - 1].armLogicalStatus = EArmingStatus.Armed_Stay;
									_lastArmedPartition = 0;
									break;
								case 31:
									_partitions[_lastArmedPartition - 1].armLogicalStatus = EArmingStatus.Armed_Stay_Instant;
									_lastArmedPartition = 0;
									break;
								default:
									break;
							}
							break;
						}
					case EDscOrigCmds.ZONE_ALARM:
						// The first character is the partition and the rest is the zone, so "1005"
						// gives partition 1 and zone 5. Indices are 1-based, and an out-of-range
						// value throws into the catch below.
						ExtractPartitionAndZone(final, out part, out zone);
						_partitions[part - 1].armPhysicalState = EArmState.Burglar_Alarm;					
						_zones[zone - 1].partition = part;
						_zones[zone - 1].status = EZoneStatus.Violated;
						break;
					case EDscOrigCmds.ZONE_TAMPER:
						ExtractPartitionAndZone(final, out part, out zone);
						_zones[zone - 1].partition = part;
						_zones[zone - 1].status = EZoneStatus.Trouble;
						break;
					case EDscOrigCmds.ZONE_ALARM_RESTORE:
					case EDscOrigCmds.ZONE_TAMPER_RESTORE:
						ExtractPartitionAndZone(final, out part, out zone);
						_zones[zone - 1].partition = part;
						_zones[zone - 1].status = EZoneStatus.Normal;
						break;
					case EDscOrigCmds.ZONE_FAULT:
						// These payloads carry only a zone number, so the zone's partition is left
						// as it was.
						zone = Convert.ToByte(final);
						_zones[zone - 1].status = EZoneStatus.Trouble;
						break;
					case EDscOrigCmds.ZONE_FAULT_RESTORE:
						zone = Convert.ToByte(final);
						_zones[zone - 1].status = EZoneStatus.Normal;
						break;
					case EDscOrigCmds.ZONE_RESTORED:
						zone = Convert.ToByte(final);
						_zones[zone - 1].status = EZoneStatus.Normal;
						break;
					case EDscOrigCmds.PARTITION_READY:
						part = Convert.ToByte(final);
						_partitions[part - 1].armLogicalStatus = EArmingStatus.Disarmed;
						_partitions[part - 1].armUpState = EArmUpState.Ready_To_Arm;
						_partitions[part - 1].armPhysicalState = EArmState.No_Alarm_Active;
						break;
					case EDscOrigCmds.PARTITION_NOT_READY:
						part = Convert.ToByte(final);
						_partitions[part - 1].armUpState = EArmUpState.Not_Ready_To_Arm;
						break;
					case EDscOrigCmds.PARTITION_ARMED:
						// The first character is the partition; an optional remainder gives the
						// arm mode 0 to 4, and other modes leave the logical status unchanged.
						part = Convert.ToByte(final.Substring(0, 1));
						_partitions[part - 1].armUpState = EArmUpState.Armed_Fully;
						_partitions[part - 1].armPhysicalState = EArmState.No_Alarm_Active;
						if (final.Length > 1)
						{
							byte mode = Convert.ToByte(final.Substring(1));
							switch (mode)
							{
								case 0:
									_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed_Away;
									break;
								case 1:
									_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed_Stay_Instant;
									break;
								case 2:
									_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed_Stay;
									break;
								case 3:
									_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed_to_Night;
									break;
								case 4:
									_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed_to_Night_Instant;
									break;
								default:
									break;
							}
						}
						break;
					case EDscOrigCmds.PARTITION_IN_ALARM:
						part = Convert.ToByte(final);
						// The alarm type comes from the last key or smoke event remembered below;
						// with none remembered it is a burglar alarm. The memory is cleared either
						// way.
						if (_lastSecEventCmd != EDscOrigCmds.UNKNOWN_CODE)
						{
							switch (_lastSecEventCmd)
							{
								case EDscOrigCmds.F_KEY_RESTORE:
								case EDscOrigCmds.A_KEY_RESTORE:
									break;
								case EDscOrigCmds.F_KEY_ALARM:
									_partitions[part - 1].armPhysicalState = EArmState.Fire_Alarm;
									break;
								case EDscOrigCmds.A_KEY_ALARM:
									_partitions[part - 1].armPhysicalState = EArmState.Aux1_Alarm;
									break;
								case EDscOrigCmds.P_KEY_ALARM:
								case EDscOrigCmds.DURESS_ALARM:
									_partitions[part - 1].armPhysicalState = EArmState.Police_Alarm;
									break;
								case EDscOrigCmds.SMOKE_2W_ALARM:
									_partitions[part - 1].armPhysicalState = EArmState.Burglar_Alarm;
									break;
							}
						}
						else
							_partitions[part - 1].armPhysicalState = EArmState.Burglar_Alarm;
						_lastSecEventCmd = EDscOrigCmds.UNKNOWN_CODE;
						break;
					case EDscOrigCmds.PARTITION_DISARMED:
						part = Convert.ToByte(final);
						_partitions[part - 1].armLogicalStatus = EArmingStatus.Disarmed;
						break;
					case EDscOrigCmds.EXIT_DELAY_IN_PROGRESS:
						part = Convert.ToByte(final);
						// Only Disarmed is raised to plain Armed, so a specific mode already
						// recorded by an acknowledgement or PARTITION_ARMED is kept.
						if (_partitions[part - 1].armLogicalStatus == EArmingStatus.Disarmed)
							_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed;
						_partitions[part - 1].armUpState = EArmUpState.Armed_with_Exit_Timer_working;
						_partitions[part - 1].armPhysicalState = EArmState.Entrance_Delay_is_Active;
						break;
					case EDscOrigCmds.ENTRY_DELAY_IN_PROGRESS:
						part = Convert.ToByte(final);
						_partitions[part - 1].armPhysicalState = EArmState.Entrance_Delay_is_Active;
						break;
					case EDscOrigCmds.F_KEY_ALARM:
					case EDscOrigCmds.A_KEY_ALARM:
					case EDscOrigCmds.DURESS_ALARM:
					case EDscOrigCmds.P_KEY_ALARM:
					case EDscOrigCmds.SMOKE_2W_ALARM:
						// Returns before UpdateServerDeviceStatus because only the remembered
						// event changes, not the tables.
						_lastSecEventCmd = rqnum;
						return;
					// A restore cancels the remembered event, so a later PARTITION_IN_ALARM falls
					// back to Burglar_Alarm.
					case EDscOrigCmds.F_KEY_RESTORE:
					case EDscOrigCmds.A_KEY_RESTORE:
					case EDscOrigCmds.P_KEY_RESTORE:
					case EDscOrigCmds.SMOKE_2W_ALARM_RESORE:
						_lastSecEventCmd = EDscOrigCmds.UNKNOWN_CODE;
						return;
					case EDscOrigCmds.USER_CLOSING:
						// Only the first character, the partition, is used; the rest of the
						// payload is ignored.
						part = Convert.ToByte(final.Substring(0, 1));
						if (_partitions[part - 1].armLogicalStatus == EArmingStatus.Disarmed)
							_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed;
						break;
					case EDscOrigCmds.SPECIAL_CLOSING:
						part = Convert.ToByte(final);
						if (_partitions[part - 1].armLogicalStatus == EArmingStatus.Disarmed)
							_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed;
						break;
					case EDscOrigCmds.PARTIAL_CLOSING:
						part = Convert.ToByte(final);
						if (_partitions[part - 1].armLogicalStatus == EArmingStatus.Disarmed)
							_partitions[part - 1].armLogicalStatus = EArmingStatus.Armed;
						_partitions[part - 1].armUpState = EArmUpState.Armed_with_a_bypass;
						break;
					case EDscOrigCmds.USER_OPENING:
						part = Convert.ToByte(final.Substring(0, 1));
						_partitions[part - 1].armLogicalStatus = EArmingStatus.Disarmed;
						break;
					case EDscOrigCmds.SPECIAL_OPENING:
						part = Convert.ToByte(final);
						_partitions[part - 1].armLogicalStatus = EArmingStatus.Disarmed;
						break;
					case EDscOrigCmds.LCD_UPDATE:
						// Characters 3 and 4 give the text length and the text starts at index 5;
						// for "00105ABCDE", strlen is 5 and msg is "ABCDE".
						int strlen = Convert.ToInt32(final.Substring(3, 2));
						string msg = final.Substring(5, strlen);
						// When the keypad display shows an unset clock pattern, the panel clock is
						// set again. The pattern must not be at index 0 to count. It is sent off the
						// message chain, as the panel's answer comes back through this handler.
						if (msg.IndexOf("--/-- --:--") > 0)
							ThreadPool.QueueUserWorkItem(delegate { try { SetSystemClock(); } catch { } });
						break;
					default:
						// Other codes change no table, so devices are not updated.
						return;
				}
				// Every handled event pushes both whole tables to every matching device.
				UpdateServerDeviceStatus();
			}
			catch
			{
				// The logged text drops the last two bytes, the CR LF.
				SrvUtil.mServer.LogError($"{_driverName} invalid message rcvd (R): {Encoding.ASCII.GetString(data, 0, data.Length - 2)}");
				// A bad message before the panel has answered a poll starts initialization again,
				// but only in the RUNNING or FAILED states, off the message chain as above.
				if (!_deviceFound)
					if (State == EAdapterState.Initialized || State == EAdapterState.Offline)
						ThreadPool.QueueUserWorkItem(delegate { try { InternalInit(); } catch { } });
			}
		}

		/// <summary>
		/// "2017" gives p = 2 and z = 17. Convert.ToByte throws on non-digits or values over 255.
		/// </summary>
		private void ExtractPartitionAndZone(string cmdData, out byte p, out byte z)
		{
			p = Convert.ToByte(cmdData.Substring(0, 1));
			z = Convert.ToByte(cmdData.Substring(1));
		}

		private void UpdateServerDeviceStatus()
		{
			// Among the devices the server lists for this adapter, only IAlarmDevice instances
			// whose Adapter equals PluginName are updated.
			System.Collections.Generic.IEnumerator<AbstractDevice> me = SrvUtil.mServer.GetDevicesEnumerator(this);
			while (me.MoveNext())
			{
				AbstractDevice lnNext = (AbstractDevice)me.Current;
				if (lnNext is IAlarmDevice && lnNext.Adapter == PluginName)
					((IAlarmDevice)lnNext).PrepStatus(_partitions, _zones);
			}
		}

		/// <summary>
		/// Accepts "DISARM &lt;code&gt;" or "ARM &lt;mode&gt; &lt;code&gt;", matching the first
		/// word without regard to case but the mode with case. The device Address is the partition.
		/// If the panel was not found, one init is tried first.
		/// </summary>
		public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
		{
			if (!_deviceFound)
			{
				InternalInit();
				if (!_deviceFound)
					return false;
			}
			bool maskLog = true;
			EAppOrigCmds rq = EAppOrigCmds.DUMMY_CODE;
			string data = string.Empty;
			// This POLL value is replaced before any send; it is never written as is.
			HardwareMessage msgw = new HardwareMessage(EAppOrigCmds.POLL);
			string[] subs = command.Split(' ');
			if (subs.Length == 2 && string.Compare(subs[0], "DISARM", true) == 0)
			{
				rq = EAppOrigCmds.DISARM;
				_lastArmedPartition = Convert.ToByte(devrec.Address);
				// The code is padded with '0' to six characters, so address "1" and code "1234"
				// give "1123400".
				data = $"{devrec.Address}{subs[1].PadRight(6, '0')}";
				// Arm and disarm frames carry a code, so they are sent with logging masked: debug
				// output is off during Send and the sent-message log shows a masked line.
				maskLog = false;
			}
			else if (subs.Length == 3 && string.Compare(subs[0], "ARM", true) == 0)
			{
				maskLog = false;
				_lastArmedPartition = Convert.ToByte(devrec.Address);
				switch (subs[1])
				{
					case "OFF":
						rq = EAppOrigCmds.DISARM;
						data = $"{devrec.Address}{subs[2].PadRight(6, '0')}";
						break;
					case "AWAY":
						rq = EAppOrigCmds.ARM_AWAY;
						data = devrec.Address;
						break;
					case "AWAYINST":
						rq = EAppOrigCmds.ARM_AWAY_NO_DELAY;
						data = devrec.Address;
						break;
					case "STAY":
					case "STAYINST":
						// STAY and STAYINST both send ARM_STAY. The away and stay modes send only
						// the address, ignoring the third word.
						rq = EAppOrigCmds.ARM_STAY;
						data = devrec.Address;
						break;
					default:
						break;
				}
			}

			if (rq != EAppOrigCmds.DUMMY_CODE)
			{
				msgw = new HardwareMessage(rq, data);
				return _commDrv.WriteToDevice(msgw, maskLog);
			}
			// An unknown command or mode sends nothing and returns false.
			return false;
		}

		#endregion

		#region Private, Global, Variables
		/// <summary>
		/// Guards InternalInit only; the nested driver locks its own object.
		/// </summary>
		private object _syncLock = new System.Object();

		private const string _driverName = "DSCPS";
		private const int TOTAL_ZONES = 128;
		private const int TOTAL_PARTITIONS = 8;
		private const int SERIAL_XM_RETIRES = 3;
		/// <summary>
		/// Also used as the time Close waits for the receiver thread to end.
		/// </summary>
		private const int SERIAL_XM_MSEC_ADD = 100;
		private const int SERIAL_TIMEOUT = 1700;
		/// <summary>
		/// Sleep between GenericRequest retries, and the minimum gap after the last socket receive
		/// before a socket send.
		/// </summary>
		private const int MIN_RX_TICKS = 50;

		/// <summary>
		/// Reset by each InitTheSystem so CommSettings logs the port settings once at the next
		/// open.
		/// </summary>
		private bool _bShowOpenMessage = true;

		private bool _deviceFound;
		private HardwareDrvr _commDrv;

		private int _iRespTimeout;

		private AutoResetEvent _evRespRcvd;
		private static Version _version = new Version(1, 3, 0);

		/// <summary>
		/// Starts as UNKNOWN_CODE (0), the marker for no remembered key or smoke event.
		/// </summary>
		private EDscOrigCmds _lastSecEventCmd;
		/// <summary>
		/// 1-based partition from the last arm or disarm command, 0 once an acknowledgement has
		/// used it.
		/// </summary>
		private byte _lastArmedPartition;

		private SPartitionInfo[] _partitions;
		private SZoneInfo[] _zones;

		/// <summary>
		/// Keyed by the panel's error number; entry 0 is the fallback text.
		/// </summary>
		private static readonly SortedList<int, string> DscErrorMessages;

		static DscManager()
		{
			DscErrorMessages = new SortedList<int, string>();
			DscErrorMessages.Add(0, "Unknown/Undocumented");
			DscErrorMessages.Add(1, "RS-232 Receive Buffer Overrun");
			DscErrorMessages.Add(2, "RS-232 Receive Buffer Overflow");
			DscErrorMessages.Add(3, "RS-232 Transmit Buffer Overrun");
			DscErrorMessages.Add(10, "Keybus (PC5401) Transmit Buffer Overrun");
			DscErrorMessages.Add(11, "Keybus (PC5401) Transmit Time Timeout");
			DscErrorMessages.Add(12, "Keybus (PC5401) Transmit Mode Timeout");
			DscErrorMessages.Add(13, "Keybus (PC5401) Transmit Keystring Timeout");
			DscErrorMessages.Add(14, "Keybus (PC5401) Not Functioning");
			DscErrorMessages.Add(15, "Keybus (PC5401) Busy - Arming/Disarming");
			DscErrorMessages.Add(16, "Keybus (PC5401) Busy - Lockout");
			DscErrorMessages.Add(17, "Keybus (PC5401/IT-100) Busy - Installer Mode");
			DscErrorMessages.Add(20, "API Command Sysntax Error");
			DscErrorMessages.Add(21, "API Requested Partition is out of Range");
			DscErrorMessages.Add(22, "API Command Not Supported");
			DscErrorMessages.Add(23, "API System Not Armed");
			DscErrorMessages.Add(24, "API System Not Ready to Arm");
			DscErrorMessages.Add(25, "API Command Invalid Length");
			DscErrorMessages.Add(26, "API User Code Not Required");
			DscErrorMessages.Add(27, "API Invalid Characters in Command");
			DscErrorMessages.Add(28, "API (IT-100) Virtual Keypad Not Enabled");
			DscErrorMessages.Add(29, "API (IT-100) Invalid Parameter in Command");
			DscErrorMessages.Add(30, "API (IT-100) Keypad does not come out of Blank Mode");
			DscErrorMessages.Add(31, "API (IT-100) is already in Thermostat Menu");
			DscErrorMessages.Add(32, "API (IT-100) is NOT in Thermostat Menu");
			DscErrorMessages.Add(33, "API (IT-100) No Response from Thermostat Escort(tm) Module");
		}

		/// <summary>
		/// The serial path uses BufferedComm directly; the socket path uses a TcpClient with its
		/// own background receiver thread. Both deliver whole lines through DispatchMessage.
		/// </summary>
		private class HardwareDrvr : BufferedComm
		{
			public HardwareDrvr(DscManager dscManager)
				: base(dscManager.DebugLevel)
			{
				_mngr = dscManager;
				_isSerial = true;
				_baud = _mngr.GetParamInt("BAUD", 0);
				_bKeepPortOpen = _mngr.GetParamBool("KeepPortOpen", false);
				CommPortName = _mngr.GetParamStr("COMPort", string.Empty).ToUpper();
				if (CommPortName.Length == 0 || _baud == 0)
					throw new AuServerException(AuServerError.MISSING_PARAMETER, $"{_mngr.PluginName} - missing PORT and/or BAUD parameters");
			}

			public override void Dispose()
			{
				base.Dispose();
				if (_socket != null)
				{
					Close();
					_socket = null;
				}
			}

			/// <summary>
			/// Bytes collect in the base buffer; an LF (0x0A) ends a line, and the whole buffer is
			/// taken as one message.
			/// </summary>
			protected override void OnRxChar(byte ch)
			{
				byte[] data;

				lock (_syncLock)
				{
					if (ch == 0x0A)
					{
						data = GetReceivedBytes();
						if (OnAsynchMessageReceived != null)
							DispatchMessage(data);
					}
				}
			}

			private void OnTcpRxMsg(byte[] data)
			{
				if (OnAsynchMessageReceived != null)
				{
					// Stored so Send can hold off writing until MIN_RX_TICKS after the last
					// receive.
					Interlocked.Exchange(ref m_lastRxTick, ApiUtil.ElapsedMilliseconds);
					DispatchMessage(data);
				}
			}

			// Messages are handled one at a time, in the order they were received.
			private void DispatchMessage(byte[] data)
			{
				// Copied to a local so a handler removed between the check and the post cannot
				// become null.
				AsynchMsgDelegate handler = OnAsynchMessageReceived;
				if (handler != null)
					_dispatcher.Post(() => handler(data));
			}

			public bool WriteToDevice(HardwareMessage msg)
			{
				return WriteToDevice(msg, true);
			}

			/// <summary>
			/// Opens if needed, sends, then waits for the acknowledgement event; true means an
			/// acknowledgement arrived within _iRespTimeout. A CommPortException reopens the port
			/// and returns false. A serial port is closed afterwards unless KeepPortOpen is set.
			/// </summary>
			public bool WriteToDevice(HardwareMessage msg, bool doLogMsg)
			{
				try
				{
					if (!Online)
						Open();

					// Debug output is muted during Send when logging is masked, and restored in
					// the finally block even if Send throws.
					int origDbgLevel = DebugLevel;
					if (!doLogMsg)
						DebugLevel = 0;
					try
					{
						Send(msg.DataToSend);
					}
					catch (CommPortException)
					{
						Close();
						Open();
						return false;
					}
					catch (Exception)
					{
						return false;
					}
					finally
					{
						DebugLevel = origDbgLevel;
					}

					if (DebugLevel >= 3)
					{
						if (doLogMsg)
							SrvUtil.mServer.LogDebug($"{_mngr.PluginName} message sent (W): [{msg.Command} - ({(ushort)msg.Command:00#}) {msg.Data}]");
						else
							SrvUtil.mServer.LogDebug($"{_mngr.PluginName} message sent (W): [*** MASKED FOR SECURITY REASONS ***]");
					}

					// The AutoResetEvent is consumed by this wait; it returns false after
					// _iRespTimeout ms without a CMD_ACK.
					return _mngr._evRespRcvd.WaitOne(_mngr._iRespTimeout, false);
				}
				finally
				{
					if (_isSerial && !_bKeepPortOpen)
						Close();
				}
			}

			protected override void Send(byte[] tosend)
			{
				if (_isSerial)
				{
					base.Send(tosend);
					return;
				}
				if (DebugLevel >= 9)
					SrvUtil.mServer.LogDebug($"{_ipAddress}:{_ipPort} =W=> {SrvUtil.ConvertByteArrayToString(tosend)}");
				// If the last receive was 20 ms ago, this sleeps 30 ms; after 50 ms or more it
				// does not sleep.
				int ticks = DscManager.MIN_RX_TICKS - (int)(ApiUtil.ElapsedMilliseconds - m_lastRxTick);
				if (ticks > 0)
					Thread.Sleep(ticks);
				_writeToSockNoWait(tosend);
			}

			private void ReceiverLoop()
			{
				try
				{
					if (DebugLevel >= 7)
						SrvUtil.mServer.LogDebug($"{_mngr.PluginName}: entering receiver thread.");
					NetworkStream socketStream = _socket.GetStream();
					if ((socketStream != null) && socketStream.CanRead)
					{
						int offset;
						bool finish = false;
						while (!finish)
						{
							try
							{
								offset = _iNumRead;
								// Reads into the space left after the bytes already held in the
								// 128-byte buffer.
								_iNumRead += socketStream.Read(_tcpDataIn, offset, BUFLEN - offset);
								if ((_iNumRead > offset) && (DebugLevel >= 9))
									SrvUtil.mServer.LogDebug($"{_ipAddress}:{_ipPort} <=R= {SrvUtil.ConvertByteArrayToString(_tcpDataIn, offset, _iNumRead)}");

								while (_iNumRead > 0)
								{
									// Each pass takes bytes up to and including the first LF as
									// one message and shifts the rest to the front. For
									// "6501CC\r\n65" (10 bytes), 8 bytes go out and 2 remain. With
									// no LF, IndexOf returns -1 and the partial line waits.
									offset = Array.IndexOf(_tcpDataIn, (byte)'\n', 0, _iNumRead);
									if (offset <= 0)
										break;

									offset++;
									byte[] msg = new byte[offset];
									Buffer.BlockCopy(_tcpDataIn, 0, msg, 0, offset);
									Buffer.BlockCopy(_tcpDataIn, offset, _tcpDataIn, 0, (_iNumRead - offset));
									_iNumRead -= offset;
									OnTcpRxMsg(msg);
								}
							}

							catch (IOException) { }
							catch (ThreadInterruptedException) { finish = true; }
							catch (ThreadAbortException) { Thread.ResetAbort(); finish = true; }
							catch (Exception e) { finish = true; SrvUtil.mServer.LogException(e); throw; }
						}
					}
					else
						SrvUtil.mServer.LogError($"{_mngr.PluginName}: can't read from the socket.");
				}
				catch (System.ObjectDisposedException) { _disconnected(); }
				catch (System.InvalidOperationException) { _disconnected(); }
				catch (System.IO.IOException)
				{
					_disconnected();
				}
				finally
				{
					if (DebugLevel >= 7)
						SrvUtil.mServer.LogDebug($"{_mngr.PluginName}: exiting receiver thread");
				}
			}

			private bool _writeToSockNoWait(byte[] sendBytes)
			{
				try
				{
					NetworkStream socketStream = _socket.GetStream();
					if ((socketStream != null) && socketStream.CanWrite)
					{
						socketStream.Write(sendBytes, 0, sendBytes.Length);
						// Stores the write time.
						Interlocked.Exchange(ref m_lastTxTick, ApiUtil.ElapsedMilliseconds);
						return true;
					}
				}
				catch (System.ObjectDisposedException) { _disconnected(); }
				catch (System.InvalidOperationException) { _disconnected(); }
				catch (System.IO.IOException)
				{
					_disconnected();
				}
				return false;
			}

			private void _disconnected()
			{
				_iNumRead = 0;
				// InternalShutdown disposes this driver and the response event and clears the
				// tables.
				_mngr.InternalShutdown();
			}

			private const int BUFLEN = 128;

			/// <summary>
			/// Overwritten by the constructor from KeepPortOpen.
			/// </summary>
			private bool _bKeepPortOpen = true;
			private DscManager _mngr;
			private bool _isSerial = true;
			private int _baud;
			private string _ipAddress = "0.0.0.0";
			private int _ipPort;
			private TcpClient _socket = null;
			private System.Threading.Thread _receiverThread;
			private bool _isSockOnline;

			private object _syncLock = new System.Object();

			private readonly InOrderDispatcher _dispatcher = new InOrderDispatcher();

			private byte[] _tcpDataIn;
			private int _iNumRead;

			public AsynchMsgDelegate OnAsynchMessageReceived;

			public bool IsSerial { get { return _isSerial; } }
			/// <summary>
			/// Serial reports the base class's Online; the socket path uses its own flag, set by
			/// Open and cleared by Close.
			/// </summary>
			public bool IsOnline { get { return _isSerial ? Online : _isSockOnline; } }
			public bool IsAvailable { get { return _isSerial ? (PortStatus(CommPortName) == EPortStatus.Available) : (_socket != null); } }
			public void ReportUnavailable()
			{
				if (_isSerial)
					SrvUtil.mServer.LogError(string.Format("{0}: Serial port [{1}] is not available!", _mngr.PluginName, CommPortName));
				else
					SrvUtil.mServer.LogError(string.Format("{0}: No connection to TCP port [{1}] and IP [{2}]!", _mngr.PluginName, _ipPort, _ipAddress));
			}

			/// <summary>
			/// Called when the port opens. The read timeout follows the current _iRespTimeout, and
			/// automatic reopening follows KeepPortOpen.
			/// </summary>
			protected override CommBaseSettings CommSettings()
			{
				CommBaseSettings commsetts = new CommBaseSettings();
				commsetts.SetStandard(CommPortName, _baud, Handshake.None);
				commsetts.m_readTimeout = _mngr._iRespTimeout;
				commsetts.m_autoReopen = _bKeepPortOpen;
				if (_mngr._bShowOpenMessage == true)
				{
					SrvUtil.mServer.LogInfo($"Opened {_mngr.PluginName} [{commsetts.ToString()}]");
					_mngr._bShowOpenMessage = false;
				}
				return commsetts;
			}

			/// <summary>
			/// The socket path connects, allocates a fresh buffer and starts the receiver thread
			/// only when not already online. On failure _socket is set to null, so IsAvailable
			/// becomes false.
			/// </summary>
			public override bool Open()
			{
				if (_isSerial)
					return base.Open();

				try
				{
					if (!_isSockOnline)
					{
						_socket.Connect(System.Net.IPAddress.Parse(_ipAddress), _ipPort);
						_isSockOnline = true;
						_iNumRead = 0;
						_tcpDataIn = new byte[BUFLEN];
						_receiverThread = new System.Threading.Thread(new System.Threading.ThreadStart(ReceiverLoop));
						_receiverThread.Name = _mngr.PluginName + "_SockRcv";
						_receiverThread.IsBackground = true;
						_receiverThread.Start();
					}
					return true;
				}
				catch (Exception ex)
				{
					SrvUtil.mServer.LogException(ex);
					ReportUnavailable();
					_socket = null;
					return false;
				}
			}

			/// <summary>
			/// The socket path interrupts the receiver, waits up to 100 ms, aborts it if it is
			/// still alive, then closes the socket and resets the buffer count.
			/// </summary>
			public override void Close()
			{
				if (_isSerial)
				{
					base.Close();
					return;
				}

				lock (_syncLock)
				{
					if (_isSockOnline)
					{
						_receiverThread.Interrupt();
						if (!_receiverThread.Join(DscManager.SERIAL_XM_MSEC_ADD) && _receiverThread.IsAlive)
						{
							_receiverThread.Abort();
							System.Threading.Thread.Sleep(0);
						}
						_receiverThread = null;
						try { _socket.Close(); }
						catch { }
						_iNumRead = 0;
						_isSockOnline = false;
					}
				}
			}
		}

		/// <summary>
		/// One outgoing request. The frame text is built on first read of StringToSend and cached
		/// in _stringToSend.
		/// </summary>
		private struct HardwareMessage
		{
			public HardwareMessage(EAppOrigCmds msgCmd)
				: this(msgCmd, string.Empty)
			{ }

			public HardwareMessage(EAppOrigCmds msgCmd, string data)
			{
				_cmd = msgCmd;
				_data = data;
				_stringToSend = string.Empty;
			}

			public EAppOrigCmds Command { get { return this._cmd; } }
			public string Data { get { return this._data; } }
			public string StringToSend
			{
				get
				{
					if (_stringToSend.Length == 0)
					{
						// The code is padded to three digits and followed by the data, so DISARM
						// with "1123400" gives "0401123400" before the checksum's hex text is
						// added.
						_stringToSend = ((ushort)_cmd).ToString().PadLeft(3, '0') + _data;
						byte csum = SrvUtil.GetSimpleChecksum(Encoding.ASCII.GetBytes(_stringToSend));
						_stringToSend += SrvUtil.ByteToHexString(csum);
					}
					return _stringToSend;
				}
			}

			public byte[] DataToSend
			{
				// CR LF ends the frame, as in the lines received from the panel.
				get { return Encoding.ASCII.GetBytes(StringToSend + "\r\n"); }
			}

			private EAppOrigCmds _cmd;
			private string _data;
			private string _stringToSend;
		}

		/// <summary>
		/// Values are the three-digit codes written at the start of each frame. DUMMY_CODE marks
		/// "no command chosen" in SendCommand.
		/// </summary>
		private enum EAppOrigCmds : ushort
		{
			// ...0000 - cmds app->hw
			POLL = 0,
			STATUS_RPT = 1,
			SET_DATIM = 10,
			CMD_OUT_CTL = 20,
			ARM_AWAY = 30,
			ARM_STAY = 31,
			ARM_AWAY_NO_DELAY = 32,
			ARM_WITH_CODE = 33,
			DISARM = 40,
			DESC_ARM_CTL = 50,
			TM_STAMP_CTL = 55,
			TIME_BCAST_CTL = 56,
			TEMP_BCAST_CTL = 57,
			TRIG_PANIC_ALARM = 60,
			CODE_SEND = 200,
			LABELS_RQ = 2,
			VIRT_KEYPAD_CTL = 58,
			VKEY_PRESSED = 70,
			BAUDRATE_CHG_RQ = 80,
			TEMP_CHG_RQ = 96,
			SAVE_TEMP_SETTINGS = 97,
			DUMMY_CODE = 9999,
		}

		/// <summary>
		/// Matched against the first three digits of each received line.
		/// </summary>
		private enum EDscOrigCmds: ushort
		{
			// .5000 - system responses
			UNKNOWN_CODE = 0,
			CMD_ACK = 500,
			CMD_ERROR = 501,
			SYSTEM_ERROR = 502,
			TIME_DATE_BCAST = 550,
			RING_DETECTED = 560,
			INDOOR_TEMP_BCAST = 561,
			OUTDOOR_TEMP_BCAST = 562,
			THERMOSTAT_SETPOINTS = 563,
			BCAST_LABELS = 570,
			BAUDRATE_WAS_SET = 580,
			// .6000 - global security events
			ZONE_ALARM = 601,
			ZONE_ALARM_RESTORE = 602,
			ZONE_TAMPER = 603,
			ZONE_TAMPER_RESTORE = 604,
			ZONE_FAULT = 605,
			ZONE_FAULT_RESTORE = 606,
			ZONE_OPEN = 609,
			ZONE_RESTORED = 610,
			DURESS_ALARM = 620,
			F_KEY_ALARM = 621,
			F_KEY_RESTORE = 622,
			A_KEY_ALARM = 623,
			A_KEY_RESTORE = 624,
			P_KEY_ALARM = 625,
			P_KEY_RESTORE = 626,
			SMOKE_2W_ALARM = 631,
			SMOKE_2W_ALARM_RESORE = 632,
			// .65mm (mm - partition) partition events
			PARTITION_READY = 650,
			PARTITION_NOT_READY = 651,
			PARTITION_ARMED = 652,
			PARTITION_RDY_2_FORCE_ARM = 653,
			PARTITION_IN_ALARM = 654,
			PARTITION_DISARMED = 655,
			EXIT_DELAY_IN_PROGRESS = 656,
			ENTRY_DELAY_IN_PROGRESS = 657,
			KEYPAD_LOCKOUT = 658,
			KEYPAB_BLANKING = 659,
			CMD_OUTPUT_IN_PROGRESS = 660,
			INVALID_ACCESS_CODE = 670,
			FUNCTION_NOT_AVAIL = 671,
			FAILED_TO_ARM = 672,
			PARTITION_BUSY = 673,
			// .7000 user changes
			USER_CLOSING = 700,
			SPECIAL_CLOSING = 701,
			PARTIAL_CLOSING = 702,
			USER_OPENING = 750,
			SPECIAL_OPENING = 751,
			// .8m00 specific states - (m - state type)
			PNL_BATTERY_TROUBLE = 800,
			PNL_BATTERY_RESTORE = 801,
			PNL_AC_TROUBLE = 802,
			PNL_AC_RESTORE = 803,
			SYSTEM_BELL_TROUBLE = 806,
			SYSTEM_BELL_RESTORE = 807,
			TEL_LINE1_TROUBLE = 810,
			TEL_LINE1_RESTORE = 811,
			TEL_LINE2_TROUBLE = 812,
			TEL_LINE2_RESTORE = 813,
			FTC_TROUBLE = 814,
			BUFFER_NEAR_FULL = 816,
			DEVICE_LOW_BATTERY = 821,
			DEVICE_LOW_BAT_RESTORE = 822,
			WLESS_KEY_LOBAT_TRBL = 825,
			WLESS_KEY_LOBAT_RESTORE = 826,
			HH_KPAD_LOBAT_ALARM = 827,
			HH_KPAD_LOBAT_ALARM_REST = 828,
			SYSTEM_TAMPER = 829,
			SYSTEM_TAMPER_RESTORE = 830,
			AUTOMATION_TROUBLE = 831,
			AUTOMATION_TRBL_RESTORE = 832,
			TROUBLE_STATUS = 840,
			TROUBLE_STATUS_RESTORE = 841,
			FIRE_TROUBLE_ALARM = 842,
			FIRE_TRBL_ALARM_RESTORE = 843,
			// .900y application voice requests - (y - req - 0...2)
			CODE_REQUIRED = 900,
			// .9000 keypad terminal mode (IT-1000)
			LCD_UPDATE = 901,
			LCD_CURSOR = 902,
			LED_STATUS = 903,
			BEEP_STATUS = 904,
			TONE_STATUS = 905,
			DOOR_CHIME_STATUS = 908,
		}
		#endregion
	}
}
