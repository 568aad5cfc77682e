using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api {

  /// <summary>
  /// a request queued for processing by a camera plugin
  /// </summary>
  public interface ICamRequest {
    object[] RqParams { get; }
    ECameraRqType CamRequestType { get; }
    EHttpRqStatus RqStatus { get; }
    /// <summary>
    /// Stop is the only settable member, so a queued request can be flagged while its type and
    /// parameters stay as created.
    /// </summary>
    bool Stop { get; set; }
  }

  /// <summary>
  /// marks a camera device and the features it supports
  /// </summary>
  public interface ICamera {
    bool SupportsPan { get; }
    bool SupportsTilt { get; }
    bool SupportsZoom { get; }
    bool SupportsSnaps { get; }
    bool SupportsRecording { get; }
    bool SupportsMotionDetection { get; }
    bool SupportsAudio { get; }
    bool IsRecording { get; }
    string SnapshotsExt { get; set; }
    string RecordingsExt { get; set; }

    void MovePreset(string preset);
    void MoveHome();
    void MoveUp();
    void MoveDown();
    void MoveLeft();
    void MoveRight();
    void ZoomIn();
    void ZoomOut();

    /// <summary>
    /// totalSnaps is a count. secDelay is in seconds and is a double, so fractions such as 0.5 are
    /// allowed.
    /// </summary>
    void TakeSnapShots(int totalSnaps, double secDelay);
    void StopSnapShots();
    void StartStreamSnapShots(double secDelay);
    void StopStreamSnapShots();

    /// <summary>
    /// fps is frames per second. sec2record is in seconds as a double.
    /// </summary>
    void StartRecording(int fps, double sec2record);
    void StopRecording();

    void AudioOn();
    void AudioOff();
    void AudioLevel(int volume);

    string GetFileNameToSave(string extension, bool useTempFolder);
    void ProcessRequest(ICamRequest camRq);
  }

  /// <summary>
  /// the camera driver that stores and manages the files produced by cameras
  /// </summary>
  public interface ICameraDriver {
    string RecordingPath { get; }
    string TempPath { get; }

    void MotionDetected(ICamera camPlugin, ECamRecordingState recState);
    string[] GetCamFilesList(ETimeRange timeRange, EImageType imgType);
    string[] GetCamFilesList(AbstractDevice device, ETimeRange timeRange, EImageType imgType);
    void DeleteCamFiles(string[] filesToDelete);
  }
}
