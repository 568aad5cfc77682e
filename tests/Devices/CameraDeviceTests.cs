using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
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

		private string[] Files(string ext)
		{
			// Polls for up to 10 s (100 × 100 ms); the sleep is in the loop step, so the first
			// check is immediate.
			for (int i = 0; i < 100; i++, Thread.Sleep(100))
			{
				string[] f = _fx.Server.GetCamFilesList("IPCAMDRV", 1, "All");   // the folder, then the names joined by '|'
				// f[1] holds the names joined by '|'; a null list or no match keeps polling.
				if (f != null && Array.Exists(f[1].Split('|'), delegate(string n) { return n.EndsWith(ext); })) return f[1].Split('|');
			}
			// Null after the timeout; callers assert on it.
			return null;
		}

		[Fact]
		public void Ip_camera_moves_zooms_takes_a_snapshot_and_records_and_its_files_are_listed_and_deleted()
		{
			string seen = Path.Combine(_fx.Root, "seen.jpg");
			// The StandIn serves this picture at /cgi-bin/video.jpg as the camera's frame; 8×8
			// pixels is enough.
			using (Bitmap b = new Bitmap(8, 8)) b.Save(seen, ImageFormat.Jpeg);
			// A free port per test keeps two cameras from clashing.
			int port = StandIn.FreePort();
			using (StandIn cam = new StandIn("camera", port.ToString(), "admin:secret", "/cgi-bin/video.jpg", seen))
			{
				// The options are port|user|password and must match the credentials given to the
				// StandIn.
				int dev = StandIn.AddDevice(_fx, "Camera", "127.0.0.1", "IPCAM", "IPCAMDRV", "IPCAM", port + "|admin|secret");
				_fx.Server.SendCommand(dev, "MOVE LEFT");
				// Each request is awaited before the next command, so the order of requests is
				// checked too.
				cam.Expect("RX GET /move?left", 5000);
				_fx.Server.SendCommand(dev, "ZOOM IN");
				cam.Expect("RX GET /zoom?in", 5000);
				_fx.Server.SendCommand(dev, "MOVE PRESET 2");
				cam.Expect("RX GET /preset?2", 5000);
				_fx.Server.SendCommand(dev, "SNAPSHOT");
				Assert.NotNull(Files(".jpg"));
				_fx.Server.SendCommand(dev, "RECORD 5 2");   // 5 fps for 2 s: a recording of one frame has no length and is not saved
				string[] files = Files(".avi");
				Assert.NotNull(files);
				_fx.Server.DeleteCamFiles("IPCAMDRV", files);
				// Once every listed file is deleted, the list is null rather than empty.
				Assert.Null(_fx.Server.GetCamFilesList("IPCAMDRV", 1, "All"));
			}
		}

		[Fact]
		public void Ip_camera_motion_notice_to_the_servers_tcp_port_starts_a_macro()
		{
			string seen = Path.Combine(_fx.Root, "seen.jpg");
			using (Bitmap b = new Bitmap(8, 8)) b.Save(seen, ImageFormat.Jpeg);
			int port = StandIn.FreePort();
			using (StandIn cam = new StandIn("camera", port.ToString(), "admin:secret", "/cgi-bin/video.jpg", seen))
			{
				int dev = StandIn.AddDevice(_fx, "Camera", "127.0.0.1", "IPCAM", "IPCAMDRV", "IPCAM", port + "|admin|secret");
				int mac = _fx.Server.AddMacro("On motion", 0, "", false);
				// AddTrigger's id feeds AddCondition; the condition text is device
				// id|MOTION|STARTED.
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
