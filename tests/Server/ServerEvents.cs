using System;
using System.Collections.Generic;
using System.Threading;
using DorsaNia.mHome.Api;
using DorsaNia.mServer;
using DorsaNia.mServer.Api;

namespace mHome.Tests.Server
{
	/// <summary>
	/// A client subscribed to the server's events, as the web site and the editor subscribe.
	/// </summary>
	internal sealed class ServerEvents
	{
		private readonly List<AuServerEventMsg> _msgs = new List<AuServerEventMsg>();

		public ServerEvents(IAuServerExt server)
		{
			BroadcastEventWrapper w = new BroadcastEventWrapper(delegate(AuServerEventMsg m) { lock (_msgs) { _msgs.Add(m); Monitor.PulseAll(_msgs); } });
			server.MessageArrived += w.LocallyHandleMessageArrived;
		}

		/// <summary>Waits for an event of this reason whose XML holds the text.</summary>
		public bool WaitFor(AuServerEventReason reason, string text, int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			lock (_msgs)
				while (true)
				{
					foreach (AuServerEventMsg m in _msgs)
						if (m.Reason == reason && m.Message.Contains(text))
							return true;
					int left = (int)(end - DateTime.Now).TotalMilliseconds;
					if (left <= 0 || !Monitor.Wait(_msgs, left))
						return false;
				}
		}

		public static string Id(int id) { return "<id>" + id + "</id>"; }
	}

	/// <summary>
	/// Runs in the server's AppDomain: a device reports a change, as an adapter reports it.
	/// </summary>
	public sealed class DeviceProbe : MarshalByRefObject
	{
		public void Report(int devId, string prop, string val)
		{
			mServerManager.DevicesList[devId].DeviceCommandReceived(new DeviceChangeEvent(prop, val));
		}
	}
}
