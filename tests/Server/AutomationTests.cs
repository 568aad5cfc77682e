/*
 * Checks that macros run on their own on the running server. Each test builds its macros, triggers
 * and conditions through the remote API, sets off the trigger, and waits for the server's MACRO_*
 * events. Device reports come from a DeviceProbe made in the server's AppDomain, and MCE notices
 * are sent as messages to the server. Macro starts go through Started, which retries because of
 * the 2 s start window. Each test deletes the macros it made, and a local SMTP listener checks the
 * mail that an EMAIL action sends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Server
{
	/// <summary>
	/// Triggers, conditions and macros running by themselves on the running server, on data made
	/// through the remote API.
	/// </summary>
	[Collection("server")]
	public class AutomationTests
	{
		private readonly ServerFixture _fx;
		private readonly IAuServerExt _srv;
		public AutomationTests(ServerFixture fx) { _fx = fx; _srv = fx.Server; }

		/// <summary>A macro with one trigger holding the condition, and the trigger's id.</summary>
		private int Macro(string name, string condType, string cond, out int trig)
		{
			// The macro is made in zone 0 and gets one trigger with one condition. A negative
			// result from AddCondition fails the test.
			int mac = _srv.AddMacro(name, 0, "", false);
			trig = _srv.AddTrigger(name, mac);
			Assert.True(_srv.AddCondition(condType, trig, cond) >= 0);
			return mac;
		}

		/// <summary>
		/// Starts the macro until it runs: MacroRecord skips a start within 2 s of the server's own.
		/// </summary>
		private static bool Started(ServerEvents ev, int mac, Action start)
		{
			// Up to four starts, each followed by a 1 s wait for the MACRO_STARTED event.
			for (int i = 0; i < 4; i++)
			{
				start();
				if (ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(mac), 1000))
					return true;
			}
			return false;
		}

		[Fact]
		public void ATimeOfDayTriggerRunsItsActionsInOrderWithTheDelay()
		{
			ServerEvents ev = new ServerEvents(_srv);
			int next = _srv.AddMacro("Auto time next", 0, "", true);
			// The condition allows every day of the week and fires 2 s from now, at second
			// precision, hence the 6 s wait below.
			int trig, mac = Macro("Auto time", "TIMEOFDAY", "1111111|" + DateTime.Now.AddSeconds(2).ToString("HH:mm:ss"), out trig);
			_srv.AddAction("DELAY", mac, "0:00:01|0");
			_srv.AddAction("MACRO", mac, next + "|RUN");
			Assert.True(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(mac), 6000));
			DateTime started = DateTime.Now;
			Assert.True(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(next), 5000));
			// The DELAY action is 1 s; the bound of 900 ms leaves room for timer slack.
			Assert.True(DateTime.Now - started >= TimeSpan.FromMilliseconds(900));
			_srv.DeleteMacro(mac);
			_srv.DeleteMacro(next);
		}

		[Fact]
		public void ADeviceChangeTriggerFiresOnTheDevicesReport()
		{
			ServerEvents ev = new ServerEvents(_srv);
			int zone = _srv.AddZone("Auto zone");
			int dev = _srv.AddDevice("Auto lamp", "C3", "X10_APPLIANCE", "", zone, "CM11A", "X10", "32767", "");
			int trig, mac = Macro("Auto device", "DEVICECHANGE", dev + "|STATUS|ON", out trig);
			// The probe runs in the server's AppDomain, loaded from this test assembly's file.
			DeviceProbe probe = (DeviceProbe)_fx.Domain.CreateInstanceFromAndUnwrap(typeof(DeviceProbe).Assembly.Location, typeof(DeviceProbe).FullName);
			probe.Report(dev, "STATUS", "OFF");
			// An OFF report must not satisfy the STATUS|ON condition.
			Assert.False(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(mac), 1500));
			Assert.True(Started(ev, mac, delegate { probe.Report(dev, "STATUS", "ON"); }));
			_srv.DeleteMacro(mac);

			// a status condition on a numeric property compares values: 60 is not below 50, 9 is
			int lamp = _srv.AddDevice("Auto dimmer", "C4", "X10_LAMP", "", zone, "CM11A", "X10", "32767", "");
			// The LT 50 condition fires at 9 but not at 60, since the values are compared as
			// numbers.
			mac = Macro("Auto level", "DEVICESTATUS", lamp + "|LEVEL|LT|50", out trig);
			ev = new ServerEvents(_srv);
			probe.Report(lamp, "LEVEL", "60");
			Assert.False(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(mac), 1500));
			Assert.True(Started(ev, mac, delegate { probe.Report(lamp, "LEVEL", "9"); }));
			_srv.DeleteMacro(mac);
			_srv.DeleteDevice(lamp);
			_srv.DeleteDevice(dev);
			_srv.DeleteZone(zone);
		}

		[Fact]
		public void AnMceNoticeFiresItsTriggerButNotADisabledTriggerOrMacro()
		{
			ServerEvents ev = new ServerEvents(_srv);
			int trig, mac = Macro("Auto mce", "MCE", "Music|PLAY", out trig);
			AuServerEventMsg notice = new AuServerEventMsg(AuServerEventReason.MESSAGE_MCE, "Music|PLAY|host|x");

			// First the trigger is disabled; then the trigger is enabled again but the macro is
			// disabled. Neither notice may start the macro, and the single wait below covers both.
			Assert.True(_srv.SaveTriggerOrder(mac, trig.ToString(), "false", ""));
			_srv.MessageToServer(notice);
			Assert.True(_srv.SaveTriggerOrder(mac, trig.ToString(), "true", ""));
			Assert.True(_srv.SaveMacroEnab(mac.ToString(), "false", ""));
			_srv.MessageToServer(notice);
			Assert.False(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(mac), 1500));

			Assert.True(_srv.SaveMacroEnab(mac.ToString(), "true", ""));
			Assert.True(Started(ev, mac, delegate { _srv.MessageToServer(notice); }));
			_srv.DeleteMacro(mac);
		}

		[Fact]
		public void AMacroIsRunPausedAndStoppedFromTheApi()
		{
			ServerEvents ev = new ServerEvents(_srv);
			int mac = _srv.AddMacro("Auto manual", 0, "", true);
			// The 30 s delay keeps the macro running, so a second RunMacro returns false and it
			// can still be paused and stopped.
			_srv.AddAction("DELAY", mac, "0:00:30|0");
			Assert.True(Started(ev, mac, delegate { Assert.True(_srv.RunMacro(mac)); }));
			Assert.False(_srv.RunMacro(mac));
			Assert.True(_srv.PauseMacro(mac));
			Assert.True(ev.WaitFor(AuServerEventReason.MACRO_PAUSED, ServerEvents.Id(mac), 5000));
			Assert.True(_srv.StopMacro(mac));
			Assert.True(ev.WaitFor(AuServerEventReason.MACRO_STOPPED, ServerEvents.Id(mac), 5000));
			_srv.DeleteMacro(mac);
		}

		[Fact]
		public void AnEmailActionReachesTheSmtpServerAndARunAppActionWaitsForTheSetting()
		{
			ServerEvents ev = new ServerEvents(_srv);
			string marker = Path.Combine(_fx.Root, "ran.txt");
			int mac = _srv.AddMacro("Auto mail", 0, "", true);
			_srv.AddAction("RUNAPP", mac, "/usr/bin/touch|" + marker);
			_srv.AddAction("EMAIL", mac, "127.0.0.1|owner@example.com");
			TcpListener smtp = new TcpListener(IPAddress.Loopback, 25);
			smtp.Start();
			try
			{
				Assert.True(Started(ev, mac, delegate { _srv.RunMacro(mac); }));
				// Poll takes microseconds, so this waits up to 10 s for a connection.
				Assert.True(smtp.Server.Poll(10000000, SelectMode.SelectRead));
				string mail = Smtp(smtp.AcceptTcpClient());
				Assert.Contains("RCPT TO:<owner@example.com>", mail);
				Assert.Contains("Subject: mControl macroId: Auto mail", mail);
			}
			finally
			{
				smtp.Stop();
			}
			Assert.True(ev.WaitFor(AuServerEventReason.MACRO_STOPPED, ServerEvents.Id(mac), 5000));
			// After the macro has stopped, the RUNAPP action still has not created the marker
			// file.
			Assert.False(File.Exists(marker));
			_srv.DeleteMacro(mac);
		}

		[Fact]
		public void SunTimesFollowTheConfiguredLocation()
		{
			Func<string> sunrise = delegate
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml(_srv.GetXmlDataSet());
				return doc.SelectSingleNode("/mControlDatabase/SystemItems/SunRiseTime").InnerText;
			};
			// Two longitudes far apart must give different sunrise times; the western value is
			// restored afterwards.
			Assert.True(_srv.SetConfigItemValue(5, "LONGITUDE", "-123:10"));
			string west = sunrise();
			Assert.True(_srv.SetConfigItemValue(5, "LONGITUDE", "+56:50"));
			Assert.NotEqual(west, sunrise());
			_srv.SetConfigItemValue(5, "LONGITUDE", "-123:10");
		}

		/// <summary>Takes one mail as an SMTP server does and gives back the whole dialogue.</summary>
		private static string Smtp(TcpClient c)
		{
			// Greets with 220 and answers every command with 250. DATA gets 354, and from then on
			// lines are only recorded until a lone "." ends the message and gets 250. QUIT gets
			// 221 and ends the dialogue.
			StringBuilder got = new StringBuilder();
			using (c)
			{
				// A client that stops sending makes a read time out after 5 s rather than hang the
				// test.
				c.ReceiveTimeout = 5000;
				StreamReader r = new StreamReader(c.GetStream(), Encoding.ASCII);
				StreamWriter w = new StreamWriter(c.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
				w.WriteLine("220 localhost");
				string line;
				bool data = false;
				while ((line = r.ReadLine()) != null)
				{
					got.AppendLine(line);
					if (data)
					{
						if (line == ".") { data = false; w.WriteLine("250 OK"); }
					}
					else if (line.StartsWith("DATA")) { data = true; w.WriteLine("354 go on"); }
					else if (line.StartsWith("QUIT")) { w.WriteLine("221 bye"); break; }
					else w.WriteLine("250 OK");
				}
			}
			return got.ToString();
		}
	}
}
