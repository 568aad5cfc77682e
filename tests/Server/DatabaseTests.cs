using System;
using System.IO;
using System.Linq;
using DorsaNia.mHome.Api;
using DorsaNia.mServer;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Server
{
	/// <summary>
	/// The server's database as the start opens it: created from the shipped schema, checked by DbUpdater, loaded into the lists.
	/// </summary>
	[Collection("server")]
	public class DatabaseTests
	{
		private readonly ServerFixture _fx;
		private readonly DbProbe _probe;
		public DatabaseTests(ServerFixture fx)
		{
			_fx = fx;
			_probe = (DbProbe)fx.Domain.CreateInstanceFromAndUnwrap(typeof(DbProbe).Assembly.Location, typeof(DbProbe).FullName);
		}

		[Fact]
		public void NewDatabaseIsMadeFromTheSchemaAtTheVersionDbUpdaterLeaves()
		{
			_probe.FlushLog();
			string log = string.Concat(Directory.GetFiles(Path.Combine(_fx.Root, "logs"), "mControl*.log").Select(File.ReadAllText));
			Assert.True(File.Exists(Path.Combine(_fx.Root, "data", "mHome.mdb")));
			Assert.Contains("Creating the database", log);
			Assert.Contains("Current database version is 2.0.1", log);
			Assert.DoesNotContain("has been upgraded", log);
		}

		[Fact]
		public void MissingKeysGiveNullAndTheBuiltInTriggersAreLoaded()
		{
			Assert.Equal("null null Manual Macro action", _probe.Lookups());
		}
	}

	/// <summary>
	/// Runs in the server's AppDomain.
	/// </summary>
	public sealed class DbProbe : MarshalByRefObject
	{
		public void FlushLog() { mServerManager.FlushLog(); }

		public string Lookups()
		{
			// an adapter's Startup adds its config item when GetConfigItem gives null
			IConfigItem cfg = SrvUtil.mServer.GetConfigItem(ECfgGroup.ModuleOpts, "NO_SUCH_KEY");
			return string.Join(" ", cfg == null ? "null" : cfg.Key, mServerManager.ZonesList[-1] == null ? "null" : "zone",
				mServerManager.TriggersList[SrvUtil.DEFAULT_MANUAL_TRIGGER].Name, mServerManager.TriggersList[SrvUtil.DEFAULT_MACROACTION_TRIGGER].Name);
		}
	}
}
