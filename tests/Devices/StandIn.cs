using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using mHome.Tests.Server;
using Xunit;

namespace mHome.Tests.DeviceJobs
{
	/// <summary>
	/// Runs one device stand-in, stubs/devices/NAME.py, and keeps the frames that reached the device.
	/// </summary>
	internal sealed class StandIn : IDisposable
	{
		private readonly Process _p;
		private readonly List<string> _lines = new List<string>();
		private readonly string _link;

		public StandIn(string name, params string[] args)
		{
			string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath), "..", "..", "stubs", "devices"));
			ProcessStartInfo si = new ProcessStartInfo("python3", "-u " + name + ".py " + string.Join(" ", args));
			si.WorkingDirectory = stubs;
			si.UseShellExecute = false;
			si.RedirectStandardInput = si.RedirectStandardOutput = true;
			if (args[0].Contains("/")) _link = args[0];
			_p = Process.Start(si);
			_p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
			_p.BeginOutputReadLine();
			if (!WaitFor("READY", 10000)) throw new InvalidOperationException(name + " did not start");
		}

		/// <summary>A free TCP port on 127.0.0.1, for a network stand-in that the device's options point at.</summary>
		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>The link a serial stand-in makes in the server's folder, named as the adapter's port setting.</summary>
		public static string Port(ServerFixture fx, string name) { return Path.Combine(fx.Root, "server", name); }

		/// <summary>Asserts that a line (a frame the device received: "RX ...") starting with text comes within ms.</summary>
		public void Expect(string text, int ms)
		{
			if (!WaitFor(text, ms)) lock (_lines) Assert.True(false, "no " + text + " in\n" + string.Join("\n", _lines.ToArray()));
		}

		/// <summary>
		/// Adds a device in a zone of its own that stands first, as the first device there: an expired
		/// evaluation copy automates only those (mServerManager._disableAutomation).
		/// </summary>
		public static int AddDevice(ServerFixture fx, string name, string address, string module, string adapter, string protocol, string options)
		{
			int zone = fx.Server.AddZone(name + " zone");
			fx.Server.SaveZoneOrder("z" + zone);
			return fx.Server.AddDevice(name, address, module, "", zone, adapter, protocol, "", options);
		}

		/// <summary>Waits until the device's status in the server's data set starts with text: the adapter has read the device's answers.</summary>
		public static void WaitStatus(ServerFixture fx, int dev, string text, int ms)
		{
			for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(100))
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml(fx.Server.GetXmlDataSet());
				System.Xml.XmlNode st = doc.SelectSingleNode("/mControlDatabase/Devices/Device[id='" + dev + "']/status");
				if (st != null && st.InnerText.StartsWith(text)) return;
			}
			Assert.True(false, "device " + dev + " never reported a status starting with " + text);
		}

		/// <summary>Whether a line starting with text comes within ms.</summary>
		public bool WaitFor(string text, int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			lock (_lines)
				while (true)
				{
					if (_lines.Exists(delegate(string l) { return l != null && l.StartsWith(text); })) return true;
					int left = (int)(end - DateTime.Now).TotalMilliseconds;
					if (left <= 0 || !Monitor.Wait(_lines, left)) return false;
				}
		}

		/// <summary>Something happens at the device (a zone faults, a motion...).</summary>
		public void Event(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

		public void Dispose()
		{
			try { _p.Kill(); } catch { }
			_p.Dispose();
			// The pty's number is handed out again: a link left behind would lead another port there.
			if (_link != null) File.Delete(_link);
		}
	}
}
