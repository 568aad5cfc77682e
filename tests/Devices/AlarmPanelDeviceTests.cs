using DorsaNia.mHome.Api;
using mHome.Tests.Server;
using Xunit;

namespace mHome.Tests.DeviceJobs
{
	/// <summary>
	/// The alarm panels' jobs through the server, each against its stand-in (stubs/devices).
	/// </summary>
	[Collection("server")]
	public class AlarmPanelDeviceTests
	{
		private readonly ServerFixture _fx;
		public AlarmPanelDeviceTests(ServerFixture fx) { _fx = fx; }

		[Fact]
		public void Ademco_arms_and_disarms_with_its_code_and_reports_a_zone()
		{
			// The device is added before the restart, so the restarted server opens the adapter on
			// the StandIn's port.
			int dev = StandIn.AddDevice(_fx, "Ademco panel", "1", "ADEMCO_PANEL", "ADEMCO", "ADEMCO", "");
			using (StandIn panel = new StandIn("ademco", StandIn.Port(_fx, "COM1"), "1234"))
			{
				_fx.Restart();
				// The 30 s wait covers the restart; this is the first frame the adapter sends
				// after it.
				panel.Expect("RX 08as", 30000);
				// the panel's first answers are read before the first command
				StandIn.WaitStatus(_fx, dev, "1,0", 5000);
				// The listener is made only after the start-up status, so the waits below cannot
				// match a start-up event.
				ServerEvents ev = new ServerEvents(_fx.Server);
				_fx.Server.SendCommand(dev, "ARM AWAY 1234");
				// The code typed in the command is carried into the frame.
				panel.Expect("RX 0Eaa001234003F", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>1,14", 5000));
				// The StandIn reports an alarm on a zone, which arrives as a zone entry after a
				// '|' in the status.
				panel.Event("alarm 5");
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "|006,38", 5000));
				_fx.Server.SendCommand(dev, "ARM OFF 1234");
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>1,01", 5000));
			}
		}

		[Fact]
		public void Dsc_arms_and_disarms_with_its_code_and_reports_a_zone()
		{
			int dev = StandIn.AddDevice(_fx, "DSC panel", "1", "DSC_PANEL", "DSCPS", "DSC", "");
			using (StandIn panel = new StandIn("dsc", StandIn.Port(_fx, "COM2"), "1234"))
			{
				_fx.Restart();
				// The 30 s wait covers the restart; this is the first frame the adapter sends
				// after it.
				panel.Expect("RX 00191", 30000);
				// the panel's first answers are read before the first command
				StandIn.WaitStatus(_fx, dev, "1,0", 5000);
				ServerEvents ev = new ServerEvents(_fx.Server);
				_fx.Server.SendCommand(dev, "ARM AWAY 1234");
				panel.Expect("RX 0301C4", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>1,14", 5000));
				panel.Event("alarm 5");
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>1,146", 5000));
				// DSC disarms with DISARM, where Ademco and Elk take ARM OFF, and the code goes
				// out in the frame.
				_fx.Server.SendCommand(dev, "DISARM 1234");
				panel.Expect("RX 0401123400", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>1,01", 5000));
			}
		}

		[Fact]
		public void ElkM1_over_tcp_arms_and_disarms_with_its_code_and_reports_a_zone()
		{
			int dev = StandIn.AddDevice(_fx, "Elk panel", "1", "ELKM1_PANEL", "ELKM1", "ELKM1", "");
			// Elk is reached over TCP on a fixed port, so no serial port is mapped.
			using (StandIn panel = new StandIn("elkm1", "2101", "1234"))
			{
				_fx.Restart();
				panel.Expect("RX 06as", 30000);
				// the panel's first answers are read before the first command
				StandIn.WaitStatus(_fx, dev, "1,0", 5000);
				ServerEvents ev = new ServerEvents(_fx.Server);
				_fx.Server.SendCommand(dev, "ARM AWAY 1234");
				panel.Expect("RX 0Da11001234003F", 5000);
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>1,13", 5000));
				panel.Event("violate 2");
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "|002,19", 5000));
				_fx.Server.SendCommand(dev, "ARM OFF 1234");
				Assert.True(ev.WaitFor(AuServerEventReason.DEVICE_CHANGE_STATUS, "<status>1,01", 5000));
			}
		}
	}
}
