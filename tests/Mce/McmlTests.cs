/*
 * Runs the Media Center add-in's models against the running server. The test thread never touches
 * the models itself: OnUi queues the work onto the UI thread and rethrows any failure, and
 * WaitOnUi repeats a check there until the client library has followed server events. ServerProbe
 * is made inside the server's AppDomain to set a device level or flush the server log. FirstZone
 * moves a zone to the front of the order so its first device is automated. Log checks read the log
 * files while the server still has them open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using DorsaNia.mHome.Api;
using DorsaNia.mServer;
using DorsaNia.mServer.Api;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using mControl;
using mHome.Tests.Server;
using Xunit;

namespace mHome.Tests.Mce
{
	/// <summary>
	/// The Media Center add-in (015) on the Media Center stand-in, against the running server: its
	/// models driven on the UI thread, as its pages drive them.
	/// </summary>
	[Collection("server")]
	public class McmlTests
	{
		private readonly ServerFixture _fx;
		private readonly IAuServerExt _srv;
		/// <summary>
		/// Server state is shared by every test in the "server" collection, so each test makes its
		/// own uniquely named zones.
		/// </summary>
		public McmlTests(ServerFixture fx) { _fx = fx; _srv = fx.Server; }

		/// <summary>
		/// The action runs through DeferredInvoke. An exception there is caught, carried back and
		/// rethrown here, so it fails the test rather than the UI thread.
		/// </summary>
		internal static void OnUi(Action action)
		{
			Exception error = null;
			ManualResetEvent done = new ManualResetEvent(false);
			Microsoft.MediaCenter.UI.Application.DeferredInvoke(delegate { try { action(); } catch (Exception e) { error = e; } done.Set(); }, null);
			// A UI thread that does not run the action within 20 s fails the test.
			Assert.True(done.WaitOne(20000));
			if (error != null) throw error;
		}

		/// <summary>
		/// At most 100 tries with 100 ms pauses between them, about 10 s plus the time spent on the
		/// UI thread.
		/// </summary>
		private static bool WaitOnUi(Func<bool> done)
		{
			for (int i = 0; i < 100; i++)
			{
				bool ok = false;
				OnUi(() => ok = done());
				if (ok) return true;
				Thread.Sleep(100);
			}
			return false;
		}

		/// <summary>A zone first in the order, so the expired copy still automates its first device.</summary>
		private int FirstZone(string name)
		{
			int zone = _srv.AddZone(name);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(_srv.GetXmlDataSet());
			// The new zone is dropped from the others, so it appears only once. For example, zones
			// 3 and 5 plus a new zone 7 give the order "z7,z3,z5".
			IEnumerable<string> others = doc.SelectNodes("/mControlDatabase/Zones/Zone/id").Cast<XmlNode>().Select(n => "z" + n.InnerText).Where(z => z != "z" + zone);
			Assert.True(_srv.SaveZoneOrder(string.Join(",", new[] { "z" + zone }.Concat(others))));
			return zone;
		}

		/// <summary>
		/// Each read makes a new ServerProbe in the server's domain and returns a proxy to it.
		/// </summary>
		private ServerProbe Probe { get { return (ServerProbe)_fx.Domain.CreateInstanceAndUnwrap(typeof(ServerProbe).Assembly.FullName, typeof(ServerProbe).FullName); } }

		private bool ServerLogHas(string text)
		{
			// Flushes and rereads the logs up to 100 times, 100 ms apart.
			for (int i = 0; i < 100; i++, Thread.Sleep(100))
			{
				Probe.FlushLog();
				// FileShare.ReadWrite lets these files be read while the server keeps them open
				// for writing.
				foreach (string f in Directory.GetFiles(Path.Combine(_fx.Root, "logs"), "mControl*.log"))
					using (StreamReader r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
						if (r.ReadToEnd().Contains(text))
							return true;
			}
			return false;
		}

		[Fact]
		public void LaunchOpensTheStartPageAndSettingsOpenOnTheSite()
		{
			List<string> pages = new List<string>();
			object pageApp = null;
			// Records each page that is opened and the Application object handed to it.
			Action<string, IDictionary<string, object>> opened = (page, props) => { pages.Add(page); pageApp = props["Application"]; };
			HistoryOrientedPageSession.PageOpened += opened;
			try
			{
				MediaCenterEnvironment env = new MediaCenterEnvironment(new Version(6, 0));
				List<object> navigated = new List<object>();
				env.Navigated += (id, url) => navigated.Add(url);
				Dictionary<string, object> entry = new Dictionary<string, object> { { "URL", "http://localhost:29990" } };
				MCML addin = new MCML();
				((IAddInModule)addin).Initialize(new Dictionary<string, object>(), entry);
				((IAddInEntryPoint)addin).Launch(new AddInHost(env, new ApplicationContext(entry)));

				// Launch must open exactly one page, the Default resource.
				Assert.Equal(new[] { "resx://mControlMCML/mControl.Resources/Default" }, pages);
				Assert.Same(mControl.Application.Current, pageApp);
				// The server names no web site, so the entry point's URL stands, with its slash.
				OnUi(() => new automationCommand().gotoSettings());
				Assert.Equal(new object[] { "http://localhost:29990/Settings.aspx" }, navigated);
			}
			finally
			{
				HistoryOrientedPageSession.PageOpened -= opened;
			}
		}

		[Fact]
		public void ZonesLoadInTheirOrderAndFollowTheServer()
		{
			// The second zone is made first; FirstZone then puts the later zone ahead of it in the
			// order.
			int second = _srv.AddZone("Mce zone 2"), first = FirstZone("Mce zone 1");
			List<string> ids = null;
			// the client library learns of the new zones and the order from the server's events
			WaitOnUi(() => { new Zones(); ids = ZoneObject.ZoneItems.Cast<ZoneItem>().Select(z => z.ID).ToList(); return ids.Count > 0 && ids[0] == first.ToString() && ids.IndexOf(second.ToString()) > 0; });
			Assert.Equal(first.ToString(), ids[0]);
			Assert.True(ids.IndexOf(second.ToString()) > 0);

			int added = _srv.AddZone("Mce zone 3");
			Assert.True(WaitOnUi(() => ZoneObject.ZoneItems.Cast<ZoneItem>().Any(z => z.ID == added.ToString() && z.Name == "Mce zone 3")));
			_srv.DeleteZone(added);
			Assert.True(WaitOnUi(() => !ZoneObject.ZoneItems.Cast<ZoneItem>().Any(z => z.ID == added.ToString())));
		}

		[Fact]
		public void AZonesTilesLoadAndAStatusChangeShowsAtTheNextTick()
		{
			int zone = _srv.AddZone("Mce tiles");
			// The icon file Lamp.gif shows up below as Lamp.png under the images/mce/mcml/device
			// path.
			int lamp = _srv.AddDevice("Mce lamp", "C3", "X10_APPLIANCE", "Lamp.gif", zone, "", "X10", "", "");
			int mac = _srv.AddMacro("Mce scene", zone, "", true);
			_srv.AddMacro("Mce timed", zone, "", false);
			Devices devices = null;
			List<DeviceItem> tiles = null;
			OnUi(() => { devices = new Devices(); devices.reload(zone.ToString()); tiles = DeviceObject.DeviceItems.Cast<DeviceItem>().ToList(); });
			// Only the lamp and the macro added with true get tiles. "Mce timed", added with
			// false, gets none.
			Assert.Equal(new[] { lamp.ToString(), mac.ToString() }, tiles.Select(t => t.ID));
			Assert.Equal(new[] { "BINSWITCH", "MACRO" }, tiles.Select(t => t.ModClass));
			Assert.Equal("http://localhost:29990/images/mce/mcml/device/Lamp.png", tiles[0].Image);

			ManualResetEvent changed = new ManualResetEvent(false);
			// an earlier report of the new lamp may still come first
			tiles[0].PropertyChanged += (s, e) => { if (e.PropertyName == "Status" && ((DeviceItem)s).Status == "100") changed.Set(); };
			// Sets the level inside the server's domain, as an adapter report would. The tile must
			// follow through the client library.
			Probe.SetLevel(lamp, 100);
			Assert.True(changed.WaitOne(10000));
			string status = null;
			OnUi(() => status = tiles[0].Status);
			Assert.Equal("100", status);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(_srv.GetXmlDataSet());
			// The tile's status must match the status in the server's own data set.
			Assert.Equal(doc.SelectSingleNode("/mControlDatabase/Devices/Device[id=" + lamp + "]/status").InnerText, status);
		}

		[Fact]
		public void TheCameraSnapshotUrlPointsAtTheCamera()
		{
			int zone = _srv.AddZone("Mce cameras");
			int cam = _srv.AddDevice("Mce cam", "127.0.0.1", "IPCAM", "", zone, "", "IPCAM", "", "8080|admin|admin");   // port|user|password, as the clients save a camera
			string url = null;
			OnUi(() =>
			{
				new Devices().reload(zone.ToString());
				CameraSetup camera = new CameraSetup();
				camera.initialize(DeviceObject.getItem(cam.ToString()));
				url = camera.getCamImgUrl();
			});
			// The URL is built from the camera's address and the first option, 8080.
			Assert.Equal("http://127.0.0.1:8080/cgi-bin/video.jpg", url);
		}

		[Fact]
		public void CommandsMacrosArmingAndThermostatSettingsReachTheServer()
		{
			int zone = FirstZone("Mce commands");
			int dev = _srv.AddDevice("Mce panel", "1", "X10_APPLIANCE", "", zone, "", "X10", "", "");
			int mac = _srv.AddMacro("Mce run", zone, "", true);
			// The one-second DELAY keeps the macro running long enough for its MACRO_STARTED event
			// to be seen.
			_srv.AddAction("DELAY", mac, "0:00:01|0");
			ServerEvents ev = new ServerEvents(_srv);
			OnUi(() =>
			{
				new automationCommand().sendCommand(dev.ToString(), "ON");
				// The arm code 1234 shows up in the log masked, as "ARM STAY ******".
				new SecuritySetup().applyChange(dev.ToString(), "arm stay", new EditableText { Value = "1234" });
				// The log shows the arguments in the order 20|24|H|A, not in the order they are
				// passed here.
				new ThermostatSetup().applyChange(dev.ToString(), "H", "A", 20, 24);
				new automationCommand().sendMacCommand(mac.ToString());
			});
			Assert.True(ServerLogHas("[Mce panel] ON"));
			Assert.True(ServerLogHas("[Mce panel] ARM STAY ******"));
			Assert.True(ServerLogHas("[Mce panel] SETALL 20|24|H|A"));
			Assert.True(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(mac), 10000));
		}
	}

	/// <summary>
	/// Runs in the server's AppDomain: a device's level changes, as an adapter reports it; the
	/// delayed log is written out, through the log file's 1 KB write buffer too.
	/// </summary>
	public sealed class ServerProbe : MarshalByRefObject
	{
		/// <summary>
		/// DevicesList is indexed by device id here.
		/// </summary>
		public void SetLevel(int devId, int level) { mServerManager.DevicesList[devId].Level = level; }
		public void FlushLog()
		{
			// Besides flushing the server's log, waits up to 100 times 5 ms for the logger's
			// pending writes to reach zero. Only then is its FileStream flushed, so text held in
			// the write buffer reaches the file. All of this is done while holding the logger's
			// lock.
			mServerManager.FlushLog();
			const BindingFlags All = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
			object logger = typeof(mServerManager).GetField("m_Logger", All).GetValue(null);
			lock (logger)
			{
				for (int i = 0; i < 100 && (int)logger.GetType().GetField("m_pendingWrites", All).GetValue(logger) > 0; i++)
					Thread.Sleep(5);
				((FileStream)logger.GetType().GetField("m_logFile", All).GetValue(logger)).Flush();
			}
		}
	}
}
