using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DorsaNia.mHome.Api;
using Mono.Data.Sqlite;
using Xunit;

namespace mHome.Tests.Server
{
	[Collection("server")]
	public class ServerTests
	{
		private readonly ServerFixture _fx;
		public ServerTests(ServerFixture fx) { _fx = fx; }

		[Fact]
		public void PingVersionAndBuildComeFromTheServerLibrary()
		{
			string lib = Path.Combine(_fx.Root, "server", "DorsaNia.mServer.Lib.dll");
			Assert.True(_fx.Server.Ping(Environment.MachineName));
			// The version comes from the assembly version, and the build number from the build
			// part of the file version.
			Assert.Equal(System.Reflection.AssemblyName.GetAssemblyName(lib).Version.ToString(), _fx.Server.GetVersion());
			Assert.Equal(FileVersionInfo.GetVersionInfo(lib).FileBuildPart, _fx.Server.GetBuildNumber());
		}

		[Fact]
		public void ConfigGroupsAndItemsAreAddedAndSet()
		{
			// The random suffix keeps reruns on the same data from clashing on the group name.
			int grp = _fx.Server.AddConfigGroup("Test group " + Guid.NewGuid().ToString("N").Substring(0, 8), "from a test", true);
			Assert.True(grp > 6);
			Assert.True(_fx.Server.AddConfigItem(grp, 'O', 'T', "Colour:", "COLOUR", "red", "a colour", "") > 0);
			Assert.True(_fx.Server.SetConfigItemValue(grp, "COLOUR", "blue"));
			Assert.Contains("= 'blue';", _fx.Server.GetJsConfigSet());
			Assert.False(_fx.Server.SetConfigItemValue(grp, "NO_SUCH_KEY", "x"));
		}

		[Fact]
		public void StyleSheetChangeAndUserSurviveARestart()
		{
			Assert.Equal("Blue - Static", _fx.Server.GetCurrentCSS());
			Assert.True(_fx.Server.SetConfigItemValue((int)ECfgGroup.Preferences, "UI_STYLESHEET", "Blue - Active"));
			// The server stores its data in a SQLite file despite the .mdb name. The account row
			// is written straight into it.
			using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(_fx.Root, "data", "mHome.mdb")))
			{
				db.Open();
				using (SqliteCommand cmd = new SqliteCommand("INSERT INTO [tblAccounts] VALUES ('tester', '1234', 'man', 3)", db))
					cmd.ExecuteNonQuery();
			}
			// After the restart, both the stylesheet and the user can only have come from storage.
			_fx.Restart();
			try
			{
				Assert.Equal("Blue - Active", _fx.Server.GetCurrentCSS());
				string userId = Regex.Match(_fx.Server.GetXmlDataSet(), "<user-id>([^<]+)</user-id>").Groups[1].Value;
				// Level 3 in the account row reads back as Admin.
				Assert.Equal(EUserAccessLevel.Admin, _fx.Server.GetUserAccessLevel(userId, "1234"));
				Assert.Equal(EUserAccessLevel.Deny, _fx.Server.GetUserAccessLevel(userId, "0000"));
			}
			finally { _fx.Server.SetConfigItemValue((int)ECfgGroup.Preferences, "UI_STYLESHEET", "Blue - Static"); }
		}

		[Fact]
		public void ExpiredEvaluationRunsButEveryActivationIsRefused()
		{
			Assert.True(_fx.IsRunning);
			Assert.Equal(string.Empty, _fx.Server.GetRegisteredUser());
			Assert.StartsWith("0<br>", _fx.Server.GetActivationString());
			// An expired evaluation refuses every key with a nonzero result, and web activation
			// throws.
			Assert.NotEqual(0, _fx.Server.SendActivationKey("ABCD-EFGH-IJKL"));
			Assert.Throws<AuServerException>(() => _fx.Server.DoWebActivation());
			Assert.Contains("var nDelay = '-0'", _fx.Server.GetJsDataSet());
		}

		[Fact]
		public void UpdateCheckReadsTheUpdateFile()
		{
			HttpListener web = new HttpListener();
			web.Prefixes.Add("http://localhost:29980/mcontrol/");
			web.Start();
			try
			{
				Assert.True(IsNewUpdateAvail(web, "99.0.0.0"));
				Assert.Equal("99.0.0.0", _fx.Server.GetWebVersion());
				Assert.False(IsNewUpdateAvail(web, "0.1.0.0"));
			}
			finally { web.Close(); }
		}

		private bool IsNewUpdateAvail(HttpListener web, string version)
		{
			string xml = "<mControl><version>" + version + "</version><build>1</build><file>mControl.msi</file></mControl>";
			// The answer is queued before the call, because IsNewUpdateAvail waits on the request.
			// GetContext serves exactly one request per check.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				HttpListenerContext ctx = web.GetContext();
				byte[] body = Encoding.UTF8.GetBytes(xml);
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			});
			return _fx.Server.IsNewUpdateAvail();
		}

		[Fact]
		public void UnknownSwitchShowsTheUsage()
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + _fx.ExePath + "\" /x");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = psi.RedirectStandardInput = true;
			using (Process p = Process.Start(psi))
			{
				// Closing stdin ends any wait for input, so only the usage text decides the
				// output.
				p.StandardInput.Close();
				string output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(30000));
				Assert.Contains("Usage: application [{-|/}parameters]", output);
			}
		}
	}
}
