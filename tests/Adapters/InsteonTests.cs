using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Adapters;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Adapters
{
	public class InsteonTests
	{
		[Fact]
		public void EZRain_commands_go_through_the_EZBridge_as_PLM_frames_and_the_answers_set_the_status()
		{
			Priv.QuietServer();
			using (EzBridge bridge = new EzBridge())
			{
				InsteonManager mgr = new InsteonManager();
				Hashtable p = new Hashtable();
				p["IPAddress"] = new ConfigParam("IPAddress", "127.0.0.1", "", "");
				p["IPPort"] = new ConfigParam("IPPort", bridge.Port.ToString(), "", "");
				Priv.Call(mgr, "SetParameters", p);
				Priv.Call(mgr, "InternalStartup");
				try
				{
					Assert.Equal(EAdapterState.Initialized, mgr.State);
					// The transparent proxy becomes the module, and every call on it goes to
					// SprinklerModule.Invoke.
					AbstractDevice dev = mgr.CreateDeviceForModule((IKnownModule)new SprinklerModule().GetTransparentProxy());
					// The proxy calls every address valid, so the FormatException for a two-part
					// address comes from the device's own Address setter.
					Assert.Throws<FormatException>(() => dev.Address = "1A.2B");
					dev.Address = "1a.2b.3c";

					// valve 3 on: cmd1 0x40 with the 0-based valve; the ack carries the status byte (valve on, valve 2)
					Assert.True(mgr.SendCommand(dev, "valve 3 on", 1));
					// Index 1 is checked because an earlier command already sits at Sent[0]. Valve
					// 3 is sent as 0x2, and the bridge answers with cmd2 0x80 | 0x02 = 0x82.
					Assert.Equal("SndIns 0x1a 0x2b 0x3c 0xf 0x40 0x2", bridge.Sent[1]);
					Assert.StartsWith("0|0000|00100000|", dev.CurrentStatus);

					// a manual timer: peek its memory (high byte, then low), poke the new value as it differs, save to EEPROM
					bridge.Sent.Clear();
					Assert.True(mgr.SendCommand(dev, "VALVE 3 TIMER 10", 1));
					// Substring(26) drops the text "SndIns 0x1a 0x2b 0x3c 0xf ", which leaves cmd1
					// and cmd2. The peek of address 2 returns 2, which is not 10, so the poke
					// writes 0xa.
					Assert.Equal(new[] { "0x28 0x0", "0x2b 0x2", "0x29 0xa", "0x44 0x1" }, bridge.Sent.ConvertAll(s => s.Substring(26)));
					// The first group of eight is the bridge's memory after the poke, with 10 in
					// slot 2.
					Assert.EndsWith("|2,2,10,2,2,2,2,2|2,2,2,2,2,2,2,2|2,2,2,2,2,2,2,2|2,2,2,2,2,2,2,2|2,2,2,2,2,2,2,2", dev.CurrentStatus);

					// the PLM refuses the frame: the command fails and the status stays
					bridge.Nak = true;
					Assert.False(mgr.SendCommand(dev, "PROGRAM 2 START", 1));
					Assert.StartsWith("0|0000|00100000|", dev.CurrentStatus);
				}
				finally
				{
					Priv.Call(mgr, "InternalShutdown");
				}
			}
		}

		[Fact]
		public void The_EZBridge_link_is_not_connected_before_it_connects_and_a_write_connects_it()
		{
			Priv.QuietServer();
			TcpListener bridge = new TcpListener(IPAddress.Loopback, 0);
			bridge.Start();
			// The link is built directly from its nested type with a manager, a host and a port,
			// with no startup.
			object link = Priv.New(Priv.Type(typeof(InsteonManager), "PowerLincNet"), new InsteonManager(), "127.0.0.1", ((IPEndPoint)bridge.LocalEndpoint).Port);
			try
			{
				Assert.False((bool)Priv.Get(link, "IsConnected"));
				// Write reports success, and this first write is what makes the connection.
				Assert.True((bool)Priv.Call(link, "Write", new byte[] { 0x02, 0x60 }));
				using (TcpClient c = bridge.AcceptTcpClient())
				{
					StringBuilder text = new StringBuilder();
					byte[] buf = new byte[1024];
					int n;
					// Without the timeout, a link that never sends would hang the test instead of
					// failing it.
					c.ReceiveTimeout = 5000;
					// The text may arrive in several pieces, so reading goes on until GetVersion
					// appears or the stream closes.
					while (!text.ToString().Contains("<command>GetVersion") && (n = c.GetStream().Read(buf, 0, buf.Length)) > 0)
						text.Append(Encoding.ASCII.GetString(buf, 0, n));
					Assert.Contains("<command>GetVersion", text.ToString());
				}
			}
			finally
			{
				((IDisposable)link).Dispose();
				bridge.Stop();
			}
		}

		[Fact]
		public void PowerLinc_1132_second_preset_dim_code_reports_the_upper_16_levels()
		{
			Priv.QuietServer();
			object ctrl = Priv.New(Priv.Type(typeof(X10Module), "PowerLinc132Controller"), new PowerLinc1132Manager());
			string got = null;
			X10Controller.AsyncCommandReceived onCmd = (cmd, level) => got = cmd + " " + level;
			// ctrl is typed as object, so the public callback field is set by reflection.
			typeof(X10Controller).GetField("OnAsynchCommandReceived").SetValue(ctrl, onCmd);
			// house letter M is preset level 1; with the second preset-dim code ('l') it is level 17 of 32
			Priv.Call(ctrl, "ProcessPlxReceivedPacket", new byte[] { 0, 0, 0, (byte)'M', (byte)'l', 0, 0, 0, 0 });
			Assert.Equal("PDIM17 52", got);
		}

		/// <summary>
		/// the module of an EZRain sprinkler controller as the adapter sees it
		/// </summary>
		class SprinklerModule : RealProxy
		{
			public SprinklerModule() : base(typeof(IKnownModule)) { }

			/// <summary>
			/// Answers each call by its name: SPRINKLER for ModuleClass, its own argument as the
			/// single address part, true only for IsValidAddress among bool methods, the default
			/// for other value types, and null for everything else.
			/// </summary>
			public override IMessage Invoke(IMessage msg)
			{
				IMethodCallMessage call = (IMethodCallMessage)msg;
				Type ret = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
				object val = null;
				if (call.MethodName == "get_ModuleClass") val = EModuleClass.SPRINKLER;
				else if (call.MethodName == "GetAddressParts") val = new[] { (string)call.InArgs[0] };
				else if (ret == typeof(bool)) val = call.MethodName == "IsValidAddress";
				else if (ret.IsValueType && ret != typeof(void)) val = Activator.CreateInstance(ret);
				return new ReturnMessage(val, null, 0, call.LogicalCallContext, call);
			}
		}

		/// <summary>
		/// An EZBridge on loopback with one EZRain controller behind it: each SndIns command is echoed as
		/// the PLM frame with ACK (or NAK), then the device answers with a standard message whose cmd2 is
		/// the status byte for a valve command, the memory byte for a peek, else the cmd2 it got.
		/// </summary>
		class EzBridge : IDisposable
		{
			readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
			/// <summary>
			/// These eight bytes are the device memory that the peek (0x2B) and poke (0x29)
			/// commands read and write.
			/// </summary>
			readonly byte[] _memory = { 2, 2, 2, 2, 2, 2, 2, 2 };
			/// <summary>
			/// The last peeked address; the next poke writes there.
			/// </summary>
			int _addr;
			/// <summary>
			/// The Serve thread adds to this list under a lock while the test reads it.
			/// </summary>
			public readonly List<string> Sent = new List<string>();
			public volatile bool Nak;
			public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

			public EzBridge()
			{
				_listener.Start();
				// Serve accepts only one client. It runs on a background thread so it cannot keep
				// the test process alive.
				new Thread(Serve) { IsBackground = true }.Start();
			}

			void Serve()
			{
				try
				{
					using (TcpClient c = _listener.AcceptTcpClient())
					{
						NetworkStream s = c.GetStream();
						StringBuilder text = new StringBuilder();
						byte[] buf = new byte[1024];
						int n;
						while ((n = s.Read(buf, 0, buf.Length)) > 0)
						{
							text.Append(Encoding.ASCII.GetString(buf, 0, n));
							int end;
							// Complete commands are cut off at each "</command>", and a partial
							// command stays in text until more bytes arrive.
							while ((end = text.ToString().IndexOf("</command>")) >= 0)
							{
								string cmd = text.ToString(0, end);
								// The 10 here is the length of "</command>".
								text.Remove(0, end + 10);
								Match m = Regex.Match(cmd, @"<command>(\w+)");
								List<string> parms = new List<string>();
								foreach (Match pm in Regex.Matches(cmd, @"<parameter\d+>(\w+)</"))
									parms.Add(pm.Groups[1].Value);
								lock (Sent) Sent.Add(m.Groups[1].Value + " " + string.Join(" ", parms));
								// Only SndIns gets an answer; any other command is just recorded.
								if (m.Groups[1].Value == "SndIns")
									Answer(s, parms.ConvertAll(v => Convert.ToByte(v, 16)).ToArray());
							}
						}
					}
				}
				catch (Exception) { }
			}

			void Answer(NetworkStream s, byte[] p)
			{
				// The PLM echo repeats the six parameters and then adds 0x06 for ACK or 0x15 for
				// NAK. After a NAK no device answer follows.
				Respond(s, "SndIns", new byte[] { 0x02, 0x62, p[0], p[1], p[2], p[3], p[4], p[5], (byte)(Nak ? 0x15 : 0x06) });
				if (Nak)
					return;
				byte cmd2 = p[5];
				// A valve command answers 0x80 | valve, so valve 2 gives 0x82.
				if (p[4] == 0x40) cmd2 = (byte)(0x80 | p[5]);
				else if (p[4] == 0x2B) cmd2 = _memory[_addr = p[5]];
				else if (p[4] == 0x29) _memory[_addr] = p[5];
				Thread.Sleep(50);
				// The device's standard message carries its own address as the sender, echoes
				// cmd1, and carries the cmd2 chosen above.
				Respond(s, "InsStdMsg", new byte[] { 0x02, 0x50, 0x04, p[0], p[1], p[2], 0x00, 0x00, 0x01, 0x20, p[4], cmd2 });
			}

			static void Respond(NetworkStream s, string name, byte[] frame)
			{
				StringBuilder r = new StringBuilder("<Response>" + name + "\n");
				for (int i = 0; i < frame.Length; i++)
					r.AppendFormat("  <Parameter{0}>0x{1:X2}</Parameter{0}>\n", i + 1, frame[i]);
				byte[] b = Encoding.ASCII.GetBytes(r.Append("</Response>\n").ToString());
				s.Write(b, 0, b.Length);
			}

			public void Dispose()
			{
				_listener.Stop();
			}
		}
	}
}
