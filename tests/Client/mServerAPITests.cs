using System;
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

		private static mServerAPI Connect(ManualResetEvent seen, AuServerEventReason reason)
		{
			mServerAPI api = new mServerAPI("Client tests");
			api.Initialize();
			api.MessageArrived += delegate(AuServerEventMsg msg) { if (msg.Reason == reason) seen.Set(); };
			return api;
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
		}

		[Fact]
		public void AnotherClientsZoneChangesArriveAndTheListFollows()
		{
			ManualResetEvent added = new ManualResetEvent(false), deleted = new ManualResetEvent(false);
			using (mServerAPI api = Connect(added, AuServerEventReason.INSERT_ZONE))
			{
				api.MessageArrived += delegate(AuServerEventMsg msg) { if (msg.Reason == AuServerEventReason.DELETE_ZONE) deleted.Set(); };
				int zoneId = OtherClient().AddZone("Client event zone");
				Assert.True(added.WaitOne(10000));
				Assert.Equal("Client event zone", api.ZonesList[zoneId].Name);

				OtherClient().DeleteZone(zoneId);
				Assert.True(deleted.WaitOne(10000));
				Assert.False(api.ZonesList.ContainsKey(zoneId));
			}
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
