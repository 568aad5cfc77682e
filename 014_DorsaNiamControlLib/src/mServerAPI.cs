using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Xml;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mControl.Lib
{
	/// <summary>
	/// The clients' link to mServer over remoting: forwards their calls to the server and serves
	/// the server's data set as typed lists, which follow the change events the server broadcasts.
	/// </summary>
	public sealed class mServerAPI : IDisposable
	{
		private const string CHANNEL_NAME = "mAuServerURI.tcp";
		private const string SERVER_URL = "tcp://localhost:29992/mAuServerURI";

		private static readonly object _remotingLock = new object();
		private static bool _remotingConfigured = false;

		private string _clientName;
		private IAuServerExt _auServer = null;
		private BroadcastEventWrapper _evRepeater = null;
		private MControlData _data = null;

		/// <summary>
		/// Raised for every server event, after the lists have taken the change in.
		/// </summary>
		public event MessageArrivedHandler MessageArrived;

		public mServerAPI(string clientName)
		{
			_clientName = clientName;
		}

		#region Connection

		/// <summary>
		/// Connects to the server, loads its data set and listens to its events. With no server
		/// running the remoting call fails here with a SocketException.
		/// </summary>
		public void Initialize()
		{
			_auServer = (IAuServerExt)Activator.GetObject(typeof(IAuServerExt), GetServerUrl());
			try
			{
				int retries = 3;
				while (!_auServer.Ping(_clientName) && (retries--) > 0)
					Thread.Sleep(100);
			}
			catch (RemotingException)
			{
				// Mono's TCP channel reports a refused connection as a RemotingException; the
				// callers look for the SocketException that .NET's channel raises.
				throw new SocketException((int)SocketError.ConnectionRefused);
			}

			_data = new MControlData(_auServer.GetXmlDataSet());
			_evRepeater = new BroadcastEventWrapper(new MessageArrivedHandler(OnServerMessage));
			_auServer.MessageArrived += new MessageArrivedHandler(_evRepeater.LocallyHandleMessageArrived);
		}

		/// <summary>
		/// The server's address: a client entry of the program's remoting configuration (its
		/// .config file), else the local server. The TCP channel that also takes the server's
		/// event calls is registered as the web site's client does it.
		/// </summary>
		private static string GetServerUrl()
		{
			lock (_remotingLock)
			{
				string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
				if (!_remotingConfigured && File.Exists(configFile))
				{
					try
					{
						RemotingConfiguration.Configure(configFile, false);
					}
					catch (RemotingException)
					{
					}
				}
				_remotingConfigured = true;

				if (ChannelServices.GetChannel(CHANNEL_NAME) == null)
				{
					BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
					serverProvider.TypeFilterLevel = TypeFilterLevel.Low;
					IDictionary props = new Hashtable();
					props["name"] = CHANNEL_NAME;
					props["port"] = "0";
					props["priority"] = "15";
					props["secure"] = "false";
					ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider), false);
				}
			}

			foreach (WellKnownClientTypeEntry wlt in RemotingConfiguration.GetRegisteredWellKnownClientTypes())
			{
				if (wlt.ObjectUrl.StartsWith("tcp://") && wlt.ObjectUrl.EndsWith("/mAuServerURI"))
					return wlt.ObjectUrl;
			}
			return SERVER_URL;
		}

		/// <summary>
		/// Brings the lists in line with a server event, then hands the event on to the client.
		/// A message that does not parse leaves the lists as they were.
		/// </summary>
		private void OnServerMessage(AuServerEventMsg msg)
		{
			MControlData data = _data;
			if (data != null)
			{
				try
				{
					XmlNode node = null;
					if (!string.IsNullOrEmpty(msg.Message))
					{
						XmlDocument xDoc = new XmlDocument();
						xDoc.LoadXml(msg.Message);
						node = xDoc.DocumentElement;
					}

					switch (msg.Reason)
					{
					case AuServerEventReason.INSERT_ZONE:
					case AuServerEventReason.CHANGE_ZONE:
						data.AddReplaceZone(node);
						break;
					case AuServerEventReason.DELETE_ZONE:
						data.DeleteZone(node);
						break;
					case AuServerEventReason.INSERT_DEVICE:
					case AuServerEventReason.CHANGE_DEVICE:
						data.AddReplaceDevice(node);
						break;
					case AuServerEventReason.DELETE_DEVICE:
						data.DeleteDevice(node);
						break;
					case AuServerEventReason.DEVICE_CHANGE_STATUS:
						data.UpdateDevicStatus(node);
						break;
					case AuServerEventReason.INSERT_MACRO:
					case AuServerEventReason.CHANGE_MACRO:
						data.AddReplaceMacro(node);
						break;
					case AuServerEventReason.DELETE_MACRO:
						data.DeleteMacro(node);
						break;
					case AuServerEventReason.MACRO_STARTED:
					case AuServerEventReason.MACRO_STOPPED:
					case AuServerEventReason.MACRO_PAUSED:
					case AuServerEventReason.MACRO_RESUMED:
						data.UpdateMacroStatus(node);
						break;
					case AuServerEventReason.INSERT_TRIGGER:
					case AuServerEventReason.CHANGE_TRIGGER:
						data.AddReplaceTrigger(node);
						break;
					case AuServerEventReason.DELETE_TRIGGER:
						data.DeleteTrigger(node);
						break;
					case AuServerEventReason.INSERT_CONDITION:
					case AuServerEventReason.CHANGE_CONDITION:
						data.AddReplaceCondition(node);
						break;
					case AuServerEventReason.DELETE_CONDITION:
						data.DeleteCondition(node);
						break;
					case AuServerEventReason.INSERT_ACTION:
					case AuServerEventReason.CHANGE_ACTION:
						data.AddReplaceAction(node);
						break;
					case AuServerEventReason.DELETE_ACTION:
						data.DeleteAction(node);
						break;
					case AuServerEventReason.INSERT_COMMAND:
					case AuServerEventReason.CHANGE_COMMAND:
						data.AddReplaceCommand(node);
						break;
					case AuServerEventReason.DELETE_COMMAND:
						data.DeleteCommand(node);
						break;
					case AuServerEventReason.INSERT_USER:
					case AuServerEventReason.CHANGE_USER:
						data.AddReplaceUser(node);
						break;
					case AuServerEventReason.DELETE_USER:
						data.DeleteUser(node);
						break;
					case AuServerEventReason.INSERT_BULK:
					case AuServerEventReason.DELETE_BULK:
					case AuServerEventReason.CHANGE_BULK:
						_data = new MControlData(_auServer.GetXmlDataSet());
						data.Dispose();
						break;
					}
				}
				catch (Exception)
				{
				}
			}

			MessageArrivedHandler handler = MessageArrived;
			if (handler != null)
				handler(msg);
		}

		#endregion

		#region Server calls

		/// <summary>The id the editor sends for a record that is new: the server wants Add* for it.</summary>
		private const int NEW_ID = -999999;

		public string GetXmlDataSet() { return _auServer.GetXmlDataSet(); }
		public void SendCommand(int devId, string command) { _auServer.SendCommand(devId, command); }
		public bool RunMacro(int macroId) { return _auServer.RunMacro(macroId); }
		public void MessageToServer(AuServerEventMsg msg) { _auServer.MessageToServer(msg); }

		public bool IsDeleteZoneAllowed(int zoneId) { return _auServer.IsDeleteZoneAllowed(zoneId); }
		public bool IsDeleteDeviceAllowed(int deviceId) { return _auServer.IsDeleteDeviceAllowed(deviceId); }

		public int UpdateZone(int zoneId, string name) { return zoneId == NEW_ID ? _auServer.AddZone(name) : _auServer.UpdateZone(zoneId, name); }
		public int DeleteZone(int zoneId) { return _auServer.DeleteZone(zoneId); }

		public int UpdateDevice(int deviceId, string name, string address, string module, string image, int zoneId,
					string adapter, string protocol, string notify, string options)
		{
			if (deviceId == NEW_ID)
				return _auServer.AddDevice(name, address, module, image, zoneId, adapter, protocol, notify, options);
			return _auServer.UpdateDevice(deviceId, name, address, module, image, zoneId, adapter, protocol, notify, options);
		}
		public int DeleteDevice(int deviceId) { return _auServer.DeleteDevice(deviceId); }
		public bool MoveDeviceToNewZone(int deviceId, int newZoneId) { return _auServer.MoveDeviceToNewZone(deviceId, newZoneId); }

		public int UpdateMacro(int macroId, string name, int zoneId, string image, bool manual)
		{
			return macroId == NEW_ID ? _auServer.AddMacro(name, zoneId, image, manual) : _auServer.UpdateMacro(macroId, name, zoneId, image, manual);
		}
		public int DeleteMacro(int macroId) { return _auServer.DeleteMacro(macroId); }

		public int UpdateTrigger(int trigId, string name, int macroId) { return trigId == NEW_ID ? _auServer.AddTrigger(name, macroId) : _auServer.UpdateTrigger(trigId, name, macroId); }
		public int DeleteTrigger(int trigId) { return _auServer.DeleteTrigger(trigId); }

		public int UpdateCondition(int condId, string condType, int trigId, string condExpr)
		{
			return condId == NEW_ID ? _auServer.AddCondition(condType, trigId, condExpr) : _auServer.UpdateCondition(condId, condType, trigId, condExpr);
		}
		public int DeleteCondition(int condId) { return _auServer.DeleteCondition(condId); }

		public int UpdateAction(int actionId, string type, int macroId, string command)
		{
			return actionId == NEW_ID ? _auServer.AddAction(type, macroId, command) : _auServer.UpdateAction(actionId, type, macroId, command);
		}
		public int DeleteAction(int actionId) { return _auServer.DeleteAction(actionId); }

		public int UpdateCommand(int cmdId, string name, char ofType, string typeName, string command)
		{
			return cmdId == NEW_ID ? _auServer.AddCommand(name, ofType, typeName, command) : _auServer.UpdateCommand(cmdId, name, ofType, typeName, command);
		}

		#endregion

		#region Data lists

		public Hashtable SystemItemsHash { get { return _data.SystemItems; } }
		public mSortedList<int, Zone> ZonesList { get { return _data.Zones; } }
		public mSortedList<int, Device> DevicesList { get { return _data.Devices; } }
		public mSortedList<string, Adapter> AdaptersList { get { return _data.Adapters; } }
		public mSortedList<string, DeviceModule> DeviceModulesList { get { return _data.DeviceModules; } }
		public mSortedList<int, Macro> MacrosList { get { return _data.Macros; } }
		public mSortedList<int, MacroTrigger> TriggersList { get { return _data.MacroTriggers; } }
		public mSortedList<int, TriggerCondition> ConditionsList { get { return _data.TriggerConditions; } }
		public mSortedList<int, MacroAction> ActionsList { get { return _data.MacroActions; } }
		public mSortedList<int, Command> CommandsList { get { return _data.Commands; } }

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Stops listening to the server and empties the lists. Safe after a failed Initialize and
		/// with the server gone.
		/// </summary>
		public void Dispose()
		{
			if (_auServer != null && _evRepeater != null)
			{
				try
				{
					_auServer.MessageArrived -= new MessageArrivedHandler(_evRepeater.LocallyHandleMessageArrived);
				}
				catch (Exception)
				{
				}
			}
			if (_data != null)
				_data.Dispose();
			_evRepeater = null;
			_auServer = null;
		}

		#endregion
	} // mServerAPI
} // DorsaNia.mControl.Lib
