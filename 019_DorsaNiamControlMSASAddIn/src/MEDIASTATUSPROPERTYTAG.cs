using Api = DorsaNia.mHome.Api;

namespace DorsaNia.mControl.MSASAddIn
{
    /// <summary>
    /// The media state tags a session acts on, under the names that go on the wire in its notices
    /// (GetServerString) and that the server's MCE-event conditions name. The values are the
    /// service's tag numbers, as 018's MEDIASTATUSPROPERTYTAG holds them.
    /// </summary>
    public enum MEDIASTATUSPROPERTYTAG
    {
        NONE = Api.MEDIASTATUSPROPERTYTAG.Unknown,
        PLAY = Api.MEDIASTATUSPROPERTYTAG.Play,
        PAUSE = Api.MEDIASTATUSPROPERTYTAG.Pause,
        STOP = Api.MEDIASTATUSPROPERTYTAG.Stop,
        MEDIA_NAME = Api.MEDIASTATUSPROPERTYTAG.MediaName,
        MEDIA_LENGTH = Api.MEDIASTATUSPROPERTYTAG.TrackDuration,
        DVD = Api.MEDIASTATUSPROPERTYTAG.DVD,
        MUSIC_CD = Api.MEDIASTATUSPROPERTYTAG.CD,
        RECORDED_TV = Api.MEDIASTATUSPROPERTYTAG.PVR,
        LIVE_TV = Api.MEDIASTATUSPROPERTYTAG.TVTuner,
        MP3 = Api.MEDIASTATUSPROPERTYTAG.StreamingContentAudio,
        VCD = Api.MEDIASTATUSPROPERTYTAG.StreamingContentVideo,
    }
}
