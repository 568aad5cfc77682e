using mControl;
using Microsoft.MediaCenter.UI;
using Xunit;

namespace mHome.Tests.Mce
{
	/// <summary>
	/// The add-in's own parsing of the status strings the server hands it.
	/// </summary>
	public class McmlRulesTests
	{
		[Fact]
		public void StatusTextFollowsTheModuleClass()
		{
			// formatStatus picks its layout from the module class. For "x|00100100" it lists
			// valves 2 and 5, the zero-based positions of the '1' characters, each followed by a
			// space. An empty class gives the unknown text instead of throwing.
			StatusInfo info = new StatusInfo();
			Assert.Equal("Off", info.formatStatus("-1", "switch"));
			Assert.Equal("Armed\nNot Ready", info.formatStatus("1,30|001,00", "ALARMSYS"));
			Assert.Equal("72°F\nMode HEAT\nFan OFF", info.formatStatus("F|72|70|68|76|HEAT|", "THERMOSTAT"));
			Assert.Equal("Running\nProgram 2\nOpen Valve:\n2 5 ", info.formatStatus("x|00100100", "SPRINKLER"));
			Assert.Equal("Not Initialized", info.formatStatus("1", "CUSTOM"));
			Assert.Equal("Status Unknown (N)", info.formatStatus("1", ""));
		}

		[Fact]
		public void SecurityModesAndZonesFollowThePanel()
		{
			SecuritySetup setup = new SecuritySetup();
			// A null panel type still yields a list, and the longest one: 7 modes against 3 and 4.
			Assert.Equal(3, setup.getModes("vista").Count);
			Assert.Equal(4, setup.getModes("DSCPS").Count);
			Assert.Equal(7, setup.getModes(null).Count);

			Base_Security panel = new Base_Security();
			// The part before the first bar is skipped, and each later part is "zone,code". An
			// unknown code such as "zz" still adds a zone, shown as Disabled and Normal.
			panel.load("hdr|001,19|002,4C|003,zz");
			Assert.Equal(3, panel.SecurityZoneItems.Count);
			SecurityZoneItem z = (SecurityZoneItem)panel.SecurityZoneItems[0];
			Assert.Equal(new[] { "001", "Burglar Entry/Exit 1", "Violated" }, new[] { z.ZoneID, z.ZoneDefinition, z.ZoneStatus });
			z = (SecurityZoneItem)panel.SecurityZoneItems[1];
			Assert.Equal(new[] { "Burglar Interior", "Bypassed" }, new[] { z.ZoneDefinition, z.ZoneStatus });
			z = (SecurityZoneItem)panel.SecurityZoneItems[2];
			Assert.Equal(new[] { "Disabled", "Normal" }, new[] { z.ZoneDefinition, z.ZoneStatus });
		}

		[Fact]
		public void ThermostatAndSprinklerSettingsComeFromTheStatus()
		{
			ThermostatSetup hvac = new ThermostatSetup();
			hvac.initialize("F|72|70|68|76|H|A");
			// The third field (70) is read by none of these getters: the heat set point is the
			// fourth field and the cool set point the fifth.
			Assert.Equal(new[] { "F", "72", "68", "76", "H", "A" }, new[] { hvac.getScale(), hvac.getTemp(), hvac.getHeatSP(), hvac.getCoolSP(), hvac.getHeatMode(), hvac.getFanMode() });
			Assert.True(hvac.isSelected("fan", "A"));
			hvac.initialize("");
			// An empty status leaves the heat slider at 15.
			Assert.Equal(15f, hvac.getSHeatSP());

			SprinklerSetup sprinkler = new SprinklerSetup();
			sprinkler.initialize("S|10|01000000|0,0,0,0,0,0,0,0|5,10,0,0,0,0,0,0|0|0|0");
			Assert.Equal("10", sprinkler.getCurrentProgram("Program 1", 1).Value);
			Assert.Equal("0", sprinkler.getCurrentProgram("Main", 1).Value);
			// The program name is matched without regard to case, so a save to "program 2" reads
			// back under "Program 2".
			sprinkler.saveCurrentProgram("program 2", T("1"), T("2"), T("3"), T("4"), T("5"), T("6"), T("7"), T("8"));
			Assert.Equal("3", sprinkler.getCurrentProgram("Program 2", 2).Value);
			Assert.Equal(8, sprinkler.getValves().Count);
		}

		private static EditableText T(string v) { return new EditableText { Value = v }; }
	}
}
