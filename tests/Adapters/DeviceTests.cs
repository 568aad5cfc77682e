using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using DorsaNia.mServer.Adapters;
using Xunit;

namespace mHome.Tests.Adapters
{
	public class DeviceTests
	{
		[Fact]
		public void X10_command_becomes_cm11a_frames_and_received_bytes_become_commands()
		{
			Priv.QuietServer();
			// Cm11aController is nested in X10Module, and Priv.Type looks for nested types first.
			Type cm11a = Priv.Type(typeof(X10Module), "Cm11aController");
			X10CommandStruct cmd = new X10CommandStruct();
			// ParseX10Command returns 0 on success; the same cmd is filled again by ref for every
			// parse below.
			Assert.Equal(0, X10Controller.ParseX10Command(null, "A1 ON", ref cmd, false));
			Assert.Equal(new byte[] { 0x04, 0x66 }, (byte[])Priv.Call(cm11a, "GetAddressArray", cmd));
			Assert.Equal(new byte[] { 0x06, 0x62 }, (byte[])Priv.Call(cm11a, "GetCommandArray", cmd));

			// DIM carries its step in the header; a preset dim carries its level in the house nibble
			Assert.Equal(0, X10Controller.ParseX10Command(null, "A1 DIM 50", ref cmd, false));
			Assert.Equal(new byte[] { 0x5E, 0x64 }, (byte[])Priv.Call(cm11a, "GetCommandArray", cmd));
			Assert.Equal(0, X10Controller.ParseX10Command(null, "A1 PDIM_1 5", ref cmd, false));
			Assert.Equal(new byte[] { 0x06, 0x2A }, (byte[])Priv.Call(cm11a, "GetCommandArray", cmd));
			// A house letter outside the accepted range gives ushort.MaxValue rather than an
			// exception.
			Assert.Equal(ushort.MaxValue, X10Controller.ParseX10Command(null, "Q1 ON", ref cmd, false));

			// The reverse lookups take the bytes built above: 0x62 is the command byte of "A1 ON"
			// and 0x66 its address byte.
			Assert.Equal("On (A)", X10Module.GetX10CommandStringFromByte(0x62));
			// 0x2A, the byte sent for "PDIM_1 5", reads back in a different form than the one
			// parsed.
			Assert.Equal("PDIM4 13%", X10Module.GetX10CommandStringFromByte(0x2A));
			Assert.Equal("A1", X10Module.GetX10AddressStringFromByte(0x66));
		}

		[Fact]
		public void Hai_and_Rako_frame_their_commands()
		{
			object hai = Priv.New(Priv.Type(typeof(HaiRcsThermoManager), "HardwareMessage"), (byte)1,
				Priv.Enum(typeof(HaiRcsThermoManager), "EAppOrigCmds", "SET_REGS"), new byte[] { 0x3B, 74, 68, 3, 0 });
			// The register bytes pass through unchanged between two leading bytes and one trailing
			// byte.
			Assert.Equal(new byte[] { 0x01, 0x51, 0x3B, 0x4A, 0x44, 0x03, 0x00, 0x1E }, (byte[])Priv.Get(hai, "DataToSend"));

			object rako = Priv.New(Priv.Type(typeof(RakoManager), "HardwareMessage"), Priv.Enum(typeof(RakoManager), "EDictCommand", "LEVEL"), "255");
			// Rako commands go out as ASCII words ended by a lone CR.
			Assert.Equal(Encoding.ASCII.GetBytes("LEVEL 255\r"), (byte[])Priv.Get(rako, "DataToSend"));
		}

		[Fact]
		public void GlobalCache_expands_a_compressed_ir_code_into_its_sendir_line()
		{
			// GcIrNativeCommand lives in its own assembly, loaded by name; passing true makes a
			// missing type throw.
			Type gc = System.Reflection.Assembly.Load("DorsaNia.mServer.Adapters.GlobalCache").GetType("DorsaNia.mServer.Adapters.GcIrNativeCommand", true);
			object ir = Priv.New(gc, "GC-IRL,38000,21,21,21,64ABA");
			// The trailing letters of the code expand into repeats of earlier timing pairs, so the
			// sendir line is longer than the code.
			Assert.Equal("sendir,4:1,1,38000,2,1,21,21,21,64,21,21,21,64,21,21", Priv.Call(ir, "getIrXmitStr", "4:1", 1, 2));
		}

		[Fact]
		public void Camera_recording_is_saved_as_an_avi_file()
		{
			Priv.QuietServer();
			// A fresh folder per run keeps a file left over from an earlier run from passing the
			// checks.
			string dir = Path.Combine(Path.GetTempPath(), "mHome-avi-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "cam.avi");
			// 2 frames half a second apart: the measured rate equals the 4 fps asked for
			AviRecorder rec = new AviRecorder(file, 4, false, 0);
			rec.AddFrame(new Bitmap(8, 8, PixelFormat.Format24bppRgb), "cam");
			Thread.Sleep(500);
			rec.AddFrame(new Bitmap(8, 8, PixelFormat.Format24bppRgb), "cam");
			rec.Close();
			// Close finishes in the background: wait up to 5 s (50 × 100 ms) for the file to
			// appear and tmp-cam.avi to be gone.
			for (int i = 0; i < 50 && (!File.Exists(file) || File.Exists(Path.Combine(dir, "tmp-cam.avi"))); i++)
				Thread.Sleep(100);

			string avi = Encoding.ASCII.GetString(File.ReadAllBytes(file));
			Assert.StartsWith("RIFF", avi);
			Assert.Equal("AVI ", avi.Substring(8, 4));
			Assert.Equal(4, avi.Split(new[] { "00db" }, StringSplitOptions.None).Length - 1);   // 2 frames, 2 index entries
			Assert.False(File.Exists(Path.Combine(dir, "tmp-cam.avi")));
			Directory.Delete(dir, true);
		}
	}
}
