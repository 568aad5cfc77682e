/*
 * Drives light and thermostat adapters through the running server. Each device talks to a StandIn
 * process that prints every frame it receives as an "RX ..." line and takes device-side events on
 * its standard input. A test adds the device in a zone of its own, starts the StandIn, and
 * restarts the server when the adapter has to open a serial link that StandIn makes. It then sends
 * commands through the remote API and checks two things: the frames the device received, and the
 * status the server reports back through its events or its data set.
 */
using DorsaNia.mHome.Api;
using mHome.Tests.Server;
using Xunit;

namespace mHome.Tests.DeviceJobs
{
	/// <summary>
	/// Lights and thermostats through the server, each against its stand-in (stubs/devices).
	/// </summary>
	[Collection("server")]
	public class LightAndThermostatDeviceTests
	{
		/// <summary>
		/// Shared server fixture from the "server" collection, so these tests run against the same
		/// server as the other server tests and never in parallel with them.
		/// </summary>
		private readonly ServerFixture _fx;
		public LightAndThermostatDeviceTests(ServerFixture fx) { _fx = fx; }

		[Fact]
		public void Rako_channel_goes_on_from_a_macro_action_and_off_from_the_remote_api()
		{
			// The port "COM4" passed below names the link the StandIn makes in the server's folder
			// (see StandIn.Port), so the adapter finds it under that name.
			int dev = StandIn.AddDevice(_fx, "Rako light", "5:1", "RAKO_DIMMER", "RAV232", "RAKO", "");
			int mac = _fx.Server.AddMacro("Rako on", 0, "", true);
			_fx.Server.AddAction("DEVICE", mac, dev + "|ON");
			// The StandIn is started before the restart, so the link exists when the restarted
			// server opens its port.
			using (StandIn bridge = new StandIn("rako", StandIn.Port(_fx, "COM4")))
			{
				_fx.Restart();
				// The 30 s allows for the whole server restart; this first frame shows the adapter
				// is up.
				bridge.Expect("RX HOUSE 1", 30000);
				// The collector is made after the restart, so the waits below look at events from
				// this run of the server.
				ServerEvents ev = new ServerEvents(_fx.Server);
				// a macro run within 2 s of the server's start is skipped (MacroRecord)
				System.Threading.Thread.Sleep(2500);
				Assert.True(_fx.Server.RunMacro(mac));
				bridge.Expect("RX LEVEL 255", 5000);
				// ON is reported as status 100, and OFF below as -1.
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>100</status>", 5000));
				_fx.Server.SendCommand(dev, "OFF");
				bridge.Expect("RX OFF", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>-1</status>", 5000));

				// after programming mode (7) and back to run (14), a shutdown report (0) turns it off
				_fx.Server.SendCommand(dev, "ON");
				StandIn.WaitStatus(_fx, dev, "100", 5000);
				// A fresh collector: ev has already seen the -1 status from the OFF above, so
				// reusing it would let the final wait pass before the shutdown report arrives.
				ServerEvents later = new ServerEvents(_fx.Server);
				foreach (string code in new[] { "7", "14", "0" })
				{
					bridge.Event("status 5 1 " + code);
					System.Threading.Thread.Sleep(500);   // the stand-in reads one stdin line a wake-up
				}
				Assert.True(later.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>-1</status>", 5000));
			}
		}

		[Fact]
		public void Proliphix_takes_set_points_and_a_mode_and_reports_them()
		{
			// The listener that found the port is already stopped, so the StandIn can bind it. The
			// device options below point at this port.
			int port = StandIn.FreePort();
			using (StandIn thermostat = new StandIn("proliphix", port.ToString(), "admin:secret"))
			{
				ServerEvents ev = new ServerEvents(_fx.Server);
				// The options carry the StandIn's port and the same user and password the StandIn
				// was started with ("admin:secret").
				int dev = StandIn.AddDevice(_fx, "Proliphix", "127.0.0.1", "PROLIPHIX_THERMOSTAT", "PROLIPHIX", "PROLIPHIX", "|" + port + "|admin|secret");
				// Adding the device makes the adapter read the thermostat at once, and the status
				// asserted next comes from that read.
				thermostat.Expect("RX /get OID4.1.1=&", 10000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>F|70|68|68|76|HEAT|", 5000));
				// one whose password the thermostat refuses is not found, so its commands are not sent
				int locked = StandIn.AddDevice(_fx, "Proliphix locked", "127.0.0.1", "PROLIPHIX_THERMOSTAT", "PROLIPHIX", "PROLIPHIX", "|" + port + "|admin|wrong");
				// Gives the adapter time to try the refused device before any commands are sent.
				System.Threading.Thread.Sleep(1000);
				_fx.Server.SendCommand(locked, "SETSPH 71");
				_fx.Server.SendCommand(dev, "SETSPH 70");
				// SETSPH 70 reaches the device as 700 in this frame. The refused device's 71 would
				// appear as 710, and the next line checks for one second that it never arrives.
				thermostat.Expect("RX /pdp OID4.1.5=700&submit=Submit", 5000);
				Assert.False(thermostat.WaitFor("RX /pdp OID4.1.5=710", 1000));
				_fx.Server.DeleteDevice(locked);
				// After SETSPH 70, the second and third fields of the status change from 68 to 70
				// (F|70|68|68|... becomes F|70|70|70|...).
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>F|70|70|70|76|HEAT|", 5000));
				_fx.Server.SendCommand(dev, "SETMODE COOL");
				thermostat.Expect("RX /pdp OID4.1.1=3", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "|76|COOL|", 5000));
			}
		}

		[Fact]
		public void Hai_thermostat_takes_set_points_and_a_mode_over_its_serial_line()
		{
			int dev = StandIn.AddDevice(_fx, "HAI thermostat", "1", "HAIRC_THERMOSTAT", "HAIRC", "HAIRC", "");
			using (StandIn thermostat = new StandIn("hai", StandIn.Port(_fx, "COM3")))
			{
				// a thermostat that is off when the adapter starts is read once it answers, at the next poll (every 5 s here)
				string defs = System.IO.Path.Combine(_fx.Root, "server", "mServer.exe.xml");
				// The regex match is lazy: it stops at the first PollingSeconds value of 60 after
				// base="HAIRC". ${1} keeps everything up to that point and replaces only the 60
				// with 5. The file is written before the restart below, so the restarted server
				// runs with the 5 s poll.
				System.IO.File.WriteAllText(defs, System.Text.RegularExpressions.Regex.Replace(System.IO.File.ReadAllText(defs), "(base=\"HAIRC\"[^$]*?PollingSeconds\" value=\")60", "${1}5"));
				// "mute" keeps the thermostat silent through the adapter's start.
				thermostat.Event("mute");
				_fx.Restart();
				// This frame is sent while the thermostat is still muted; the 2 s pause that
				// follows lets that request go unanswered before "answer" lets it reply.
				thermostat.Expect("RX 0120000e", 30000);
				System.Threading.Thread.Sleep(2000);
				thermostat.Event("answer");
				// This frame shows the read at the next poll, now that the thermostat answers.
				thermostat.Expect("RX 012046046b", 15000);
				// the set points the adapter writes back are the ones its first answers gave it
				StandIn.WaitStatus(_fx, dev, "F|70|68|68|76|HEAT|", 5000);
				ServerEvents ev = new ServerEvents(_fx.Server);
				_fx.Server.SendCommand(dev, "SETSPH 70");
				thermostat.Expect("RX 01513b817a", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>F|70|70|70|76|HEAT|", 5000));
				_fx.Server.SendCommand(dev, "SETMODE COOL");
				thermostat.Expect("RX 01513b817a02", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "|76|COOL|", 5000));
				// a thermostat added while the adapter runs reports the values it read, never the empty registers
				int second = StandIn.AddDevice(_fx, "HAI thermostat 2", "2", "HAIRC_THERMOSTAT", "HAIRC", "HAIRC", "");
				StandIn.WaitStatus(_fx, second, "F|70|", 5000);
				// Checks, without waiting, that no status holding -40 has been reported.
				Assert.False(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "|-40|", 0));
				_fx.Server.DeleteDevice(second);
			}
		}

		[Fact]
		public void X10_lamp_goes_on_through_the_cm11a_and_follows_a_wall_switch()
		{
			// The device is added while no CM11A StandIn exists, so the first ON goes to a port
			// with nothing on it.
			int dev = StandIn.AddDevice(_fx, "X10 lamp", "A1", "X10_LAMP", "CM11A", "X10", "");
			// with no CM11A on its port, nothing is sent and the lamp does not count as on
			ServerEvents unplugged = new ServerEvents(_fx.Server);
			_fx.Server.SendCommand(dev, "ON");
			// With nothing on the port, no ON status arrives within 2 s.
			Assert.False(unplugged.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>100</status>", 2000));
			using (StandIn cm11a = new StandIn("cm11a", StandIn.Port(_fx, "COM5")))
			{
				_fx.Restart();
				ServerEvents ev = new ServerEvents(_fx.Server);
				_fx.Server.SendCommand(dev, "ON");
				// The 10 s covers the adapter opening the new link after the restart.
				cm11a.Expect("RX 0466", 10000);
				cm11a.Expect("RX 0662", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>100</status>", 5000));
				// Acts as the wall switch: the StandIn reports A1 OFF from the power line. The
				// server is expected to answer with the c3 frame and to report the lamp off.
				cm11a.Event("A1 OFF");
				cm11a.Expect("RX c3", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>-1</status>", 5000));
			}
		}

		[Fact]
		public void Insteon_dimmer_behind_the_ezbridge_goes_on_and_off()
		{
			int dev = StandIn.AddDevice(_fx, "INSTEON dimmer", "1A.2B.3C", "INSTEON_DIMMER", "2414E", "INSTEON", "");
			// The argument "9761" holds no "/", so this StandIn makes no link and Dispose has no
			// file to remove.
			using (StandIn bridge = new StandIn("ezbridge", "9761"))
			{
				_fx.Restart();
				// The device address 1A.2B.3C shows up in the frames in lower case, without dots:
				// "1a 2b 3c".
				bridge.Expect("RX SndIns 1a 2b 3c 0f 19 00", 30000);
				ServerEvents ev = new ServerEvents(_fx.Server);
				_fx.Server.SendCommand(dev, "ON 50");
				bridge.Expect("RX SndIns 1a 2b 3c 0f 11 80", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>50</status>", 5000));
				_fx.Server.SendCommand(dev, "OFF");
				bridge.Expect("RX SndIns 1a 2b 3c 0f 13", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>-1</status>", 5000));
			}
		}

		[Fact]
		public void Insteon_device_linked_while_enrolling_joins_the_adapters_address_list()
		{
			// This device is added only so that its startup frame shows the adapter is running
			// before enrollment starts.
			StandIn.AddDevice(_fx, "INSTEON switch", "1D.2E.3F", "INSTEON_DIMMER", "2414E", "INSTEON", "");
			using (StandIn bridge = new StandIn("ezbridge", "9761"))
			{
				_fx.Restart();
				bridge.Expect("RX SndIns 1d 2e 3f 0f 19 00", 30000);   // the adapter is up
				ServerEvents ev = new ServerEvents(_fx.Server);
				_fx.Server.BeginDeviceEnrollment("2414E");
				bridge.Expect("RX StLnk 01 01", 5000);
				bridge.Event("link 44.55.66");
				Assert.True(ev.WaitFor(AuServerEventReason.MESSAGE_ENROLL, "<adapter-msg>44.55.66</adapter-msg>", 5000));
				// GetJsDataSet must hold a 2414E adapter record that ends with true and the linked
				// address 44.55.66.
				Assert.Matches(@"new myAdapterRecord\(\s*'2414E',[^;]*\s+true,\s+'44.55.66'\s*\);", _fx.Server.GetJsDataSet());
				_fx.Server.AbortDeviceEnrollment("2414E");
				// Aborting enrollment must send the cancel frame to the bridge.
				bridge.Expect("RX CancelLnk", 5000);
			}
		}
	}
}
