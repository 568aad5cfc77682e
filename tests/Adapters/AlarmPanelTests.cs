/*
 * Tests the Ademco, DSC and Elk M1 alarm panel managers in process, without a panel. Each test
 * builds an outgoing frame through the manager's nested HardwareMessage type and checks its exact
 * text or bytes, then hands received frames to MessageArrived and reads back the partition array
 * the manager keeps in _partitions. The Elk test also starts a manager against a loopback listener
 * that accepts the connection but never replies. Non-public members are reached by name through
 * Priv, so renaming any of them breaks these tests.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Adapters;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Adapters
{
	public class AlarmPanelTests
	{
		static byte[] Bytes(string s) { return Encoding.ASCII.GetBytes(s); }

		[Fact]
		public void Ademco_frames_an_arm_command_and_takes_the_partition_status()
		{
			Priv.QuietServer();
			// "ARM AWAY 1234" becomes "aa" + the code padded to 6 digits
			object msg = Priv.New(Priv.Type(typeof(AdemcoManager), "HardwareMessage"), "aa001234");
			Assert.Equal("0Eaa001234003F\r\n", Priv.Get(msg, "_message"));

			AdemcoManager mgr = new AdemcoManager();
			// Partitions must exist before a frame arrives, or there is no array for
			// MessageArrived to update.
			Priv.Call(mgr, "CreatePartitionsAndZones");
			// This frame differs from the next one only in its last checksum digit.
			Priv.Call(mgr, "MessageArrived", Bytes("10ASAHDDDDDD008B\r\n"));   // bad checksum: dropped
			SPartitionInfo[] parts = (SPartitionInfo[])Priv.Get(mgr, "_partitions");
			// Partition 1 still reads Empty, so the frame with the bad checksum changed nothing.
			Assert.Equal(EArmingStatus.Empty, parts[0].armLogicalStatus);

			Priv.Call(mgr, "MessageArrived", Bytes("10ASAHDDDDDD008A\r\n"));
			parts = (SPartitionInfo[])Priv.Get(mgr, "_partitions");
			// One status frame sets three partitions at once: the first three entries of the
			// array.
			Assert.Equal(EArmingStatus.Armed_Away, parts[0].armLogicalStatus);
			Assert.Equal(EArmingStatus.Armed_Stay, parts[1].armLogicalStatus);
			Assert.Equal(EArmingStatus.Disarmed, parts[2].armLogicalStatus);

			// zones of partition 8 ("zp" numbers partitions from 1): a fire alarm on zone 5 is partition 8's
			Priv.Call(mgr, "MessageArrived", Bytes("68ZP" + new string('8', 96) + "0088\r\n"));
			Priv.Call(mgr, "MessageArrived", Bytes("0CNQ060500C3\r\n"));
			parts = (SPartitionInfo[])Priv.Get(mgr, "_partitions");
			// Index 7 is partition 8, because the array is 0-based while "zp" counts partitions
			// from 1.
			Assert.Equal(EArmState.Fire_Alarm, parts[7].armPhysicalState);
		}

		[Fact]
		public void Dsc_frames_an_arm_command_and_takes_partition_events()
		{
			Priv.QuietServer();
			// The command is picked by its enum name from the nested EAppOrigCmds type, and "1" is
			// the partition.
			object msg = Priv.New(Priv.Type(typeof(DscManager), "HardwareMessage"), Priv.Enum(typeof(DscManager), "EAppOrigCmds", "ARM_AWAY"), "1");
			// Unlike the Ademco and Elk messages, the DSC message is checked as the bytes it
			// sends.
			Assert.Equal(Bytes("0301C4\r\n"), (byte[])Priv.Get(msg, "DataToSend"));

			DscManager mgr = new DscManager();
			Priv.Call(mgr, "CreatePartitionsAndZones");
			Priv.Call(mgr, "MessageArrived", Bytes("6521CE\r\n"));   // partition 1 armed
			SPartitionInfo[] parts = (SPartitionInfo[])Priv.Get(mgr, "_partitions");
			Assert.Equal(EArmUpState.Armed_Fully, parts[0].armUpState);

			Priv.Call(mgr, "MessageArrived", Bytes("6501CC\r\n"));   // partition 1 ready
			parts = (SPartitionInfo[])Priv.Get(mgr, "_partitions");
			// The same partition moves from Armed_Fully back to Disarmed and Ready_To_Arm on the
			// "ready" frame.
			Assert.Equal(EArmingStatus.Disarmed, parts[0].armLogicalStatus);
			Assert.Equal(EArmUpState.Ready_To_Arm, parts[0].armUpState);
		}

		[Fact]
		public void ElkM1_frames_an_arm_command_and_takes_the_area_status()
		{
			Priv.QuietServer();
			// "ARM AWAY 1234" on area 1
			object msg = Priv.New(Priv.Type(typeof(ElkM1Manager), "HardwareMessage"), "a11001234");
			Assert.Equal("0Da11001234003F\r", Priv.Get(msg, "StringToSend"));

			ElkM1Manager mgr = new ElkM1Manager();
			Priv.Call(mgr, "CreatePartitionsAndZones");
			Priv.Call(mgr, "MessageArrived", Bytes("1EAS100000003111111100000000000B\r\n"));
			SPartitionInfo[] parts = (SPartitionInfo[])Priv.Get(mgr, "_partitions");
			Assert.Equal(EArmingStatus.Armed_Away, parts[0].armLogicalStatus);
			Assert.Equal(EArmUpState.Armed_with_Exit_Timer_working, parts[0].armUpState);
			Assert.Equal(EArmingStatus.Disarmed, parts[1].armLogicalStatus);

			// a panel that takes the connection but never answers the clock set is not found: offline
			TcpListener mute = new TcpListener(IPAddress.Loopback, 0);
			mute.Start();
			mgr = new ElkM1Manager();
			Hashtable p = new Hashtable();
			p["ConnectUsing"] = new ConfigParam("ConnectUsing", "ETHERNET", "", "");
			p["IPAddress"] = new ConfigParam("IPAddress", "127.0.0.1", "", "");
			p["IPPort"] = new ConfigParam("IPPort", ((IPEndPoint)mute.LocalEndpoint).Port.ToString(), "", "");
			// A short response timeout keeps the wait for the clock-set answer brief.
			p["ResponseTimeout"] = new ConfigParam("ResponseTimeout", "300", "", "");
			Priv.Call(mgr, "SetParameters", p);
			try
			{
				Priv.Call(mgr, "InternalStartup");
				// InternalStartup returns rather than throws when the panel stays silent; only
				// State shows the failure.
				Assert.Equal(EAdapterState.Offline, mgr.State);
			}
			finally
			{
				// Shutdown and Stop run even when an assertion fails, so the connection and the
				// port don't outlast the test.
				Priv.Call(mgr, "InternalShutdown");
				mute.Stop();
			}
		}
	}
}
