/*
 * Serves remote clients as the server-side object of a .NET Remoting interface. Clients call its
 * methods, and each call is usually logged, passed through CheckAndWait, and then run against
 * Command or mServerManager under the shared static _synchLock. CheckAndWait lets a call through
 * only while the manager reports it is running. For write calls it also spaces database opens at
 * least DBOPN_SLEEP ms apart when the configured pool size is above one. Server events flow the
 * other way through BroadcastMessage, which fires each subscribed client handler asynchronously
 * and drops handlers that fail. BeginMultiUpdateProcess and EndMultiUpdateProcess nest around bulk
 * edits, so events raised inside are held back and replaced by one CHANGE_BULK notice when the
 * outermost scope ends.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

using DorsaNia.mServer.Api;
using DorsaNia.mHome;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib
{
	// This class will be instantiated by remote client when (eventually) connecting to the mServer service 
	//	over the Remoting interface. It must inherit from "MarshalByRefObject".
	//	THIS CLASS WILL LIVE AND RUN ON THE SERVER !!! But its methods will be activated from remote client processes
	internal sealed class AuServerImpl : MarshalByRefObject, IAuServerExt, IAuServer, IBroadcaster
	{
		#region Event broadcaster function and Event receivers handling functions
		/// <summary>
		/// Remote clients subscribe their callbacks here. A null value means there are no
		/// subscribers, and BroadcastMessage and HandlerNotifyDone remove any handler whose
		/// invocation throws.
		/// </summary>
		public event MessageArrivedHandler MessageArrived;

		/// <summary>
		/// Either sends the message now or only marks that an update is pending. It sends when no
		/// multi-update scope is open (_updateTrackNum is 0), or when the reason is
		/// CORE_COMMUNICATION_ERR, which goes out even inside a scope. Otherwise _hasUpdateEvents
		/// is set so that EndMultiUpdateProcess can send one CHANGE_BULK later, and the message
		/// itself is not delivered.
		/// </summary>
		public void BroadcastMessage(AuServerEventMsg msg)
		{
			// No host is currently connected
			if (MessageArrived == null)
				return;

			// Counted before the deferral check, so deferred messages also advance the number
			// shown in the debug logs.
			_eventsCount++;

			if (_updateTrackNum == 0 || AuServerEventReason.CORE_COMMUNICATION_ERR == msg.Reason)
			{
				if (mServerManager._debugLevel >= 90)
					mServerManager.Log("Before broadcasting, msg #" + _eventsCount + " - " + msg.Reason);
				// Connection counter for the debug log only. It is advanced inside the second log
				// call, so it moves only at debug level 91 and above.
				int i = 1;
				// Walks the invocation list instead of raising the event, so one failing client
				// can be removed without stopping delivery to the others.
				foreach (var d in MessageArrived.GetInvocationList())
				{
					var handler = (MessageArrivedHandler)d;
					try
					{
						if (mServerManager._debugLevel >= 91)
							mServerManager.Log("Before 'BeginInvoke' msg #" + _eventsCount + " - connection #" + i);
						// BeginInvoke returns at once. The client's result or failure is collected
						// in HandlerNotifyDone, and the handler travels as the async state so it
						// can be ended or unsubscribed there.
						handler.BeginInvoke(msg, new AsyncCallback(HandlerNotifyDone), handler);
						if (mServerManager._debugLevel >= 91)
							mServerManager.Log("After  'BeginInvoke' msg #" + _eventsCount + " - connection #" + i++);
					}
					catch (Exception ex)
					{
						// A handler that throws while starting is unsubscribed. Removing it during
						// the loop does not disturb the loop, because GetInvocationList returned a
						// separate array.
						MessageArrived -= handler;
						mServerManager.LogErr("Couldn't invoke the remote client events notification function.\n" + ex.Message);
					}
				}
				if (mServerManager._debugLevel >= 90)
					mServerManager.Log("After  broadcasting, msg #" + _eventsCount + " - " + msg.Reason);
			}
			else
				_hasUpdateEvents = true;
		}

		/// <summary>
		/// Completion callback for each BeginInvoke in BroadcastMessage. EndInvoke rethrows any
		/// exception from the remote call, such as a lost connection, and in that case the handler
		/// is removed from MessageArrived so later broadcasts skip it.
		/// </summary>
		private void HandlerNotifyDone(IAsyncResult ar)
		{
			try
			{
				// At this moment the remote method is finished
				((MessageArrivedHandler)ar.AsyncState).EndInvoke(ar);
				// Reached only when EndInvoke succeeded; on failure the catch block handles the
				// cleanup instead.
				ar.AsyncWaitHandle.Close();
			}
			catch (Exception exc)
			{
				MessageArrived -= (MessageArrivedHandler)ar.AsyncState;
				mServerManager.LogErr("Remote client events notifier wass disconnected unexpectidly." +
					"\n" + exc.GetType() + ": " + exc.Message);
			}
		}

		#endregion

		#region Change process functions

		//
		// Multi-update tracker. Each entity scope - add | edit | delete - of the update processes will 
		//	begin this update and end it. This way all update sending process from the server to the clients
		//	is deferred and only one update event will be sent in all.
		//
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void BeginMultiUpdateProcess()
		{
			// Only the first, outermost begin clears the pending flag; nested begins just raise
			// the depth. Example: two begins take the depth 0 to 1 to 2, and the flag is cleared
			// only on the first.
			if (Interlocked.Increment(ref _updateTrackNum) == 1)
				_hasUpdateEvents = false;
		}

		//
		// Multi-update tracker (read the comment of 'BeginMultiUpdateProcess' function).
		// Only when counter reaches zero, the update events will be sent
		//
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void EndMultiUpdateProcess()
		{
			// Example: two ends after two begins take the depth 2 to 1 to 0. Only the second end
			// can send CHANGE_BULK, and only if a broadcast was deferred meanwhile. A depth that
			// drops below zero is reset to 0, so the next scope starts from a clean count.
			if (Interlocked.Decrement(ref _updateTrackNum) <= 0)
			{
				Interlocked.Exchange(ref _updateTrackNum, 0);
				if (_hasUpdateEvents)
					mServerManager._notifyClients(AuServerEventReason.CHANGE_BULK);
			}
		}

		// Database connection troublmaker
		private static readonly int MANDATORY_SLEEP = 0;

		// To prevent Thread dead lock when too many access request occur at the same time 
		//		upon service startup, only one will be processed at a time, and then the other requests
		//		will be answered according to the current state of the service (Running or not yet ready)
		private static object _synchLock = new object();
		/// <summary>
		/// Minimum gap in milliseconds between paced database opens in CheckAndWait. It is also the
		/// pause that RunMacro adds after starting a macro.
		/// </summary>
		private const int DBOPN_SLEEP = 15;
		/// <summary>
		/// Longest wait in milliseconds for _synchLock in CheckAndWait. It also caps the mandatory
		/// sleep.
		/// </summary>
		private const int LOCK_WAIT = 250;

		private int _eventsCount = 0;
		/// <summary>
		/// Tick from ApiUtil.ElapsedMilliseconds of the last paced database open. It is set in the
		/// constructor and after each pacing step.
		/// </summary>
		private long _lastDbOpnTick = 0;
		/// <summary>
		/// Pool size read from the app setting mAuServer.MaxDbPoolSize. Pacing applies only when it
		/// is above 1.
		/// </summary>
		private int _totalDbConn = 0;
		/// <summary>
		/// Depth of nested multi-update scopes; any nonzero value makes BroadcastMessage defer.
		/// </summary>
		private int _updateTrackNum = 0;
		/// <summary>
		/// Set when a broadcast was deferred inside a scope, and cleared when the outermost scope
		/// opens.
		/// </summary>
		private bool _hasUpdateEvents = false;

		/// <summary>
		/// Gate at the start of most API calls. It tries to take _synchLock for up to LOCK_WAIT ms
		/// and returns true only if the service is running. It releases the lock before returning,
		/// so callers take it again for the actual work. A timeout is logged and returns false, as
		/// does a service that is not running, and callers then return their refusal value.
		/// </summary>
		private bool CheckAndWait(bool doDelay)
		{
			if (Monitor.TryEnter(_synchLock, LOCK_WAIT))
			{
				try
				{
					if (mServerManager._isRunning)
					{
						// Normally an unnecessary delay to prevent RDBMS internal dead lock (MySQL Conn Pool here)
						if (doDelay && _totalDbConn > 1)
						{
							// Time left until DBOPN_SLEEP ms have passed since the last open.
							// Example: a last open 6 ms ago gives r = 15 - 6 = 9, so the thread
							// sleeps 9 ms. After 20 ms, r is -5 and there is no sleep.
							int r = DBOPN_SLEEP - (int)(ApiUtil.ElapsedMilliseconds - _lastDbOpnTick);
							if (r > 0)
								Thread.Sleep(Math.Min(r, DBOPN_SLEEP));
							// Stamped after the sleep, so the next paced call measures from when
							// this one was let through.
							_lastDbOpnTick = ApiUtil.ElapsedMilliseconds;
						}
						else
						// MySQL Db Connection Test (Trouble!)
						if (MANDATORY_SLEEP > 0)
							Thread.Sleep(Math.Min(MANDATORY_SLEEP, LOCK_WAIT));
						return true;
					}
				}
				finally
				{
					// Released even on the success path, so the lock is not held between this
					// check and the caller's own lock statement.
					Monitor.Exit(_synchLock);
				}
			}
			else
				mServerManager.Log("Couldn't hold the remoting API LOCK after " + LOCK_WAIT + " milliseconds." +
					"\n Please contact DorsaNia and send them this log file.", ELogMsgType.XEPTION);

			return false;
		}

		#endregion

		/// <summary>
		/// Refuses construction while the service is not running, so the client gets an exception
		/// rather than an object. On success the instance registers itself with the manager and
		/// reads the pool size used for pacing.
		/// </summary>
		public AuServerImpl()
		{
			// Check if the service is still running or has been expired
			if (!mServerManager._isRunning)
				throw new ApplicationException("mServer is not ready yet. Please retry in few seconds.");

			mServerManager.Log("mServer Remoting connection created.");
			mServerManager.SetRemotingReference(this);
			_lastDbOpnTick = ApiUtil.ElapsedMilliseconds;
			// TryParse leaves 0 on failure, so a missing or non-numeric setting is set to 1
			// explicitly, which turns pacing off.
			if (!int.TryParse(ConfigurationManager.AppSettings["mAuServer.MaxDbPoolSize"], out _totalDbConn))
				_totalDbConn = 1;
		}

		// Make sure that the remote object never expires. So a timeout will never come
		//  and force the object to be deleted. By default MarshalByRefObject has a lifetime 
		//  of 5 minutes, but we want to make it alive forever.
		public override object InitializeLifetimeService() { return null; }

		/// <summary>
		/// Only logs the caller's machine name at debug level 5 or more and answers true. It skips
		/// CheckAndWait, so it answers even while the service is not running.
		/// </summary>
		public bool Ping(string machineName)
		{
			if (mServerManager._debugLevel >= 5)
				mServerManager.LogDbg("Client ping request from machine: " + machineName);
			return true;
		}

		public string GetVersion() { return mServerManager.GetVersion().ToString(); }

		public int GetBuildNumber() { return mServerManager.GetAppBuildNumber(); }

		/// <summary>
		/// Read calls pass false to CheckAndWait, so they are not paced. An empty string means the
		/// gate refused the call.
		/// </summary>
		public string GetJsDataSet()
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return JScripts.GetJsDataSet();
			return string.Empty;
		}

		// The back-end Proxy static class 'mAuServer' config object dataset.
		public string GetJsConfigSet()
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return JScripts.GetJsConfigSet();
			return string.Empty;
		}

		public string GetXmlDataSet()
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return Command.GetXmlDataSet();
			return string.Empty;
		}

		/// <summary>
		/// Goes straight to Command without CheckAndWait or the lock. The 1, the INFO level and the
		/// empty string are fixed arguments to Command.SendCommand.
		/// </summary>
		public void SendCommand(int devId, string command)
		{
			Command.SendCommand(devId, command, 1, ELogMsgType.INFO, string.Empty);
		}

		#region Add, update and delete functions

		/// <summary>
		/// Always throws. Update methods call it when given the -999999 id, which the Add methods
		/// pass to the save routines to mean a new record.
		/// </summary>
		private void ThrowUpdateError(string mthd)
		{
			throw new ArgumentException(string.Format(UPDATE_ERR_MSG, mthd));
		}
		private const string UPDATE_ERR_MSG = "Must use Add{0}() instead of Update{0}() to add a new {0}.";

		/// <summary>
		/// Each Add and Update pair shares one Command save routine: -999999 as the id asks for a
		/// new record. The same -999999 is returned when CheckAndWait refuses the call. Text fields
		/// are trimmed before saving, so a null text argument throws a NullReferenceException after
		/// the request is logged.
		/// </summary>
		public int AddAction(string type, int macroId, string command)
		{
			mServerManager.Log("Received add action [\"" + type + "\", " + macroId + ", \"" + command + "\"]");
			int actionId;
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					actionId = Command.SaveAction(-999999, type.Trim(), macroId, command.Trim());
					mServerManager.Log("Added action ID=" + actionId);
					return actionId;
				}
			return -999999;
		}
		public int UpdateAction(int actionId, string type, int macroId, string command)
		{
			mServerManager.Log("Received update action [" + actionId + ", \"" + type + "\", " + macroId +
				", \"" + command + "\"]");
			// Rejects the new-record id with an ArgumentException before any lock is taken, so an
			// update call cannot create a record.
			if (actionId == -999999)
				ThrowUpdateError("Action");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveAction(actionId, type.Trim(), macroId, command.Trim());
			return -999999;
		}

		public int AddDevice(string name, string address, string module, string image, int zoneId, 
			string adapter, string protocol, string notify, string options)
		{
			mServerManager.Log("Received add device [\"" + name + "\", \"" + address + "\", \"" + module + 
				"\", \"" + image + "\", " + zoneId + ", \"" + adapter + "\", \"" + protocol + "\", \"" +
				notify + "\", \"" + options + "\"]");
			int deviceId;
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					// The notify field is passed untrimmed, unlike the other text fields.
					deviceId = Command.SaveDevice(-999999, name.Trim(), address.Trim(), module.Trim(), 
						image.Trim(), zoneId, adapter.Trim(), protocol.Trim(), notify, options.Trim());
					mServerManager.Log("Added device ID=" + deviceId);
					return deviceId;
				}
			return -999999;
		}
		public int UpdateDevice(int deviceId, string name, string address, string module, string image, int zoneId,
			string adapter, string protocol, string notify, string options) 
		{
			mServerManager.Log("Received update device [" + deviceId + ", \"" + name + "\", \"" + address + 
				"\", \"" + module + "\", \"" + image + "\", " + zoneId + ", \"" + adapter + "\", \"" + protocol + 
				"\", \"" + notify + "\", \"" + options + "\"]");
			if (deviceId == -999999)
				ThrowUpdateError("Device");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveDevice(deviceId, name.Trim(), address.Trim(), module.Trim(), image.Trim(), 
						zoneId, adapter.Trim(), protocol.Trim(), notify, options.Trim());
			return -999999;
		}
		/// <summary>
		/// Write calls pass true to CheckAndWait, so they are paced between database opens. A false
		/// result means refused.
		/// </summary>
		public bool MoveDeviceToNewZone(int deviceId, int newZoneId)
		{
			mServerManager.Log("Received move device to new zone [" + deviceId + ", " + newZoneId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.MoveDeviceToNewZone(deviceId, newZoneId);
			return false;
		}

		/// <summary>
		/// The id, enable and ordering lists arrive as strings and are passed to Command unchanged,
		/// without trimming.
		/// </summary>
		public bool SaveTriggerOrder(int macroId, string trigIds, string enab, string orderingStr)
		{
			mServerManager.Log("Received update trigger order [" + macroId + ", \"" + trigIds + "\", \"" + enab + 
								"\", \"" + orderingStr + "\"]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveTriggerOrder(macroId, trigIds, enab, orderingStr);
			return false;
		}
		public bool SaveActionOrder(int macroId, string actionsIds, string enab, string orderingStr)
		{
			mServerManager.Log("Received update action order [" + macroId + ", \"" + actionsIds + "\", \"" + enab + 
								"\", \"" + orderingStr + "\"]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveActionOrder(macroId, actionsIds, enab, orderingStr);
			return false;
		}
		public bool SaveDeviceOrder(int zoneId, string orderingStr)
		{
			mServerManager.Log("Received update device order [" + zoneId + ", \"" + orderingStr + "\"]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveDeviceOrder(zoneId, orderingStr);
			return false;
		}

		public int AddMacro(string name, int zoneId, string image, bool manual)
		{
			mServerManager.Log("Received add macro [\"" + name + "\", " + zoneId + ", \"" + 
								image + "\", " + ApiUtil.BoolToStr(manual) + "]");
			int macId;
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					macId = Command.SaveMacro(-999999, name.Trim(), zoneId, image.Trim(), manual);
					mServerManager.Log("Added macroId ID=" + macId);
					return macId;
				}
			return -999999;
		}
		public int UpdateMacro(int macroId, string name, int zoneId, string image, bool manual)
		{
			mServerManager.Log("Received update macro [" + macroId + ", \"" + name + "\", " + zoneId + ", \"" + 
								image + "\", " + ApiUtil.BoolToStr(manual) + "]");
			if (macroId == -999999)
				ThrowUpdateError("Macro");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveMacro(macroId, name.Trim(), zoneId, image.Trim(), manual);
			return -999999;
		}
		public bool SaveMacroEnab(string macrosIds, string enab, string orderingStr)
		{
			mServerManager.Log("Received save macro enable [\"" + macrosIds + "\", \"" + enab + "\", \"" + orderingStr + "\"]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveMacroEnab(macrosIds, enab, orderingStr);
			return false;
		}

		public int AddZone(string name)
		{
			mServerManager.Log("Received add zone [\"" + name + "\"]");
			int zoneId;
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					zoneId = Command.SaveZone(-999999, name.Trim());
					mServerManager.Log("Added zone ID=" + zoneId);
					return zoneId;
				}
			return -999999;
		}
		public int UpdateZone(int zoneId, string name)
		{
			mServerManager.Log("Received update zone [" + zoneId + ", \"" + name + "\"]");
			if (zoneId == -999999)
				ThrowUpdateError("Zone");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveZone(zoneId, name.Trim());
			return -999999;
		}
		public bool SaveZoneOrder(string orderingStr)
		{
			mServerManager.Log("Received update zone order [\"" + orderingStr + "\"]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveZoneOrder(orderingStr);
			return false;
		}

		public int AddTrigger(string name, int macroId)
		{
			mServerManager.Log("Received add trigger [\"" + name + "\", " + macroId + "]");
			int trigId;
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					trigId = Command.SaveTrigger(-999999, name.Trim(), macroId);
					mServerManager.Log("Added trigger ID=" + trigId);
					return trigId;
				}
			return -999999;
		}
		public int UpdateTrigger(int trigId, string name, int macroId)
		{
			mServerManager.Log("Received update trigger [" + trigId + ", \"" + name + "\", " + macroId + "]");
			if (trigId == -999999)
				ThrowUpdateError("Trigger");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveTrigger(trigId, name.Trim(), macroId);
			return -999999;
		}

		public int AddCondition(string condType, int trigId, string condExpr)
		{
			mServerManager.Log("Received add condition [\"" + condType + "\", " + trigId + ", " + condExpr + "]");
			int condId;
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					condId = Command.SaveCondition(-999999, condType.Trim(), trigId, condExpr.Trim());
					mServerManager.Log("Added condition ID=" + condId);
					return condId;
				}
			return -999999;
		}
		public int UpdateCondition(int condId, string condType, int trigId, string condExpr)
		{
			mServerManager.Log("Received update condition [" + condId + ", \"" + condType + "\", " + trigId + 
				", \"" + condExpr + "\"]");
			if (condId == -999999)
				ThrowUpdateError("Condition");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveCondition(condId, condType.Trim(), trigId, condExpr.Trim());
			return -999999;
		}

		public int DeleteTrigger(int trigId)
		{
			mServerManager.Log("Received delete trigger [" + trigId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.DeleteTrigger(trigId);
			return -999999;
		}
		public int DeleteCondition(int condId)
		{
			mServerManager.Log("Received delete condition [" + condId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.DeleteCondition(condId);
			return -999999;
		}
		public int DeleteAction(int actionId)
		{
			mServerManager.Log("Received delete action [" + actionId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.DeleteAction(actionId);
			return -999999;
		}
		public int DeleteDevice(int deviceId)
		{
			mServerManager.Log("Received delete device [" + deviceId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					// Convert.ToInt32 on an int returns the same value. The id is used as a key
					// into DevicesList, and Command.DeleteDevice receives the device object rather
					// than the id.
					int idNum = Convert.ToInt32(deviceId);
					return Command.DeleteDevice(mServerManager.DevicesList[idNum]);
				}
			return -999999;
		}
		public int DeleteMacro(int macroId)
		{
			mServerManager.Log("Received delete macro [" + macroId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					// Same lookup pattern as DeleteDevice, against MacrosList.
					int idNum = Convert.ToInt32(macroId);
					return Command.DeleteMacro(mServerManager.MacrosList[idNum]);
				}
			return -999999;
		}
		public int DeleteZone(int zoneId)
		{
			mServerManager.Log("Received delete zone [" + zoneId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.DeleteZone(zoneId);
			return -999999;
		}

		/// <summary>
		/// Unpaced read check. A false result covers both a refused gate and a disallowed delete.
		/// </summary>
		public bool IsDeleteZoneAllowed(int zoneId)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return Command.IsDeleteZoneAllowed(zoneId);
			return false;
		}
		public bool IsDeleteDeviceAllowed(int deviceId)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return Command.IsDeleteDeviceAllowed(deviceId);
			return false;
		}

		#endregion

		#region Macro management functions

		/// <summary>
		/// Logs an error and returns false for an unknown id. The macro calls then return false
		/// without taking the lock.
		/// </summary>
		private bool CheckMacroExist(int macId)
		{
			if (!mServerManager.MacrosList.ContainsKey(macId))
			{
				mServerManager.LogErr( "The specified macro (id=" + macId + ") does not exist.");
				return false;
			}
			return true;
		}
		/// <summary>
		/// Runs the macro as if started by the default manual trigger. The existence check runs
		/// after CheckAndWait has released the lock, and the lock is then taken again for the
		/// lookup and execution.
		/// </summary>
		public bool RunMacro(int macroId)
		{
			var macId = Convert.ToInt32(macroId);
			if (CheckAndWait(false))
				if (CheckMacroExist(macId))
					lock (_synchLock)
					{
						var macro = mServerManager.MacrosList[macId];
						var result = macro.ExecMacroOperation(EMacroOperation.RUN, mServerManager.TriggersList[SrvUtil.DEFAULT_MANUAL_TRIGGER]);
						// Keeps the lock for DBOPN_SLEEP ms after starting the macro, before any
						// other gated call can get in.
						Thread.Sleep(DBOPN_SLEEP);
						return result;
					}
			return false;
		}
		/// <summary>
		/// Pause and stop follow the same steps as RunMacro, without the extra sleep.
		/// </summary>
		public bool PauseMacro(int macroId)
		{
			var macId = Convert.ToInt32(macroId);
			if (CheckAndWait(false))
				if (CheckMacroExist(macId))
					lock (_synchLock)
					{
						var macro = mServerManager.MacrosList[macId];
						return macro.ExecMacroOperation(EMacroOperation.PAUSE, mServerManager.TriggersList[SrvUtil.DEFAULT_MANUAL_TRIGGER]);
					}
			return false;
		}
		public bool StopMacro(int macroId)
		{
			var macId = Convert.ToInt32(macroId);
			if (CheckAndWait(false))
				if (CheckMacroExist(macId))
					lock (_synchLock)
					{
						var macro = mServerManager.MacrosList[macId];
						return macro.ExecMacroOperation(EMacroOperation.STOP, mServerManager.TriggersList[SrvUtil.DEFAULT_MANUAL_TRIGGER]);
					}
			return false;
		}

		#endregion

		#region Activation & Registration functions

		/// <summary>
		/// Activation calls are unpaced. Their refusal values differ: -999999 here, and -1 for web
		/// activation and deactivation.
		/// </summary>
		public int SendActivationKey(string activationKey)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return mServerManager.SendActivationKey(activationKey);
			return -999999;
		}

		public int DoWebActivation()
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return mServerManager.ApplyWebActivation();
			return -1;
		}

		public int DoWebDeactivation()
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return mServerManager.ApplyWebDeactivation();
			return -1;
		}

		public string GetActivationString()
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return mServerManager.GetActivationString();
			return string.Empty;
		}
		public string GetRegisteredUser()
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return mServerManager.GetRegisteredUser();
			return string.Empty;
		}

		#endregion

		#region Advanced configuration functions

		/// <summary>
		/// Configuration writes are paced like entity writes. A result of -999999 or false means
		/// refused.
		/// </summary>
		public int AddConfigGroup(string title, string description, bool visible)
		{
			mServerManager.Log("Received add configuration group [\"" + title + "\", \"" + 
							   description + "\", " + ApiUtil.BoolToStr(visible) + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return mServerManager.AddConfigGroup(title, description, visible);
			return -999999;
		}
		/// <summary>
		/// Unlike AddConfigGroup, this request is not logged before it is applied.
		/// </summary>
		public int AddConfigItem(int groupId, char accessRight, char dataType, string title, string key, 
					string val, string description, string selectList)
		{
			if (CheckAndWait(true))
				lock (_synchLock)
					return mServerManager.AddConfigItem(groupId, accessRight, dataType, title, key, val, description, selectList);
			return -999999;
		}

		/// <summary>
		/// The trailing true is a fixed flag passed to the manager's setter.
		/// </summary>
		public bool SetConfigItemValue(int groupId, string key, string val)
		{
			if (CheckAndWait(true))
				lock (_synchLock)
					return mServerManager.SetConfigItemValue(groupId, key, val, true);
			return false;
		}

		#endregion

		#region Commands management functions

		public int DeleteCommand(int cmdId)
		{
			mServerManager.Log("Received delete command[" + cmdId + "]");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.DeleteCommand(cmdId);
			return -999999;
		}

		/// <summary>
		/// Commands follow the same Add and Update pattern, with -999999 as the new-record id.
		/// </summary>
		public int AddCommand(string name, char ofType, string typeName, string command)
		{
			mServerManager.Log("Received add command [\"" + name + "\", '" + ofType + "', \"" + 
				typeName + "\", \"" + command + "\"]");
			int cmdId;
			if (CheckAndWait(true))
				lock (_synchLock)
				{
					cmdId = Command.SaveCommand(-999999, name.Trim(), ofType, typeName.Trim(), command.Trim());
					mServerManager.Log("Added command ID=" + cmdId);
					return cmdId;
				}
			return -999999;
		}
		public int UpdateCommand(int cmdId, string name, char ofType, string typeName, string command)
		{
			mServerManager.Log("Received update command [" + cmdId + ", \"" + name + "\", '" + ofType + "', \"" + 
				typeName + "\", \"" + command + "\"]");
			if (cmdId == -999999)
				ThrowUpdateError("Command");
			if (CheckAndWait(true))
				lock (_synchLock)
					return Command.SaveCommand(cmdId, name.Trim(), ofType, typeName.Trim(), command.Trim());
			return -999999;
		}

		public bool IsDeleteCommandAllowed(int cmdId)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					return Command.IsDeleteCommandAllowed(cmdId);
			return false;
		}

		/// <summary>
		/// Looks up the device, then finds its adapter driver by the device's Adapter name and
		/// casts it to IIrAdapterDriver. An unknown device gives false. A driver without that
		/// interface makes the cast throw an InvalidCastException.
		/// </summary>
		public bool StartIrLearning(int deviceId)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
				{
					var adp = mServerManager._getDeviceById(deviceId);
					if (adp != null)
					{
						var baseDrv = mServerManager._getAdapter(adp.Adapter);
						mServerManager.LogDbg(baseDrv.BaseName + ": entered learning mode.");
						return ((IIrAdapterDriver)baseDrv).StartIrLearning(adp);
					}
				}
			return false;
		}
		public bool StopIrLearning(int deviceId)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
				{
					var adp = mServerManager._getDeviceById(deviceId);
					if (adp != null)
					{
						var baseDrv = mServerManager._getAdapter(adp.Adapter);
						mServerManager.LogDbg(baseDrv.BaseName + ": exited learning mode.");
						return ((IIrAdapterDriver)baseDrv).StopIrLearning(adp);
					}
				}
			return false;
		}
		/// <summary>
		/// Same lookup as StartIrLearning. The code string is passed to the driver unchanged.
		/// </summary>
		public bool TestIrCode(int deviceId, string ccfCode)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
				{
					var adp = mServerManager._getDeviceById(deviceId);
					if (adp != null)
					{
						var baseDrv = mServerManager._getAdapter(adp.Adapter);
						return ((IIrAdapterDriver)baseDrv).TestIrCode(adp, ccfCode);
					}
				}
			return false;
		}
		#endregion

		/// <summary>
		/// Client messages are forwarded to the manager only when the gate lets them through.
		/// Otherwise they are dropped, and the caller gets no result either way.
		/// </summary>
		public void MessageToServer(AuServerEventMsg msg)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
					mServerManager.MessageFromClient(msg);
		}

		#region Device enrollment functions

		/// <summary>
		/// Enrollment calls name a driver by its base name and return nothing, so a refused gate
		/// gives the caller no signal.
		/// </summary>
		public void BeginDeviceEnrollment(string baseDriverName)
		{
			if (!CheckAndWait(false))
				return;
			lock (_synchLock)
			{
				var baseDrv = mServerManager._getAdapter(baseDriverName);
				baseDrv.BeginDeviceEnrollment();
			}
		}
		public void AbortDeviceEnrollment(string baseDriverName)
		{
			if (!CheckAndWait(false))
				return;
			// This call reaches the driver after the gate without taking _synchLock again, unlike
			// the other three enrollment calls.
			var baseDrv = mServerManager._getAdapter(baseDriverName);
			baseDrv.AbortDeviceEnrollment();
		}
		public void BeginDeviceUnenrollment(string baseDriverName)
		{
			if (!CheckAndWait(false))
				return;
			lock (_synchLock)
			{
				var baseDrv = mServerManager._getAdapter(baseDriverName);
				baseDrv.BeginDeviceUnenrollment();
			}
		}
		public void AbortDeviceUnenrollment(string baseDriverName)
		{
			if (!CheckAndWait(false))
				return;
			lock (_synchLock)
			{
				var baseDrv = mServerManager._getAdapter(baseDriverName);
				baseDrv.AbortDeviceUnenrollment();
			}
		}

		#endregion

		#region Software update functions

		/// <summary>
		/// The update functions skip CheckAndWait and the lock and call the manager directly.
		/// </summary>
		public string GetWebVersion()
		{
			return mServerManager.GetWebVersion().ToString();
		}

		public bool IsNewUpdateAvail() { return mServerManager.IsNewUpdateAvail(); }

		public void PerformWebUpdate() { mServerManager.PerformWebUpdate(); }

		#endregion

		#region UI functions

		/// <summary>
		/// Reads the UI_STYLESHEET preference and returns its value, without going through the
		/// gate.
		/// </summary>
		public string GetCurrentCSS()
		{
			var cfg = mServerManager._getConfigItem(ECfgGroup.Preferences, "UI_STYLESHEET");
			return cfg.Value;
		}

		#endregion

		#region Camera functions

		/// <summary>
		/// withinHours is cast straight to ETimeRange, and imgTypeStr is parsed case-insensitively
		/// into EImageType. A parse failure or a driver exception is caught and returns null, as do
		/// a non-camera adapter and a refused gate.
		/// </summary>
		public string[] GetCamFilesList(string adapterBaseName, int withinHours, string imgTypeStr)
		{
			if (CheckAndWait(false))
				lock (_synchLock)
				{
					var baseDrv = mServerManager._getAdapter(adapterBaseName);
					if (baseDrv is ICameraDriver)
						try
						{
							var imgType = (EImageType)Enum.Parse(typeof(EImageType), imgTypeStr, true);
							return ((ICameraDriver)baseDrv).GetCamFilesList((ETimeRange)withinHours, imgType);
						}
						catch { }
				}
			return null;
		}

		/// <summary>
		/// Runs without the gate or the lock. Adapters that are not camera drivers are ignored.
		/// </summary>
		public void DeleteCamFiles(string adapterBaseName, string[] filesToDelete)
		{
			var baseDrv = mServerManager._getAdapter(adapterBaseName);
			if (baseDrv is ICameraDriver)
				((ICameraDriver)baseDrv).DeleteCamFiles(filesToDelete);
		}

		#endregion

		#region User access controls

		/// <summary>
		/// userId must be a GUID string, because new Guid parses it and throws otherwise. The
		/// user's access level is returned only when the user exists and PinOK accepts the pin;
		/// every other case gives Deny.
		/// </summary>
		public EUserAccessLevel GetUserAccessLevel(string userId, string pin)
		{
			var user = Db.UserAccount.GetUserByGuid(new System.Guid(userId));
			if (user != null && user.PinOK(pin))
				return user.AccessLevel;
			return EUserAccessLevel.Deny;
		}
		#endregion

	}
}
