using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using DorsaNia.mControl.Lib;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Client
{
	/// <summary>
	/// The client library against the running server: mServerAPI as the editor and the Media
	/// Center add-ins use it, and a second remoting client as the web site reaches the server.
	/// </summary>
	[Collection("server")]
	public class mServerAPITests
	{
		private static IAuServerExt OtherClient()
		{
			return (IAuServerExt)Activator.GetObject(typeof(IAuServerExt), "tcp://localhost:29992/mAuServerURI");
		}

		/// <summary>
		/// An mServerAPI connection that notes the reasons of the events it hands on.
		/// </summary>
		private sealed class Client : IDisposable
		{
			public readonly mServerAPI Api = new mServerAPI("Client tests");
			private readonly List<AuServerEventReason> _seen = new List<AuServerEventReason>();

			public Client()
			{
				Api.Initialize();
				Api.MessageArrived += delegate(AuServerEventMsg m) { lock (_seen) { _seen.Add(m.Reason); Monitor.PulseAll(_seen); } };
			}

			public bool WaitFor(AuServerEventReason reason)
			{
				lock (_seen)
					while (!_seen.Remove(reason))
						if (!Monitor.Wait(_seen, 10000))
							return false;
				return true;
			}

			public void Dispose() { Api.Dispose(); }
		}

		[Fact]
		public void ConnectLoadsTheDataSetIntoTheLists()
		{
			int zoneId = OtherClient().AddZone("Client load zone");
			using (mServerAPI api = new mServerAPI("Client tests"))
			{
				api.Initialize();
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(api.GetXmlDataSet());
				Assert.Equal("Client load zone", api.ZonesList[zoneId].Name);
				Assert.Equal(doc.SelectNodes("/mControlDatabase/Zones/Zone").Count, api.ZonesList.Count);
				Assert.Equal(doc.SelectNodes("/mControlDatabase/Devices/Device").Count, api.DevicesList.Count);
				Assert.Equal(doc.SelectNodes("/mControlDatabase/Adapters/adapter").Count, api.AdaptersList.Count);
				Assert.Equal(doc.SelectSingleNode("/mControlDatabase/SystemItems").ChildNodes.Count, api.SystemItemsHash.Count);
			}
			OtherClient().DeleteZone(zoneId);
		}

		[Fact]
		public void AnotherClientsZoneChangesArriveAndTheListFollows()
		{
			IAuServerExt other = OtherClient();
			using (Client c = new Client())
			{
				int a = other.AddZone("Client zone A"), b = other.AddZone("Client zone B");
				Assert.True(c.WaitFor(AuServerEventReason.INSERT_ZONE) && c.WaitFor(AuServerEventReason.INSERT_ZONE));
				Assert.Equal("Client zone A", c.Api.ZonesList[a].Name);
				Assert.True(c.Api.ZonesList[b].Order > c.Api.ZonesList[a].Order);

				// A reorder comes as a bulk change: the lists are loaded again.
				Assert.True(other.SaveZoneOrder("z" + b + ",z" + a));
				Assert.True(c.WaitFor(AuServerEventReason.CHANGE_BULK));
				Assert.Equal(new[] { 0, 1 }, new[] { c.Api.ZonesList[b].Order, c.Api.ZonesList[a].Order });

				other.DeleteZone(a);
				Assert.True(c.WaitFor(AuServerEventReason.DELETE_ZONE));
				Assert.False(c.Api.ZonesList.ContainsKey(a));
				other.DeleteZone(b);
			}
		}

		[Fact]
		public void AMacroRunReachesTheServerAndItsStatusFollows()
		{
			IAuServerExt other = OtherClient();
			// The server skips a macro start within 2 s of the last one, and a fresh server counts
			// that from its own start.
			Thread.Sleep(2500);
			int mac = other.AddMacro("Client macro", 0, "", true);
			other.AddAction("DELAY", mac, "0:00:30|0");
			using (Client c = new Client())
			{
				string before = c.Api.MacrosList[mac].Status;
				Assert.True(c.Api.RunMacro(mac));
				Assert.True(c.WaitFor(AuServerEventReason.MACRO_STARTED));
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(c.Api.GetXmlDataSet());
				string running = doc.SelectSingleNode("/mControlDatabase/Macros/Macro[id=" + mac + "]/status").InnerText;
				Assert.NotEqual(before, running);
				Assert.Equal(running, c.Api.MacrosList[mac].Status);
			}
			other.StopMacro(mac);
			other.DeleteMacro(mac);
		}

		/// <summary>
		/// With no server at the configured address, Initialize ends in the SocketException the
		/// callers catch. Runs in its own application domain, whose config file names a free port.
		/// </summary>
		[Fact]
		public void ConnectingWithNoServerGivesASocketException()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			string config = Path.GetTempFileName();
			File.WriteAllText(config, "<configuration><system.runtime.remoting><application><client>" +
				"<wellknown type=\"DorsaNia.mServer.Api.IAuServerExt, DorsaNia.mServer.Api\" url=\"tcp://localhost:" + port +
				"/mAuServerURI\" /></client></application></system.runtime.remoting></configuration>");
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = config;
			AppDomain domain = AppDomain.CreateDomain("no server", null, setup);
			try
			{
				Assert.Throws<SocketException>(() => domain.DoCallBack(() => new mServerAPI("Client tests").Initialize()));
			}
			finally
			{
				AppDomain.Unload(domain);
				File.Delete(config);
			}
		}
	}
}
