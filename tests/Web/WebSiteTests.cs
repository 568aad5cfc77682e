/*
 * Tests the web site end to end through its pages. SiteFixture runs site.sh under bash on a free
 * loopback port and waits for it to answer. WebSiteTests then drives the handler pages with GET
 * queries or posted forms and reads their redirect targets. It also pulls record ids out of the
 * JavaScript in rendered pages so later requests can use them, which means the steps in each test
 * depend on the ones before. Joining the "server" collection brings up ServerFixture's server,
 * which the site and the direct remoting calls here both reach at the same fixed URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Web
{
	/// <summary>
	/// Serves out/site/ with the README's command (site.sh) on a free loopback port; the site reaches
	/// the server fixture's server over remoting.
	/// </summary>
	public sealed class SiteFixture : IDisposable
	{
		public readonly int Port;
		private readonly Process _site;

		public SiteFixture()
		{
			// Port 0 makes the OS pick a free loopback port; the listener is stopped again at once
			// so the site can bind that port itself.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			Port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			// site.sh is run from two folders above the test assembly's base directory, which is
			// also its working directory.
			string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
			_site = Process.Start(new ProcessStartInfo("bash", "site.sh " + Port) { WorkingDirectory = root, UseShellExecute = false });
			// Polls up to 120 times with a 500 ms sleep after each try, so about a minute plus
			// request time. A WebException (nothing listening yet) or a non-OK status just moves
			// on to the next try.
			for (int i = 0; i < 120; i++, Thread.Sleep(500))
				try { if (Request("Error.aspx", null).StatusCode == HttpStatusCode.OK) return; }
				catch (WebException) { }
			throw new TimeoutException("the web site did not start");
		}

		/// <summary>
		/// A null acceptEncoding leaves the header unset, and a non-null form turns the request
		/// into a urlencoded POST. Redirects are not followed, so callers can read the status and
		/// Location themselves.
		/// </summary>
		public HttpWebResponse Request(string pathAndQuery, string acceptEncoding, string form = null)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/" + pathAndQuery);
			req.AllowAutoRedirect = false;
			req.Timeout = 60000;
			req.UserAgent = "Mozilla/5.0 (X11; Linux x86_64; rv:115.0) Gecko/20100101 Firefox/115.0";
			if (acceptEncoding != null)
				req.Headers["Accept-Encoding"] = acceptEncoding;
			if (form != null)
			{
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				using (StreamWriter w = new StreamWriter(req.GetRequestStream()))
					w.Write(form);
			}
			// An error status that carries a response, such as 302, 404 or 500, is returned rather
			// than thrown, so callers can assert on StatusCode. A failure with no response, like a
			// refused connection, still throws.
			try { return (HttpWebResponse)req.GetResponse(); }
			catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
		}

		public void Dispose()
		{
			// The site process gets SIGTERM through the kill command and then up to 10 seconds to
			// exit; nothing waits beyond that.
			Process.Start("kill", "-TERM " + _site.Id).WaitForExit();
			_site.WaitForExit(10000);
		}
	}

	/// <summary>
	/// The web site's jobs, one test per page family, through its pages against the running server.
	/// </summary>
	[Collection("server")]
	public class WebSiteTests : IClassFixture<SiteFixture>
	{
		private readonly SiteFixture _site;
		public WebSiteTests(SiteFixture site) { _site = site; }

		private static IAuServerExt Server()
		{
			return (IAuServerExt)Activator.GetObject(typeof(IAuServerExt), "tcp://localhost:29992/mAuServerURI");
		}

		private string Body(string pathAndQuery)
		{
			using (HttpWebResponse r = _site.Request(pathAndQuery, null))
			using (StreamReader sr = new StreamReader(r.GetResponseStream()))
			{
				string body = sr.ReadToEnd();
				// On a non-OK status the page body becomes the failure message, so the site's
				// error text shows in the test output.
				Assert.True(r.StatusCode == HttpStatusCode.OK, pathAndQuery + ": " + body);
				return body;
			}
		}

		/// <summary>Where a handler page redirects to (the path and query after the host).</summary>
		private string Redirect(string pathAndQuery, string form = null)
		{
			using (HttpWebResponse r = _site.Request(pathAndQuery, null, form))
			{
				Assert.Equal(HttpStatusCode.Found, r.StatusCode);
				// The Location header is resolved against the site's root, so relative and
				// absolute forms both come out as, for example, "EditZone.aspx?zone=7", matching
				// the expected strings.
				return new Uri(new Uri("http://127.0.0.1:" + _site.Port + "/"), r.Headers["Location"]).PathAndQuery.TrimStart('/');
			}
		}

		/// <summary>The id of a record the server's JavaScript data set (in a page) holds under a name.</summary>
		private static string IdOf(string page, string ctor, string name)
		{
			// For ctor "myDevice" and name "Web lamp", this matches "new myDevice( 12, 'x', 'Web
			// lamp'" and returns "12". The name must appear before the first ')', and it is
			// regex-escaped.
			Match m = Regex.Match(page, "new " + ctor + @"\(\s*(\d+),[^)]*?'" + Regex.Escape(name) + "'");
			Assert.True(m.Success, ctor + " " + name);
			return m.Groups[1].Value;
		}

		private string AddZone(string name)
		{
			// An empty zone= adds a new zone. The redirect is expected to be that zone's EditZone
			// page, and the id after "zone=" is returned.
			string to = Redirect("saveZone.aspx?zone=&url=@@@&zname=" + Uri.EscapeDataString(name));
			Assert.StartsWith("EditZone.aspx?zone=", to);
			return to.Substring("EditZone.aspx?zone=".Length);
		}

		[Fact]
		public void HomeListsZonesAndDevicesAndSendsADeviceCommand()
		{
			string zone = AddZone("Web home zone");
			// An empty dev= adds the device to the zone, and the handler redirects back to that
			// zone's edit page.
			Assert.Equal("EditZone.aspx?zone=" + zone, Redirect("saveDevice.aspx?dev=&name=Web+lamp&add=A1&mod=X10_LAMP&img=&zone=" + zone
				+ "&adap=CM11A&url=@@@&mprotocol=X10&notify=0&options="));
			string home = Body("Default.aspx");
			Assert.Contains("'Web home zone'", home);
			string dev = IdOf(home, "myDevice", "Web lamp");
			// Sends ON to the new device; the page it renders marks that device's ON control
			// through focusStart.
			string page = Body("Default.aspx?address=A1&function=ON&level=0&dev=" + dev + "&adap=CM11A&zone=" + zone);
			Assert.Contains("focusStart=\"ON" + dev + "\"", page);
			// An empty address still renders the page with status OK (Body asserts that), with the
			// error shown inside it.
			Assert.Contains("Invalid device address", Body("Default.aspx?address=&function=ON&level=0&dev=" + dev + "&adap=CM11A&zone=" + zone));
		}

		[Fact]
		public void ZonesAndDevicesAreAddedReorderedAndDeleted()
		{
			string zone = AddZone("Web zone");
			Assert.Equal("ManageZones.aspx", Redirect("saveZone.aspx?zone=" + zone + "&zname=Web+zone+renamed&url=ManageZones.aspx"));
			Assert.Equal("EditZone.aspx?zone=" + zone, Redirect("saveDevice.aspx?dev=&name=Web+device&add=B2&mod=X10_LAMP&img=&zone=" + zone
				+ "&adap=CM11A&url=@@@&mprotocol=X10&notify=0&options="));
			string page = Body("EditZone.aspx?zone=" + zone);
			Assert.Contains("'Web zone renamed'", page);
			string dev = IdOf(page, "myDevice", "Web device");
			// The return url is percent-encoded so its own "?zone=" stays inside the single url
			// parameter.
			Assert.Equal("EditZone.aspx?zone=" + zone, Redirect("saveDevOrder.aspx?s=" + dev + "&zone=" + zone + "&zname=&nchange=false&url=EditZone.aspx%3Fzone%3D" + zone));
			Assert.Equal("EditZone.aspx?zone=" + zone, Redirect("delDev.aspx?device=" + dev + "&zone=" + zone + "&url=EditZone.aspx&order=0&maxDev=1"));
			Assert.DoesNotContain("'Web device'", Body("EditZone.aspx?zone=" + zone));
			// the camera's form is posted: its password stays out of the URL, and no option may hold the '|' that joins them
			string camForm = "dev=&name=Web+cam&add=127.0.0.1&mod=IPCAM&zone=" + zone + "&url=@@@&port=80&uname=admin&jpg=snap.jpg&pwd=";
			// The same form sent as a query string, with the password in the URL, is refused. %7C
			// is the '|' the next line puts in the password.
			Assert.Equal("Error.aspx", Redirect("saveCamera.aspx?" + camForm + "secret"));
			Assert.Equal("Error.aspx", Redirect("saveCamera.aspx", camForm + "se%7Ccret"));
			Assert.Equal("CameraList.aspx", Redirect("saveCamera.aspx", camForm + "secret"));
			string cam = IdOf(Body("CameraList.aspx"), "myDevice", "Web cam");
			Assert.Contains("|http://127.0.0.1:80/cgi-bin/video.jpg|", Body("CameraView.aspx?cam=" + cam));   // the image the view shows
			Assert.Equal("CameraList.aspx", Redirect("delDev.aspx?device=" + cam + "&zone=" + zone + "&url=CameraList.aspx&order=0&maxDev=1"));
			Assert.Equal("ManageZones.aspx", Redirect("saveZoneOrder.aspx?s=" + zone + "&url=ManageZones.aspx"));
			Assert.Equal("ManageZones.aspx", Redirect("delZone.aspx?zone=" + zone + "&order=0&nZones=1"));
			Assert.DoesNotContain("'Web zone renamed'", Body("ManageZones.aspx"));
		}

		[Fact]
		public void MacrosTriggersConditionsAndActionsAreSavedAndDeleted()
		{
			// An empty mac= adds a macro, and the redirect carries the new macro's id.
			string to = Redirect("saveMacro.aspx?mac=&mname=Web+macro&img=&zone=&triggers=true&url=null");
			Assert.StartsWith("ActionList.aspx?mac=", to);
			string mac = to.Substring("ActionList.aspx?mac=".Length);
			Assert.Equal("ActionList.aspx?mac=" + mac + "&scroller=T", Redirect("saveTrigger.aspx?id=&name=Web+trigger&mac=" + mac + "&url=x"));
			string trig = IdOf(Body("ActionList.aspx?mac=" + mac), "myTrigger", "Web trigger");
			// The condition is a time of day, 18%3A00 decoding to 18:00; on success the handler
			// returns to the trigger's edit page.
			Assert.Equal("EditTrigger.aspx?trig=" + trig + "&mac=" + mac, Redirect("saveCondition.aspx?id=&trigid=" + trig + "&type=TIMEOFDAY&cond=18%3A00&url=x&mac=" + mac));
			// Finds the condition whose third constructor argument is the trigger's id, taking the
			// condition's own id from the first argument.
			string cond = Regex.Match(Body("EditTrigger.aspx?trig=" + trig + "&mac=" + mac), @"new myCondition\(\s*(\d+),\s*'[^']*',\s*" + trig + ",").Groups[1].Value;
			Assert.Equal("EditTrigger.aspx?trig=" + trig + "&mac=" + mac, Redirect("mControlCondition.aspx?cond=" + cond + "&trig=" + trig + "&mac=" + mac));
			Assert.Equal("ActionList.aspx?mac=" + mac + "&scroller=A", Redirect("saveAction.aspx?act=&type=DELAY&macro=" + mac + "&cond=5&url=null"));
			string act = Regex.Match(Body("ActionList.aspx?mac=" + mac), @"new myAction\(\s*(\d+),\s*" + mac + ",").Groups[1].Value;
			// With one action and one trigger, each order list holds a single id and each count is
			// 1.
			Assert.Equal("ActionList.aspx?mac=" + mac, Redirect("saveActionEnab.aspx?actionOrder=" + act + "&actionID=" + act + "&enabled=true&nActions=1&macro=" + mac
				+ "&trigOrder=" + trig + "&trigID=" + trig + "&trigEnb=true&nTrigger=1&url=ActionList.aspx%3Fmac%3D" + mac));
			Assert.Equal("Automation.aspx", Redirect("saveMacroEnab.aspx?macid=" + mac + "&enabled=false&order=" + mac + "&url=Automation.aspx"));
			Assert.Equal("ActionList.aspx?mac=" + mac + "&scroller=A", Redirect("delAct.aspx?action=" + act + "&mac=" + mac));
			Assert.Equal("ActionList.aspx?mac=" + mac, Redirect("delTrigger.aspx?trig=" + trig + "&mac=" + mac));
			Assert.Equal("Automation.aspx", Redirect("delMacro.aspx?mac=" + mac));
			Assert.DoesNotContain("'Web macro'", Body("Automation.aspx"));
		}

		[Fact]
		public void IrCommandsAreSavedAndDeleted()
		{
			// The IR command is sent as plus-separated words, which decode to spaces in the query.
			Assert.Equal("IRList.aspx", Redirect("saveActionCmd.aspx?act=&name=Web+IR&command=0000+006D+0000+0004+0010+0020+0010+0020+0010+0020+0010+0400&url=IRList.aspx"));
			string cmd = IdOf(Body("IRList.aspx"), "myActionCommand", "Web IR");
			Assert.Equal("IRList.aspx", Redirect("delActCmd.aspx?cmd=" + cmd));
			Assert.DoesNotContain("'Web IR'", Body("IRList.aspx"));
		}

		[Fact]
		public void SettingsShowTheRegisteredUserAndVersionAndSave()
		{
			string page = Body("Settings.aspx");
			// The version and registered user are read straight from the server over remoting. The
			// user is HTML-encoded the same way the page encodes it.
			Assert.Contains("<span id=\"version\">" + Server().GetVersion() + "</span>", page);
			Assert.Contains("<span id=\"user\">" + WebUtility.HtmlEncode(Server().GetRegisteredUser()) + "</span>", page);
			// lat=%2B10%3A00 decodes to "+10:00", which Configuration.aspx is then expected to
			// show.
			Assert.Equal("Settings.aspx", Redirect("saveConfig.aspx?lat=%2B10%3A00&long=-20%3A00&theme=Blue+-+Static&url=@@@"));
			Assert.Contains("'+10:00'", Body("Configuration.aspx"));
		}

		[Fact]
		public void LicenceActivationGivesTheUnpaidAnswer()
		{
			string page = Body("LicActivate.aspx");
			// The __VIEWSTATE and __EVENTVALIDATION values are copied from the GET page into the
			// POST so the page accepts the postback.
			string form = "txtCode=1234-5678&autoBtn=Activate";
			foreach (string field in new string[] { "__VIEWSTATE", "__EVENTVALIDATION" })
				form += "&" + field + "=" + Uri.EscapeDataString(Regex.Match(page, "id=\"" + field + "\" value=\"([^\"]*)\"").Groups[1].Value);
			// Built by hand, so GetResponse throws on an error status; the page must answer with
			// success and show the failure text in its body.
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _site.Port + "/LicActivate.aspx");
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			using (StreamWriter w = new StreamWriter(req.GetRequestStream()))
				w.Write(form);
			using (StreamReader r = new StreamReader(req.GetResponse().GetResponseStream()))
				Assert.Contains("Failed, please re-check your activation key", r.ReadToEnd());
		}

		[Fact]
		public void WebServiceAnswersFromTheServer()
		{
			// Web service methods are called with plain GETs, and each answer comes back as XML.
			// The queued events arrive as escaped XML inside the result element.
			Assert.Contains(">true</boolean>", Body("WebService/mServer.asmx/Ping"));
			Assert.Contains(">" + Server().GetVersion() + "</string>", Body("WebService/mServer.asmx/GetVersion"));
			Assert.Contains("&lt;QueuedEvents&gt;", Body("WebService/mServer.asmx/GetQueuedEvents"));
		}

		[Fact]
		public void ResponsesAreCompressedWhenAccepted()
		{
			// The body is read through GZipStream, which only works if the site actually
			// compressed it, and the header is checked as well.
			using (HttpWebResponse r = _site.Request("Error.aspx?msg=zipped", "gzip"))
			using (StreamReader sr = new StreamReader(new GZipStream(r.GetResponseStream(), CompressionMode.Decompress)))
			{
				Assert.Equal("gzip", r.Headers["Content-Encoding"]);
				Assert.Contains("zipped", sr.ReadToEnd());
			}
		}

		[Fact]
		public void AMissingFieldGoesToErrorAndAForeignReturnUrlIsRefused()
		{
			// A form missing its required fields is sent to Error.aspx, and so is a return url
			// that points to another host.
			Assert.Equal("Error.aspx", Redirect("saveDevice.aspx?dev=&name=Half"));
			Assert.Equal("Error.aspx", Redirect("saveActionCmd.aspx?act=&name=Web+IR2&command=1&url=http://example.com/"));
		}
	}
}
