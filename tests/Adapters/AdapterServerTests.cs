using System.Xml;
using mHome.Tests.Server;
using Xunit;

namespace mHome.Tests.Adapters
{
	/// <summary>
	/// The "server" collection keeps every test that drives the one running server from running in
	/// parallel with another.
	/// </summary>
	[Collection("server")]
	public class AdapterServerTests
	{
		private readonly ServerFixture _fx;
		public AdapterServerTests(ServerFixture fx) { _fx = fx; }

		[Fact]
		public void Every_adapter_loads_and_takes_a_device_of_its_protocol_while_its_port_is_absent()
		{
			// adapter, module, address, protocol, options
			string[][] devices =
			{
				new[] { "ADEMCO", "ADEMCO_PANEL", "1", "ADEMCO", "" },
				new[] { "DSCPS", "DSC_PANEL", "1", "DSC", "" },
				new[] { "ELKM1", "ELKM1_PANEL", "1", "ELKM1", "" },
				new[] { "HAIRC", "HAIRC_THERMOSTAT", "1", "HAIRC", "" },
				new[] { "PROLIPHIX", "PROLIPHIX_THERMOSTAT", "127.0.0.1", "PROLIPHIX", "1|admin|admin" },
				new[] { "RAV232", "RAKO_DIMMER", "5:1", "RAKO", "" },
				new[] { "IPCAMDRV", "IPCAM", "127.0.0.1", "IPCAM", "1|admin|admin" },
				new[] { "CM11A", "X10_LAMP", "D1", "X10", "" },
				new[] { "CM15A", "X10_LAMP", "D2", "X10", "" },
				new[] { "CM17A", "X10_APPLIANCE", "D3", "X10", "" },
				new[] { "1132X", "X10_LAMP", "D4", "X10", "" },
				new[] { "2414E", "EZRAIN", "1A.2B.3C", "INSTEON", "" },
			};
			// All devices go into one zone; each failed AddDevice is reported with its adapter
			// name as the assertion message.
			int zone = _fx.Server.AddZone("Adapters zone");
			foreach (string[] d in devices)
				Assert.True(_fx.Server.AddDevice(d[0] + " device", d[2], d[1], "", zone, d[0], d[3], "", d[4]) >= 0, d[0]);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(_fx.Server.GetXmlDataSet());
			foreach (string[] d in devices)
			{
				// The adapter must be marked load='Y' even though no port or host of its own is
				// answering.
				Assert.NotNull(doc.SelectSingleNode("//adapter[@base='" + d[0] + "' and @load='Y']"));
				Assert.NotNull(doc.SelectSingleNode("/mControlDatabase/Devices/Device[name='" + d[0] + " device']"));
			}
			// A ping after all the adds shows the server still answers with every adapter loaded.
			Assert.True(_fx.Server.Ping(System.Environment.MachineName));
		}
	}
}
