using System;
using System.Xml;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Server
{
	/// <summary>
	/// The remote API's data jobs (server Command) on the running server.
	/// </summary>
	[Collection("server")]
	public class CommandTests
	{
		private readonly IAuServerExt _srv;
		public CommandTests(ServerFixture fx) { _srv = fx.Server; }

		private XmlNode Node(string path)
		{
			// Each call reloads the whole data set, so every check sees the server's current
			// state. The result is null when nothing matches.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(_srv.GetXmlDataSet());
			return doc.SelectSingleNode("/mControlDatabase/" + path);
		}

		[Fact]
		public void ZonesAreAddedRenamedReorderedAndDeletedWithTheirEvents()
		{
			// The listener exists before the adds, so their events are caught. Zone events carry
			// the zone's name.
			ServerEvents ev = new ServerEvents(_srv);
			int a = _srv.AddZone("Cmd zone A"), b = _srv.AddZone("Cmd zone B");
			Assert.True(ev.WaitFor(AuServerEventReason.INSERT_ZONE, "Cmd zone A", 5000));
			Assert.Equal(a, _srv.UpdateZone(a, "Cmd zone A2"));
			Assert.True(ev.WaitFor(AuServerEventReason.CHANGE_ZONE, "Cmd zone A2", 5000));
			Assert.True(_srv.SaveZoneOrder("z" + b + ",z" + a));
			// The order is the zero-based position in the saved list.
			Assert.Equal("0", Node("Zones/Zone[id=" + b + "]/order").InnerText);
			Assert.Equal("1", Node("Zones/Zone[id=" + a + "]/order").InnerText);
			Assert.Equal(a, _srv.DeleteZone(a));
			Assert.True(ev.WaitFor(AuServerEventReason.DELETE_ZONE, "Cmd zone A2", 5000));
			Assert.Null(Node("Zones/Zone[id=" + a + "]"));
			_srv.DeleteZone(b);
		}

		[Fact]
		public void DevicesMoveAndTheirUseBlocksDeletes()
		{
			int z1 = _srv.AddZone("Dev zone 1"), z2 = _srv.AddZone("Dev zone 2");
			int dev = _srv.AddDevice("Cmd lamp", "B2", "X10_APPLIANCE", "", z1, "", "X10", "32767", "");
			Assert.True(dev >= 0);
			Assert.Equal("Cmd lamp", Node("Devices/Device[id=" + dev + "]/name").InnerText);
			Assert.False(_srv.IsDeleteZoneAllowed(z1));
			// A zone that holds a device is refused with -999999 rather than an exception.
			Assert.Equal(-999999, _srv.DeleteZone(z1));
			Assert.True(_srv.MoveDeviceToNewZone(dev, z2));
			Assert.True(_srv.IsDeleteZoneAllowed(z1));
			Assert.Equal(dev, _srv.UpdateDevice(dev, "Cmd lamp 2", "B3", "X10_APPLIANCE", "", z2, "", "X10", "1", ""));
			XmlNode d = Node("Devices/Device[id=" + dev + "]");
			Assert.Equal(new[] { "Cmd lamp 2", "B3", z2.ToString() }, new[] { d["name"].InnerText, d["address"].InnerText, d["zoneid"].InnerText });

			int mac = _srv.AddMacro("Dev macro", z1, "", true);
			int act = _srv.AddAction("DEVICE", mac, dev + "|ON");
			// An action that refers to the device blocks its delete until the action is gone.
			Assert.False(_srv.IsDeleteDeviceAllowed(dev));
			Assert.Equal(-999999, _srv.DeleteDevice(dev));
			_srv.DeleteAction(act);
			Assert.True(_srv.IsDeleteDeviceAllowed(dev));
			Assert.Equal(dev, _srv.DeleteDevice(dev));
			Assert.Null(Node("Devices/Device[id=" + dev + "]"));
			_srv.DeleteMacro(mac);
		}

		[Fact]
		public void MacrosHoldTriggersConditionsAndActionsAndGoWithThem()
		{
			int mac = _srv.AddMacro("Cmd macro", 0, "Macro.gif", false);
			int trig = _srv.AddTrigger("Cmd trigger", mac);
			int cond = _srv.AddCondition("TIMEOFDAY", trig, "1111111|03:04:05");
			Assert.True(cond >= 0);
			// A device-change condition that names no device, and an unknown condition type, are
			// both refused with -999999.
			Assert.Equal(-999999, _srv.AddCondition("DEVICECHANGE", trig, "no device"));
			Assert.Equal(-999999, _srv.AddCondition("NO_SUCH_TYPE", trig, "x"));
			Assert.Equal(cond, _srv.UpdateCondition(cond, "TIMEOFDAY", trig, "1111111|04:05:06"));
			Assert.Equal("1111111|04:05:06", Node("Conditions/Condition[id=" + cond + "]/condition").InnerText);
			int every = _srv.AddCondition("RECURRINGTIMER", trig, "1111111|08:00:00|0:15:00|3");
			// "08:00:00|0:15:00|3" is named "08:00@15:00,3x": the start's hours and minutes, the
			// interval's minutes and seconds, then the count.
			Assert.Equal("08:00@15:00,3x", Node("Conditions/Condition[id=" + every + "]/name").InnerText);
			int a1 = _srv.AddAction("DELAY", mac, "0:00:01|0"), a2 = _srv.AddAction("DELAY", mac, "0:00:02|0");
			int app = _srv.AddAction("RUNAPP", mac, "/bin/echo|Tom & Jerry");
			// The "&" is stored as given.
			Assert.Equal("/bin/echo|Tom & Jerry", Node("Actions/Action[id=" + app + "]/command").InnerText);

			// The enabled list pairs with the ids, so a1 is enabled and a2 is not. The order list
			// "a2,a1" puts a1 at position 1.
			Assert.True(_srv.SaveActionOrder(mac, a1 + "," + a2, "true,false", a2 + "," + a1));
			Assert.Equal(new[] { "1", "false" }, new[] { Node("Actions/Action[id=" + a1 + "]/order").InnerText, Node("Actions/Action[id=" + a2 + "]/enabled").InnerText });
			Assert.True(_srv.SaveTriggerOrder(mac, trig.ToString(), "false", ""));
			Assert.Equal("false", Node("Triggers/Trigger[id=" + trig + "]/enabled").InnerText);
			Assert.True(_srv.SaveMacroEnab(mac.ToString(), "false", ""));
			// The macro's flag reads back as "False", capitalised unlike the trigger's "false".
			Assert.Equal("False", Node("Macros/Macro[id=" + mac + "]/enabled").InnerText);

			// Deleting a macro takes its triggers, conditions and actions with it.
			Assert.Equal(mac, _srv.DeleteMacro(mac));
			Assert.Null(Node("Macros/Macro[id=" + mac + "]"));
			Assert.Null(Node("Triggers/Trigger[id=" + trig + "]"));
			Assert.Null(Node("Conditions/Condition[id=" + cond + "]"));
			Assert.Null(Node("Actions/Action[id=" + a1 + "]"));
		}

		[Fact]
		public void CommandsInUseByAConditionCannotBeDeleted()
		{
			int cmd = _srv.AddCommand("Cmd ext", 'T', "EXTERNAL", "<x/>");
			Assert.Equal("EXTERNAL", Node("Commands/Command[id=" + cmd + "]/typename").InnerText);
			int mac = _srv.AddMacro("Cmd ext macro", 0, "", false);
			int cond = _srv.AddCondition("EXTERNAL", _srv.AddTrigger("Cmd ext trig", mac), cmd.ToString());
			// A condition that uses the command blocks its delete until the condition is gone.
			Assert.False(_srv.IsDeleteCommandAllowed(cmd));
			Assert.Equal(-999999, _srv.DeleteCommand(cmd));
			_srv.DeleteCondition(cond);
			Assert.Equal(cmd, _srv.UpdateCommand(cmd, "Cmd ext 2", 'T', "EXTERNAL", "<y/>"));
			Assert.Equal("Cmd ext 2", Node("Commands/Command[id=" + cmd + "]/name").InnerText);
			Assert.Equal(cmd, _srv.DeleteCommand(cmd));
			_srv.DeleteMacro(mac);
		}

		[Fact]
		public void AnUpdateWithTheAddIdIsRefused()
		{
			// -999999 is the id the add calls return on failure. An update with it throws and
			// writes nothing.
			Assert.Throws<ArgumentException>(() => _srv.UpdateZone(-999999, "Not added"));
			Assert.Null(Node("Zones/Zone[name='Not added']"));
		}
	}
}
