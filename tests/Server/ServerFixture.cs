using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using DorsaNia.mServer;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Server
{
	/// <summary>
	/// Tests that need the running server join this collection; they share one server.
	/// </summary>
	[CollectionDefinition("server")]
	public class ServerCollection : ICollectionFixture<ServerFixture> { }

	/// <summary>
	/// Starts the server the way AutomationLauncher does (mServerManager.StartAutomationManager with
	/// the path of mServer.exe), in this process, from a fresh copy of out/server: in its own
	/// AppDomain, so that mServer.exe.config is the configuration it reads, as under mono. The
	/// database is created in the copy's data folder. Clients reach it through remoting.
	/// </summary>
	public sealed class ServerFixture : IDisposable
	{
		public const string Url = "tcp://localhost:29992/mAuServerURI";

		private static bool _channelRegistered;
		private readonly ServerHost _host;

		/// <summary>The copy: Root/server (mServer.exe ...), Root/data, Root/logs.</summary>
		public string Root { get; private set; }
		public string ExePath { get { return Path.Combine(Root, "server", "mServer.exe"); } }
		public AppDomain Domain { get; private set; }
		/// <summary>The remote API at tcp://localhost:29992/mAuServerURI.</summary>
		public IAuServerExt Server { get; private set; }

		public ServerFixture()
		{
			string outDir = Path.GetDirectoryName(Path.GetDirectoryName(new Uri(typeof(ServerFixture).Assembly.CodeBase).LocalPath));
			Root = Path.Combine(Path.GetTempPath(), "mHome-tests-" + Guid.NewGuid().ToString("N"));
			CopyDir(Path.Combine(outDir, "server"), Path.Combine(Root, "server"));

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = Path.Combine(Root, "server");
			setup.ConfigurationFile = ExePath + ".config";
			Domain = AppDomain.CreateDomain("mServer", null, setup);
			_host = (ServerHost)Domain.CreateInstanceFromAndUnwrap(typeof(ServerHost).Assembly.Location, typeof(ServerHost).FullName);
			_host.Start(ExePath);

			if (!_channelRegistered)
			{
				// Port 0: a callback channel of its own, so the server's events reach this side.
				IDictionary props = new Hashtable();
				props["name"] = "mHome.Tests.tcp";
				props["port"] = 0;
				BinaryServerFormatterSinkProvider srv = new BinaryServerFormatterSinkProvider();
				srv.TypeFilterLevel = TypeFilterLevel.Full;
				ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), srv), false);
				_channelRegistered = true;
			}
			Server = (IAuServerExt)Activator.GetObject(typeof(IAuServerExt), Url);
		}

		/// <summary>Whether the start got past the licence check (mServerManager._isRunning).</summary>
		public bool IsRunning { get { return _host.IsRunning; } }

		/// <summary>Stops the server and starts it again on the same files.</summary>
		public void Restart()
		{
			_host.Stop();
			_host.Start(ExePath);
		}

		public void Dispose()
		{
			try { _host.Stop(); } catch { }
			try { AppDomain.Unload(Domain); } catch { }
			try { Directory.Delete(Root, true); } catch { }
		}

		private static void CopyDir(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from))
				File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
		}
	}

	/// <summary>
	/// Runs in the server's AppDomain.
	/// </summary>
	public sealed class ServerHost : MarshalByRefObject
	{
		public void Start(string exePath) { mServerManager.StartAutomationManager(IntPtr.Zero, exePath); }
		public void Stop() { mServerManager.StopAutomationManager(); }
		public bool IsRunning { get { return mServerManager._isRunning; } }
		public override object InitializeLifetimeService() { return null; }
	}
}
