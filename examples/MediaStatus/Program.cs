// Example: does the Media State Aggregation Service's part for the add-in mControlMSASAddIn (019), which
// can't be had here: creates the sink, opens a session and reports a DVD that plays, pauses and stops.
// The session sends its notices to the running server; its log is out/logs/mControlMSASAddIn.log.
// Usage: mono MediaStatus.exe
using System;
using DorsaNia.mControl.MSASAddIn;

static class Program
{
    static void Main()
    {
        var sink = new MediaStatusSink();
        sink.Initialize();
        IMediaStatusSession session = sink.CreateSession();
        Change(session, new object[] { MEDIASTATUSPROPERTYTAG.DVD, true, MEDIASTATUSPROPERTYTAG.MEDIA_NAME, "Movie", MEDIASTATUSPROPERTYTAG.MEDIA_LENGTH, 5400 });
        foreach (var action in new[] { MEDIASTATUSPROPERTYTAG.PLAY, MEDIASTATUSPROPERTYTAG.PAUSE, MEDIASTATUSPROPERTYTAG.PLAY, MEDIASTATUSPROPERTYTAG.STOP })
            Change(session, new object[] { action, true });
        session.Close();
        Console.WriteLine(session);
    }

    // One status change: tag, value, tag, value...
    static void Change(IMediaStatusSession session, object[] tagValues)
    {
        var tags = new MEDIASTATUSPROPERTYTAG[tagValues.Length / 2];
        var values = new object[tags.Length];
        for (int i = 0; i < tags.Length; i++)
        {
            tags[i] = (MEDIASTATUSPROPERTYTAG)tagValues[2 * i];
            values[i] = tagValues[2 * i + 1];
        }
        session.MediaStatusChange(tags, values);
        Console.WriteLine("sent: " + string.Join(", ", tags));
    }
}
