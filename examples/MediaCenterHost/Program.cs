// Example: does Windows Media Center's part for the add-in mControlMCML (015), on the stand-in in
// stubs/MediaCenter. It creates the add-in, calls Initialize and Launch, then drives the models the way
// the add-in's pages would (their markup is not in the tree, and the stand-in renders nothing).
// Usage: mono MediaCenterHost.exe [entry-point URL], with the server running; then type commands:
//   zone ID | cmd DEVID TEXT | macro ID | arm DEVID MODE PIN | thermo DEVID HEAT FAN HEATSP COOLSP
//   | camera DEVID | settings | (empty line: quit)
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using mControl;

static class Program
{
    static readonly StatusInfo _status = new StatusInfo();

    static void Main(string[] args)
    {
        var env = new MediaCenterEnvironment(new Version(6, 0, 6000, 16386));
        env.Navigated += (id, page) => Console.WriteLine("navigate {0}: {1}", id, page);
        HistoryOrientedPageSession.PageOpened += (page, props) => Console.WriteLine("page: " + page);
        var entryPoint = new Dictionary<string, object> { { "URL", args.Length > 0 ? args[0] : "http://localhost:29990/" } };
        var host = new AddInHost(env, new ApplicationContext(entryPoint));

        var addin = new MCML();
        ((IAddInModule)addin).Initialize(new Dictionary<string, object>(), entryPoint);
        ((IAddInEntryPoint)addin).Launch(host);

        Devices devices = null;
        OnUi(() =>
        {
            var zones = new Zones();
            foreach (ZoneItem z in ZoneObject.ZoneItems)
                Console.WriteLine("zone {0}: {1}", z.ID, z.Name);
            devices = new Devices();
            Show(devices, zones.firstZone);
        });
        string line;
        while (!string.IsNullOrEmpty(line = Console.ReadLine()))
        {
            string[] a = line.Split(new[] { ' ' }, 3);
            OnUi(() =>
            {
                switch (a[0])
                {
                    case "zone": Show(devices, a[1]); break;
                    case "cmd": new automationCommand().sendCommand(a[1], a[2]); break;
                    case "macro": new automationCommand().sendMacCommand(a[1]); break;
                    case "arm":
                        string[] m = a[2].Split(' ');
                        new SecuritySetup().applyChange(a[1], string.Join(" ", m, 0, m.Length - 1), new EditableText { Value = m[m.Length - 1] });
                        break;
                    case "thermo":
                        string[] t = a[2].Split(' ');
                        new ThermostatSetup().applyChange(a[1], t[0], t[1], float.Parse(t[2]), float.Parse(t[3]));
                        break;
                    case "camera":
                        var camera = new CameraSetup();
                        camera.initialize(DeviceObject.getItem(a[1]));
                        Console.WriteLine("camera: " + camera.getCamImgUrl());
                        break;
                    case "settings": new automationCommand().gotoSettings(); break;
                }
            });
        }
        ((IAddInModule)addin).Uninitialize();
    }

    // The zone's tiles with their status text; later status changes are printed as the tiles see them.
    static void Show(Devices devices, string zoneId)
    {
        devices.reload(zoneId);
        foreach (DeviceItem d in DeviceObject.DeviceItems)
        {
            Console.WriteLine("  {0} {1} [{2}] {3}", d.ID, d.Name, d.ModClass, _status.formatStatus(d.Status, d.ModClass));
            DeviceItem item = d;
            d.PropertyChanged += (s, e) => Console.WriteLine("  status {0}: {1}", item.ID, _status.formatStatus(item.Status, item.ModClass));
        }
    }

    // Runs the call on the UI thread, as the page markup's calls run, and waits for it.
    static void OnUi(Action action)
    {
        var done = new ManualResetEvent(false);
        Microsoft.MediaCenter.UI.Application.DeferredInvoke(o => { try { action(); } catch (Exception e) { Console.WriteLine(e.Message); } done.Set(); }, null);
        done.WaitOne();
    }
}
