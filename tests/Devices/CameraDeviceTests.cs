using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DorsaNia.mHome.Api;
using mHome.Tests.Server;
using Xunit;

namespace mHome.Tests.DeviceJobs
{
	/// <summary>
	/// An IP camera through the server, against its stand-in (stubs/devices/camera.py).
	/// </summary>
	[Collection("server")]
	public class CameraDeviceTests
	{
		private readonly ServerFixture _fx;
		public CameraDeviceTests(ServerFixture fx) { _fx = fx; }

		[Fact]
		public void Ip_camera_motion_notice_to_the_servers_tcp_port_starts_a_macro()
		{
			string seen = Path.Combine(_fx.Root, "seen.jpg");
			using (Bitmap b = new Bitmap(8, 8)) b.Save(seen, ImageFormat.Jpeg);
			int port = StandIn.FreePort();
			using (StandIn cam = new StandIn("camera", port.ToString(), "admin:secret", "/snap.jpg", seen))
			{
				int dev = StandIn.AddDevice(_fx, "Camera", "127.0.0.1", "IPCAM", "IPCAMDRV", "IPCAM", port + "|admin|secret");
				int mac = _fx.Server.AddMacro("On motion", 0, "", false);
				Assert.True(_fx.Server.AddCondition("DEVICECHANGE", _fx.Server.AddTrigger("On motion", mac), dev + "|MOTION|STARTED") >= 0);
				ServerEvents ev = new ServerEvents(_fx.Server);
				bool started = false;
				for (int i = 0; i < 4 && !started; i++)   // a macro does not start within 2 s of the server's start
				{
					cam.Event("motion STARTED 29993");   // the server's mAuServer.TcpServerPort
					started = ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(mac), 1000);
				}
				Assert.True(started);
			}
		}
	}
}
