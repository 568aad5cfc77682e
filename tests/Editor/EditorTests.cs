/*
 * Tests the configuration editor's form against the running server, using a virtual X display that
 * XDisplay provides when none is set. Each test opens the form and reaches its private fields and
 * handlers by reflection (Get and Call), calling them just as its buttons and validators would.
 * Changes made through the server come back to the form as events posted with Invoke, so Until
 * pumps the message loop while it waits for the trees to follow.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using DorsaNia.mControl.Lib;
using DorsaNia.mControlEditor;
using Xunit;

namespace mHome.Tests.Editor
{
	/// <summary>
	/// WinForms under Mono needs an X display: with none set, a private Xvfb is started.
	/// </summary>
	public class XDisplay : IDisposable
	{
		/// <summary>
		/// Null when DISPLAY was already set; Dispose then kills nothing.
		/// </summary>
		private Process _xvfb;

		public XDisplay()
		{
			if (Environment.GetEnvironmentVariable("DISPLAY") != null) return;
			// Display :97 is used whether or not it is free.
			_xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":97 -screen 0 1280x900x24") { UseShellExecute = false });
			// Gives Xvfb a second to start before any form is made on it.
			System.Threading.Thread.Sleep(1000);
			Environment.SetEnvironmentVariable("DISPLAY", ":97");
		}

		public void Dispose()
		{
			if (_xvfb != null) _xvfb.Kill();
		}
	}

	/// <summary>
	/// The editor's form against the running server, driven through its own handlers as its
	/// buttons and tree selections call them.
	/// </summary>
	[Collection("server")]
	public class EditorTests : IClassFixture<XDisplay>
	{
		/// <summary>
		/// Reads only non-public instance fields. For a public or missing name, GetField returns
		/// null and the call throws a NullReferenceException.
		/// </summary>
		private static object Get(object o, string field)
		{
			return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>
		/// Picks the first non-public instance method with this name and this parameter count;
		/// argument types are not compared.
		/// </summary>
		private static object Call(object o, string method, params object[] args)
		{
			foreach (MethodInfo m in o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance))
				if (m.Name == method && m.GetParameters().Length == args.Length)
					return m.Invoke(o, args);
			// Reached when no method has both the name and the parameter count.
			throw new MissingMethodException(method);
		}

		/// <summary>Pumps the form's messages until the condition holds (server events arrive through Invoke).</summary>
		private static bool Until(Func<bool> condition)
		{
			// Polls every 20 ms and gives up after 10 s.
			for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; System.Threading.Thread.Sleep(20))
			{
				// DoEvents runs the Invoke calls posted by server events, which is what changes
				// the trees.
				Application.DoEvents();
				if (condition()) return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the first direct child whose text matches exactly, or null when none does.
		/// Deeper levels are not searched.
		/// </summary>
		private static TreeNode Child(TreeNode parent, string text)
		{
			foreach (TreeNode n in parent.Nodes)
				if (n.Text == text) return n;
			return null;
		}

		/// <summary>
		/// The form is shown and its messages pumped once, so it has loaded before the test reads
		/// it; the next test expects it to be connected by then.
		/// </summary>
		private static mControlEditor Open()
		{
			mControlEditor editor = new mControlEditor();
			editor.Show();
			Application.DoEvents();
			return editor;
		}

		[Fact]
		public void ConnectFillsTheTreesAndDisconnectEmptiesThem()
		{
			using (mControlEditor editor = Open())
			{
				TreeView zones = (TreeView)Get(editor, "tvZones");
				TreeView macros = (TreeView)Get(editor, "tvMacros");
				mServerAPI server = (mServerAPI)Get(editor, "_mServer");
				Assert.Equal("Connected", ((StatusBar)Get(editor, "sbStatus")).Text);
				Assert.Equal("Zones", zones.Nodes[0].Text);
				// Each tree's root holds one child per zone or macro that the form's server client
				// lists.
				Assert.Equal(server.ZonesList.Count, zones.Nodes[0].Nodes.Count);
				Assert.Equal(server.MacrosList.Count, macros.Nodes[0].Nodes.Count);

				// A null sender and empty event arguments are enough for the menu handler.
				Call(editor, "miDisconnect_Click", null, EventArgs.Empty);
				Assert.Equal("Disconnected", ((StatusBar)Get(editor, "sbStatus")).Text);
				Assert.Empty(zones.Nodes);
			}
		}

		[Fact]
		public void ZoneAddRenameByAnotherClientAndDelete()
		{
			using (mControlEditor editor = Open())
			{
				TreeView zones = (TreeView)Get(editor, "tvZones");
				PanelZone pnlZone = (PanelZone)Get(editor, "pnlZone");
				// With the root "Zones" node selected and the add button as sender, saving creates
				// a new zone instead of updating one.
				zones.SelectedNode = zones.Nodes[0];
				pnlZone.ZoneName.Text = "Editor zone";
				Call(editor, "btSaveAdd_Click", pnlZone.AddButton, EventArgs.Empty);
				Assert.True(Until(() => Child(zones.Nodes[0], "Editor zone") != null));
				// Each zone node's Tag is the zone's XmlNode, which holds the server-assigned id.
				string id = ((System.Xml.XmlNode)Child(zones.Nodes[0], "Editor zone").Tag)["id"].InnerText;
				// Rows.Find with the integer id relies on the Zone table's primary key.
				Assert.Equal("Editor zone", ((DataSet)Get(editor, "_dsXML")).Tables["Zone"].Rows.Find(int.Parse(id))["name"]);

				// A second client renames the zone, so the editor can only learn of it through
				// server events.
				using (mServerAPI other = new mServerAPI("Other client"))
				{
					other.Initialize();
					other.UpdateZone(int.Parse(id), "Renamed zone");
				}
				Assert.True(Until(() => Child(zones.Nodes[0], "Renamed zone") != null));

				Call(editor, "DeleteZone", id);
				Assert.True(Until(() => Child(zones.Nodes[0], "Renamed zone") == null));
			}
		}

		[Fact]
		public void NameValidationRefusesEmptyIllegalAndLongNames()
		{
			using (mControlEditor editor = Open())
			{
				TextBox name = ((PanelZone)Get(editor, "pnlZone")).ZoneName;
				ErrorProvider errors = (ErrorProvider)Get(editor, "errorProvider");
				// The same CancelEventArgs is reused for every call, so only the error text and
				// the validity flag are checked.
				CancelEventArgs e = new CancelEventArgs();

				// A name of only a space counts as empty.
				name.Text = " ";
				Call(editor, "tbName_Validating", name, e);
				Assert.Equal("Name is required", errors.GetError(name));
				name.Text = "Den<1>";
				Call(editor, "tbName_Validating", name, e);
				Assert.StartsWith("Please ensure", errors.GetError(name));
				// This name is 20 characters long, over the 16 allowed.
				name.Text = "A zone name too long";
				Call(editor, "tbName_Validating", name, e);
				Assert.Equal("Zone names are limited to 16 characters in size", errors.GetError(name));
				Assert.False((bool)Get(editor, "zone_nameIsValid"));

				name.Text = "Den";
				Call(editor, "tbName_Validating", name, e);
				// A valid name clears the error, leaving an empty string.
				Assert.Equal("", errors.GetError(name));
				Assert.True((bool)Get(editor, "zone_nameIsValid"));
			}
		}

		[Fact]
		public void AddressValidationFollowsTheModulesProtocol()
		{
			using (mControlEditor editor = Open())
			{
				PanelDevice device = (PanelDevice)Get(editor, "pnlDevice");
				ErrorProvider errors = (ErrorProvider)Get(editor, "errorProvider");
				CancelEventArgs e = new CancelEventArgs();

				// With no protocol selected, the address is refused before its text is looked at.
				device.DeviceProtocol.Text = "";
				Call(editor, "tbAddress_Validating", device.Address, e);
				Assert.Equal("Must select adapter for this device", errors.GetError(device.Address));
				device.DeviceProtocol.Text = "X10";
				device.Address.Text = " Q3 ";
				Call(editor, "tbAddress_Validating", device.Address, e);
				Assert.Equal("X10 address error", errors.GetError(device.Address));
				Assert.False((bool)Get(editor, "devAddressIsValid"));
				// The surrounding spaces are trimmed and the lower-case letter is kept, as the
				// next assertion shows.
				device.Address.Text = " a05 ";
				Call(editor, "tbAddress_Validating", device.Address, e);
				Assert.Equal("a05", device.Address.Text);
				Assert.True((bool)Get(editor, "devAddressIsValid"));

				// a camera's options are joined with '|': a password holding one is refused
				PanelCamera camera = (PanelCamera)Get(editor, "pnlCamera");
				((TextBox)Get(camera, "tbPassword")).Text = "pw|1";
				Assert.Throws<ArgumentException>(() => camera.GetOptions());
			}
		}
	}
}
