using System.Xml.Serialization;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Constants for camera request.
    /// </summary>
    public enum ECameraRqType
    {            
        /// <summary>
        /// Values are sequential request codes starting at 0.
        /// </summary>
        MoveHome = 0x00, MoveLeft = 0x01, MoveRight = 0x02, MoveUp= 0x03, MoveDown= 0x04,
        MovePreset = 0x05, ZoomIn = 0x06, ZoomOut = 0x07, AudioOn = 0x08, AudioOff = 0x09,
        SetVolume = 0x0A, GetSnapshot = 0x0B, StartRecording = 0x0C, StopRecording = 0x0D,
        GetStreaming = 0x0E, // snapshots taken from the camera's video stream
    };

    /// <summary>
    /// Image category constants.
    /// </summary>
    public enum EImageType
    {
        All = 0, Snapshot = 1, Video = 2
    };

    public enum ECamRecordingState
    {
        STARTED = 0,
        STOPPED = 1
    }

    /// <summary>
    /// Time span of interest, in hours.
    /// </summary>
    public enum ETimeRange
    {
        /// <summary>
        /// Values are hours, for example Last7D = 7 * 24 = 168 and Last30D = 30 * 24 = 720; All = 0
        /// means no limit.
        /// </summary>
        All = 0, Last24H = 24, Last48H = 48, Last72H = 72, Last7D = 168, Last30D = 720
    }
}
