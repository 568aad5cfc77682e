/*
 * Manages IP camera devices for the server. It builds a camera device for each matching module,
 * turns space-separated text commands into calls on the device's ICamera interface, and keeps the
 * folders for recordings and temporary files. Startup initializes the AVI library and clears the
 * temp folder, and shutdown releases the AVI library, so the two calls are paired. Both folder
 * paths start empty and are only filled by InternalSetParams, which has to run before files are
 * listed or deleted. File listing matches names by a timestamp prefix, filters them by age and
 * extension, and returns the folder plus a pipe-joined, sorted name list.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Adapters
{
    public sealed class IpCamsManager : AbstractAdapterDriver, ICameraDriver
    {
        private const string _driverName = "IPCAMDRV";
        /// <summary>
        /// Fixed-width timestamp with the most significant part first, so a later time sorts after
        /// an earlier one when compared as text. GetCutoffTimeStr uses it to build the cutoff that
        /// file names are compared against.
        /// </summary>
        public const string DATIM_FORMAT = "{0:yyyyMMdd HHmmssfff}";
        public const string STEAMING_FORMAT = "{0}_{1}";
        private static Version _version = new Version(1, 2, 0);
        public override string PluginName { get { return _driverName; } }
        public override Version PluginVersion { get { return _version; } }
        /// <summary>
        /// Returns null for any module whose protocol differs from this adapter's Protocol or whose
        /// class is not CAMERA, so this driver only creates devices for its own cameras.
        /// </summary>
        public override AbstractDevice CreateDeviceForModule(IKnownModule devModule)
        {
            if (devModule.ProtocolName != Protocol || devModule.ModuleClass != EModuleClass.CAMERA)
                return null;

            return new DevicePlugins.IpCameraDevice(this, devModule);
        }
        

        /// <summary>
        /// Matched with EndsWith and no leading dot, so "jpg" matches any name ending in those
        /// letters.
        /// </summary>
        public static readonly string[] SUPPORTED_VIDEOS = { "avi" };
        public static readonly string[] SUPPORTED_IMAGES = { "bmp", "emf", "gif", "jpeg", "jpg", "png", "tiff", "wmf" };
        /// <summary>
        /// Both are absolute folder paths once InternalSetParams has run, and empty strings before
        /// that.
        /// </summary>
        private string _recordingPath, _tempPath;


        public string RecordingPath { get { return _recordingPath; } }
        public string TempPath { get { return _tempPath; } }

        /// <summary>
        /// Raises a MOTION change event on the camera's device and passes the recording state's
        /// enum name as the value. The camera plugin has to also be an AbstractDevice.
        /// </summary>
        public void MotionDetected(ICamera camPlugin, ECamRecordingState recState)
        {
            AbstractDevice dev = camPlugin as AbstractDevice;
            dev.DeviceCommandReceived(new DeviceChangeEvent(string.Format("MOTION", dev.Address), recState.ToString()));
        }

        public IpCamsManager()
        {
            _recordingPath = _tempPath = string.Empty;
        }

        protected override void InternalSetParams()
        {
            // Relative defaults are resolved against the service folder, and each folder is
            // created if it is missing.
            _recordingPath = CreateAndGetDirInfName(GetParamStr("RelativeSavePath", "..\\CamStore"));
            _tempPath = CreateAndGetDirInfName(GetParamStr("TempSavePath", "..\\temp"));
        }

        private string CreateAndGetDirInfName(string relPath)
        {
            // Path.Combine returns relPath unchanged when it is absolute, so a configured absolute
            // path is used as given.
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(SrvUtil.mServer.ServiceFolder, relPath));
            if (!dir.Exists)
            {
                dir.Create();
            }
            return dir.FullName;
        }

        protected override void InternalShutdown()
        {
            // Releases the AVI library that InternalStartup initialized.
            Avi.AVIFileExit();
        }

        protected override void InternalStartup()
        {
            Avi.AVIFileInit();
            // Runs after AVI init and before the state is set, so leftover temp files are gone
            // before the adapter reports Initialized.
            DeleteTempFiles();
            State = EAdapterState.Initialized;
        }

        public override void DeviceAdded(AbstractDevice devrec)
        { }
        public override void DeviceRemoved(AbstractDevice devrec)
        { }
        /// <summary>
        /// Splits the command on spaces. The first token selects the action and later tokens are
        /// its arguments. Unknown verbs and unknown sub-tokens do nothing, and the method returns
        /// true in every case that does not throw. MOVE, ZOOM and AUDIO read a second token, and
        /// MOVE PRESET reads a third.
        /// </summary>
        public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
        {
            ICamera dev = devrec as ICamera;

            string[] tok = command.Split(' ');
            switch (tok[0])
            {
                case "MOVE":
                    switch (tok[1])
                    {
                        case "HOME": dev.MoveHome(); break;
                        case "UP": dev.MoveUp(); break;
                        case "DOWN": dev.MoveDown(); break;
                        case "LEFT": dev.MoveLeft(); break;
                        case "RIGHT": dev.MoveRight(); break;
                        // The preset is passed on as text, so "MOVE PRESET 3" calls
                        // MovePreset("3").
                        case "PRESET": dev.MovePreset(tok[2]); break;
                    }
                    break;
                case "ZOOM":
                    switch (tok[1])
                    {
                        case "IN": dev.ZoomIn(); break;
                        case "OUT": dev.ZoomOut(); break;
                    }
                    break;
                case "SNAPSHOT":
                    int count = 1;
                    double interval = 1;
                    if (tok.Length > 1) // parameter(s) given
                    {
                        switch (tok[1])
                        {
                            case "STOP":
                                dev.StopSnapShots();
                                break;
                            default:
                                // Count and interval are only read when both are present.
                                // "SNAPSHOT 5 2.5" takes 5 shots at a 2.5 interval, while
                                // "SNAPSHOT 5" has only two tokens and falls back to 1 shot at
                                // interval 1.
                                if (tok.Length > 2) //count and interval
                                {
                                    count = Convert.ToInt32(tok[1]);
                                    interval = Convert.ToDouble(tok[2]);
                                }
                                dev.TakeSnapShots(count, interval);
                                break;
                        }
                    }
                    else
                        dev.TakeSnapShots(count, interval);
                    break;
                case "RECORD":
                case "RECORDING":
                    // Defaults used by a bare "RECORD" or "RECORDING" and by a single argument: 30
                    // fps for 3600 seconds.
                    int fps = 30, durationSec = 3600;
                    if (tok.Length > 1)
                    {
                        switch (tok[1])
                        {
                            case "STOP":
                                dev.StopRecording();
                                break;
                            default:
                                // As with SNAPSHOT, both fps and duration must be given. "RECORD
                                // 15 60" records at 15 fps for 60 seconds.
                                if (tok.Length > 2) //fps and duration
                                {
                                    fps = Convert.ToInt32(tok[1]);
                                    durationSec = Convert.ToInt32(tok[2]);
                                }
                                dev.StartRecording(fps, durationSec);
                                break;
                        }
                    }
                    else
                        dev.StartRecording(fps, durationSec);
                    break;
                case "AUDIO":
                    switch (tok[1])
                    {
                        case "ON": dev.AudioOn(); break;
                        case "OFF": dev.AudioOff(); break;
                        default:    // allow audio setting between 0 - 10
                            // A non-numeric level is ignored, so "AUDIO LOUD" does nothing and
                            // raises no error.
                            try
                            {
                                int alev = int.Parse(tok[1]);
                                dev.AudioLevel(alev);
                            }
                            catch { } // silent
                            break;
                    }
                    break;
                case "STREAMON":
                    // Reuses the snapshot interval variable. The default period is 2, and a given
                    // value is clamped up to 0.5, so "STREAMON 0.2" streams at 0.5.
                    interval = 2;
                    if (tok.Length > 1) // parameter(s) given
                    {
                        interval = double.Parse(tok[1]);
                        if (interval < 0.5) interval = 0.5;
                    }
                    dev.StartStreamSnapShots(interval);
                    break;
                case "STREAMOFF":
                    dev.StopStreamSnapShots();
                    break;
            }
            return true;
        }

        public string[] GetCamFilesList(ETimeRange timeRange, EImageType imgType)
        {
            // File names begin with a year starting "20", so this mask selects every timestamped
            // file in the recording folder.
            return GetFiles("20*", timeRange, imgType);
        }
        public string[] GetCamFilesList(AbstractDevice device, ETimeRange timeRange, EImageType imgType)
        {
            if (device.DeviceModule.ModuleClass == EModuleClass.CAMERA)
                return GetFiles("20* " + device.Name + ".*", timeRange, imgType);

            if (DebugLevel >= 5) SrvUtil.mServer.LogDebug(string.Format("[{0}] is not a camera.", device.Name));
            return null;
        }

        private string[] GetFiles(string fileMask, ETimeRange timeRange, EImageType imgType)
        {
            // Returns full paths, and FilterFiles strips the folder part from them.
            string[] files = Directory.GetFiles(_recordingPath, fileMask);
            return FilterFiles(files, timeRange, imgType);
        }
        /// <summary>
        /// Returns null when there are no files. Otherwise it returns a two-element array: the
        /// folder, and the matching bare file names joined with "|" (an empty string if none
        /// match). The input array is overwritten in place with the bare names.
        /// </summary>
        private string[] FilterFiles(string[] files, ETimeRange timeRange, EImageType imgType)
        {
            if (files == null || files.Length == 0) return null; // means nothing

            FileInfo fi = new FileInfo(files[0]);
            string folder = fi.Directory.FullName;
            // Adds one for the separator when the folder has no trailing backslash, so
            // "C:\\CamStore" plus "\\x.jpg" leaves "x.jpg".
            int rootFolderLen = folder.Length;
            if (!folder.EndsWith("\\")) rootFolderLen++;

            int i = 0;
            for (; i < files.Length; i++)
                files[i] = files[i].Substring(rootFolderLen);

            List<string> filelist = new List<string>(files.Length + 1);

            if (timeRange == ETimeRange.All && imgType == EImageType.All)
            {
                for (i = 0; i < files.Length; i++) filelist.Add(files[i]);
            }
            else if (imgType == EImageType.All)
            {
                string cutoffTimeStr = GetCutoffTimeStr(timeRange);

                for (i = 0; i < files.Length; i++)
                {
                    // Names start with the same timestamp layout as the cutoff, so a greater
                    // string means a file made after the cutoff time.
                    if (string.Compare(files[i], cutoffTimeStr) > 0)
                        filelist.Add(files[i]);
                }
            }
            else if (timeRange == ETimeRange.All)
            {
                for (i = 0; i < files.Length; i++)
                {
                    if (imgType == EImageType.Snapshot)
                    {
                        for (int j = 0; j < SUPPORTED_IMAGES.Length; j++)
                        {
                            // The extension lists have no entry that is a suffix of another, so
                            // each file is added at most once.
                            if (files[i].EndsWith(SUPPORTED_IMAGES[j])) filelist.Add(files[i]);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < SUPPORTED_VIDEOS.Length; j++)
                        {
                            if (files[i].EndsWith(SUPPORTED_VIDEOS[j])) filelist.Add(files[i]);
                        }
                    }
                }
            }
            else
            {
                string cutoffTimeStr = GetCutoffTimeStr(timeRange);

                for (i = 0; i < files.Length; i++)
                {
                    // Files at or before the cutoff are skipped first, and the extension test
                    // below then runs only on newer files.
                    if (string.Compare(files[i], cutoffTimeStr) <= 0) continue; // older than cutoff date

                    if (imgType == EImageType.Snapshot)
                    {
                        for (int j = 0; j < SUPPORTED_IMAGES.Length; j++)
                        {
                            if (files[i].EndsWith(SUPPORTED_IMAGES[j])) filelist.Add(files[i]);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < SUPPORTED_VIDEOS.Length; j++)
                        {
                            if (files[i].EndsWith(SUPPORTED_VIDEOS[j])) filelist.Add(files[i]);
                        }
                    }
                }
            }
            // Timestamp-prefixed names sort oldest first, so the newest files end up last.
            filelist.Sort(); // newer files are at the bottom of the list

            string[] rv = new string[2];
            rv[0] = folder;
            rv[1] = string.Join("|", filelist.ToArray());

            if (DebugLevel >= 5) SrvUtil.mServer.LogDebug(string.Format("Retrieved camera files list, count={0}, folder=\"{1}\"", filelist.Count, _recordingPath));

            filelist.Clear();
            return rv;
        }
        private string GetCutoffTimeStr(ETimeRange timeRange)
        {
            // Only reached with a specific range in FilterFiles. An empty cutoff would let every
            // non-empty name pass the comparison.
            if (timeRange == ETimeRange.All) return string.Empty; // means all or *

            // The enum's numeric value is taken as a number of hours, so a member worth 24 gives
            // the time 24 hours before now.
            return string.Format(DATIM_FORMAT, DateTime.Now - TimeSpan.FromHours((int)timeRange));
        }

        /// <summary>
        /// Names are taken relative to the recording folder, the same form that GetCamFilesList
        /// returns.
        /// </summary>
        public void DeleteCamFiles(string[] filesToDelete)
        {
            DeleteFiles(filesToDelete, _recordingPath);
        }
        private void DeleteTempFiles()
        {
            DirectoryInfo dinf = new DirectoryInfo(_tempPath);
            if (!dinf.Exists) return;

            // GetFiles returns full paths, and Path.Combine keeps a full second path as is, so
            // they pass DeleteFiles' folder check.
            DeleteFiles(Directory.GetFiles(_tempPath, "*.*"), _tempPath);
            try
            {
                // DirectoryInfo.Delete without recursion throws if anything is left, so the folder
                // is removed only when it is empty, and the error is ignored.
                dinf.Delete();
            } // silent
            catch { }
        }
        private void DeleteFiles(string[] filesToDelete, string path)
        {
            // Normalizes the folder and gives it a trailing separator, so a sibling such as
            // "CamStore2" does not match the prefix "CamStore".
            string root = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;

            foreach (string fn in filesToDelete)
            {
                try
                {
                    string fullName = Path.GetFullPath(Path.Combine(path, fn));
                    // Names that resolve outside the folder, for example through "..\\" or an
                    // absolute path elsewhere, are skipped without being deleted.
                    if (!fullName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    FileInfo finf = new FileInfo(fullName);
                    if (finf.Exists) finf.Delete();
                } // silent
                catch { }
            }
        }
    }
}
