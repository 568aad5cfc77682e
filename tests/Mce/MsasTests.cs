using System;
using System.Collections.Generic;
using System.Threading;
using DorsaNia.mControl.MSASAddIn;
using MEDIASTATUSPROPERTYTAG = DorsaNia.mControl.MSASAddIn.MEDIASTATUSPROPERTYTAG;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using mHome.Tests.Server;
using Xunit;

namespace mHome.Tests.Mce
{
	/// <summary>
	/// The media-state add-in (019): a session's notices reach the running server, where MCE-event
	/// conditions ("media|action[|machine]") fire their macros.
	/// </summary>
	[Collection("server")]
	public class MsasTests
	{
		private readonly IAuServerExt _srv;
		public MsasTests(ServerFixture fx) { _srv = fx.Server; }

		private int MacroOn(string mceCondition)
		{
			// An MCE condition is "media|action", optionally followed by "|machine".
			int mac = _srv.AddMacro("Msas " + mceCondition, 0, "", false);
			Assert.True(_srv.AddCondition("MCE", _srv.AddTrigger("Msas trigger", mac), mceCondition) >= 0);
			return mac;
		}

		private static void Change(IMediaStatusSession session, MEDIASTATUSPROPERTYTAG tag, object value)
		{
			session.MediaStatusChange(new[] { tag }, new[] { value });
		}

		[Fact]
		public void OnlyActionsThatTurnOnForAKnownMediaAreSentAsMediaActionMachine()
		{
			// noMedia never fires, because PLAY comes before any media is known. paused never
			// fires, because PAUSE is only turned off. Only played matches what is sent.
			int noMedia = MacroOn("NONE|PLAY"), paused = MacroOn("DVD|PAUSE"), played = MacroOn("DVD|PLAY|" + Environment.MachineName);
			ServerEvents ev = new ServerEvents(_srv);
			MediaStatusSink sink = new MediaStatusSink();
			sink.Initialize();
			IMediaStatusSession session = sink.CreateSession();

			Change(session, MEDIASTATUSPROPERTYTAG.PLAY, true);
			session.MediaStatusChange(new[] { MEDIASTATUSPROPERTYTAG.DVD, MEDIASTATUSPROPERTYTAG.MEDIA_NAME, MEDIASTATUSPROPERTYTAG.MEDIA_LENGTH }, new object[] { true, "Film", 5400 });
			Change(session, MEDIASTATUSPROPERTYTAG.PAUSE, false);
			Change(session, MEDIASTATUSPROPERTYTAG.PLAY, true);
			session.Close();

			Assert.True(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(played), 10000));
			Assert.False(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(noMedia), 1000));
			// A 10 ms wait is enough here, since the one-second wait just before has already let
			// pending starts arrive.
			Assert.False(ev.WaitFor(AuServerEventReason.MACRO_STARTED, ServerEvents.Id(paused), 10));
			// The session keeps the last string it sent, which carries the media, the action and
			// this machine's name.
			Assert.Equal("DVD|PLAY|" + Environment.MachineName + "|...", ((MediaStatusSession)session).GetServerString());
		}
	}
}
