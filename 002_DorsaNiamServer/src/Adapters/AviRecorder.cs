/*
 * Records a series of bitmaps into an AVI file through Video for Windows calls wrapped by Avi. The
 * constructor opens a temporary file next to the target. The first AddFrame takes width, height,
 * stride and bit depth from its bitmap and creates the video stream, and each call writes one
 * uncompressed key frame. Close, or the finalizer, retimes the stream from the measured time
 * between first and last frame, saves it under the target name (optionally Cinepak-compressed),
 * releases the handles and deletes the temporary file.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Adapters {
  public class AviRecorder {

    private int _debugLevel;
    private string _fileName;
    /// <summary>
    /// AVI file handle filled by AVIFileOpen; if it is still 0 after opening, the constructor
    /// throws.
    /// </summary>
    private int _aviFile = 0;
    /// <summary>
    /// Stays zero until the first frame creates the stream; CloseInstant sets it back to zero, so a
    /// second close does nothing.
    /// </summary>
    private IntPtr _aviStream = IntPtr.Zero;
    private bool _writeCompressed;
    private int _countFrames;
    private int _frameRate;

    private int _fccType;
    private int _fccHandler;
    private int _width;
    private int _height;
    private int _imageSize;
    private int _stride;
    private int _bpp;

    /// <summary>
    /// Millisecond readings of ApiUtil.ElapsedMilliseconds at the first and latest frame, from
    /// which AdjustFpsRate measures the real frame rate.
    /// </summary>
    private long _firstFrameTicks;
    private long _lastFrameTicks;

    public AviRecorder(string fileName, int frameRate, bool compress, int dbgLvl) {

      _debugLevel = dbgLvl;
      _fileName = fileName;
      _frameRate = frameRate;
      _writeCompressed = compress;

      _fccType = Avi.streamtypeVIDEO;
      _fccHandler = 0;

      _aviStream = IntPtr.Zero;
      _firstFrameTicks = _lastFrameTicks = 0;
      _aviFile = 0;

      // Frames go to a temporary file first; a file under the requested name is produced only when
      // closing.
      CreateAvi(TempFileName);

      if (_aviFile == 0) throw new ApplicationException("Error in Creating/Opening AVI file:" + TempFileName);
    }

    /// <summary>
    /// Closes synchronously; if CloseInstant has already run, _aviStream is zero and nothing
    /// happens.
    /// </summary>
    ~AviRecorder() {
      CloseInstant(null);
    }

    /// <summary>
    /// Example: "C:\rec\cam1.avi" gives "C:\rec\tmp-cam1.avi".
    /// </summary>
    private string TempFileName {
      get {
        FileInfo fi = new FileInfo(_fileName);
        string tmpName = "tmp-" + fi.Name;
        return Path.Combine(fi.DirectoryName, tmpName);
      }
    }

    /// <summary>
    /// The return code is ignored here; the constructor instead tests whether _aviFile is still 0.
    /// </summary>
    private void CreateAvi(string fName) {
      int avi_return = Avi.AVIFileOpen(ref _aviFile, fName,
                                (Avi.OF_WRITE | Avi.OF_CREATE), 0);
    }

    private void OpenAvi(string fName) {
      int avi_return = Avi.AVIFileOpen(ref _aviFile, fName, 16, 0);
    }

    private Avi.AVISTREAMINFO CreateStreamInfo() {
      Avi.AVISTREAMINFO si;
      si = new Avi.AVISTREAMINFO();
      si.fccType = _fccType;
      si.fccHandler = _fccHandler;
      si.dwFlags = 0;
      si.dwCaps = 0;
      si.wPriority = 0;
      si.wLanguage = 0;
      // With dwScale 1 the stream runs at dwRate frames per second; this nominal rate is replaced
      // by the measured one in AdjustFpsRate.
      si.dwScale = 1;
      si.dwRate = _frameRate;
      si.dwStart = 0;
      si.dwLength = 0;
      si.dwInitialFrames = 0;
      si.dwSuggestedBufferSize = _imageSize;
      si.dwQuality = -1; // default
      si.dwSampleSize = 0;
      si.rcFrame.top = 0;
      si.rcFrame.left = 0;
      si.rcFrame.bottom = (uint)_height;
      si.rcFrame.right = (uint)_width;
      si.dwEditCount = 0;
      si.dwFormatChangeCount = 0;
      si.szName = new UInt16[64];

      // Keeps the nominal rate within 1 to 30, so a frame rate of 0 or below becomes 1.
      if (si.dwRate < 1) si.dwRate = 1;
      if (si.dwRate > 30) si.dwRate = 30;

      return si;
    }

    /// <summary>
    /// Depends on the size fields set by the first AddFrame; the format declared is an uncompressed
    /// DIB matching that first bitmap.
    /// </summary>
    private void CreateStream() {
      // initialize the contents of the stream info struct
      Avi.AVISTREAMINFO si = CreateStreamInfo();

      // Create the video stream
      int avi_return = Avi.AVIFileCreateStream(_aviFile, out _aviStream, ref si);
      if (avi_return != 0) {
        throw new ApplicationException("Error in AVIFileCreateStream" + Avi.StatToAviError(avi_return));
      }

      // define the stream format
      Avi.BITMAPINFOHEADER bih = new Avi.BITMAPINFOHEADER();
      bih.biSize = Marshal.SizeOf(bih);
      bih.biWidth = _width;
      bih.biHeight = _height;
      bih.biPlanes = 1;
      bih.biBitCount = (short)_bpp;
      bih.biSizeImage = _imageSize;

      // set the stream format
      avi_return = Avi.AVIStreamSetFormat(_aviStream, 0, ref bih, Marshal.SizeOf(bih));

      if (avi_return != 0) {
        throw new ApplicationException("Error in AVIStreamSetFormat" + Avi.StatToAviError(avi_return));
      }
    }

    /// <summary>
    /// The bitmap is flipped in place, and later frames must keep the first frame's size and pixel
    /// format, because the stream format and _imageSize are fixed at that point.
    /// </summary>
    public void AddFrame(Bitmap bmp, string deviceName) {

      // Rotate180FlipX equals a vertical flip; it turns the top-down GDI+ rows into the bottom-up
      // order that the positive biHeight declares.
      bmp.RotateFlip(RotateFlipType.Rotate180FlipX);

      BitmapData bmData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                      ImageLockMode.ReadOnly, bmp.PixelFormat);

      if (_countFrames == 0) {
        _stride = bmData.Stride;
        _width = bmp.Width;
        _height = bmp.Height;
        // Example: 640x480 at 24 bpp gives stride 1920 and 921600 bytes per frame.
        _imageSize = _stride * _height;
        _bpp = Image.GetPixelFormatSize(bmp.PixelFormat);

        CreateStream();

        _firstFrameTicks = _lastFrameTicks = ApiUtil.ElapsedMilliseconds;
      } else {
        _lastFrameTicks = ApiUtil.ElapsedMilliseconds;
      }

      // Write the stream
      int avi_return = Avi.AVIStreamWrite(_aviStream,
                            _countFrames,   // current frame
                            1,              // frames to write
                            bmData.Scan0,   // pointer to current frame data
                            _imageSize,
                            Avi.AVIIF_KEYFRAME,
                            0,
                            0);

      // Unlocked before the result is checked, so a failed write does not leave the bitmap locked.
      bmp.UnlockBits(bmData);

      if (avi_return != 0) throw new ApplicationException("Error in AVIStreamWrite" + Avi.StatToAviError(avi_return));

      // Incremented only after a successful write; it is both the next frame index and the frame
      // count used for the rate.
      _countFrames++;

      if (_debugLevel >= 7)
        SrvUtil.mServer.LogDebug(string.Format("Added frame #{0} for camera [{1}]", _countFrames, deviceName));
    }

    /// <summary>
    /// Returns at once; saving and cleanup run on a thread-pool thread, so the target file may not
    /// exist yet when this returns.
    /// </summary>
    public void Close() {
      ThreadPool.QueueUserWorkItem(new WaitCallback(CloseInstant));
    }

    /// <summary>
    /// Acts only once a frame has created the stream. A thread abort while saving is cancelled,
    /// handles are released in every case, other errors are logged rather than thrown, and the
    /// temporary file is deleted last.
    /// </summary>
    private void CloseInstant(object state) {
      if (_aviStream != IntPtr.Zero) {
        try {
          try {
            try {
              if (AdjustFpsRate() && SrvUtil.mServer.DebugLevel >= 5)
                SrvUtil.mServer.LogDebug(string.Format("Camera video saved to file [{0}]", _fileName));
            } catch (ThreadAbortException) {
              Thread.ResetAbort();
            } finally {
              if (_aviStream != IntPtr.Zero) {
                Avi.AVIStreamRelease(_aviStream);
                _aviStream = IntPtr.Zero;
              }
              Avi.AVIFileRelease(_aviFile);
            }
          } catch (Exception ex) {
            SrvUtil.mServer.LogException(string.Format("Error saving AVI file [{0}]", _fileName), ex);
          }
        } finally {
          DeleteTempFile();
        }
      }
    }

    private void DeleteTempFile() {
      FileInfo fi = new FileInfo(TempFileName);
      if (fi.Exists) {
        try {
          fi.Delete();
        } catch (Exception ex) {
          SrvUtil.mServer.LogException(string.Format("Error deleting temp AVI file [{0}]", fi.FullName), ex);
        }
      }
    }

    /// <summary>
    /// Returns false without saving when there are no frames or the first and last frame share one
    /// millisecond, as with a single frame; then nothing is written under _fileName and the
    /// temporary file is still deleted.
    /// </summary>
    private bool AdjustFpsRate() {
      if ((_aviStream == IntPtr.Zero) || (_countFrames == 0 || _lastFrameTicks == _firstFrameTicks)) return false;

      int avi_result;
      IntPtr pEditStream = IntPtr.Zero;
      IntPtr pVidStream = IntPtr.Zero;

      try {
        // Create an editable stream based on an existing stream
        avi_result = Avi.CreateEditableStream(ref pEditStream, _aviStream);
        if (avi_result != 0) throw new ApplicationException("Error in CreateEditableStream" + Avi.StatToAviError(avi_result));

        // Get stream info
        Avi.AVISTREAMINFO videoInfo = new Avi.AVISTREAMINFO();
        avi_result = Avi.AVIStreamInfo(_aviStream, ref videoInfo, Marshal.SizeOf(videoInfo));
        if (avi_result != 0) throw new ApplicationException("Error in AVIStreamInfo" + Avi.StatToAviError(avi_result));

        // Measured rate, rounded: 50 frames over 10000 ms gives round(50000 / 10000) = 5 fps; no 1
        // to 30 limit is applied here.
        int frameRate = (int)Math.Round((double)(1000 * _countFrames) / (_lastFrameTicks - _firstFrameTicks));

        videoInfo.dwRate = frameRate;

        // Apply new info to the editable stream
        avi_result = Avi.EditStreamSetInfo(pEditStream, ref videoInfo, Marshal.SizeOf(videoInfo));
        if (avi_result != 0) throw new ApplicationException("Error in EditStreamSetInfo" + Avi.StatToAviError(avi_result));

        Avi.AVICOMPRESSOPTIONS opts;
        opts = new Avi.AVICOMPRESSOPTIONS_CLASS().ToStruct();

        // Compressed output passes the edited stream through a Cinepak compressor at quality
        // 10000; otherwise the edited stream is saved with the default options from
        // AVICOMPRESSOPTIONS_CLASS.
        if (_writeCompressed) {
          opts.fccType = 0;
          opts.fccHandler = (uint)Avi.hstreamCINEPACK;
          opts.dwFlags = Avi.AVICOMPRESSF_VALID;
          opts.dwQuality = 10000;

          // Create the compressed video stream
          avi_result = Avi.AVIMakeCompressedStream(out pVidStream, pEditStream, ref opts, 0);
          if (avi_result != 0) throw new ApplicationException("Error in AVIMakeCompressedStream" + Avi.StatToAviError(avi_result));

          avi_result = Avi.AVISaveV(_fileName, IntPtr.Zero,
            new Avi.AVISAVECALLBACK(SaveCallbackProc), 1, ref pVidStream, ref opts);
        } else {
          avi_result = Avi.AVISaveV(_fileName, IntPtr.Zero,
            new Avi.AVISAVECALLBACK(SaveCallbackProc), 1, ref pEditStream, ref opts);
        }

        if (avi_result != 0) throw new ApplicationException("Error in AVISaveV" + Avi.StatToAviError(avi_result));

        return true;

      } catch (ThreadAbortException) {
        throw;
      } catch (Exception e) { // catch all exceptions
        SrvUtil.mServer.LogException("Error in creating the AVI file.", e);
        return false;
      } finally {
        // Released in reverse order of creation, the compressed stream before the edit stream it
        // was built on.
        if (pVidStream != IntPtr.Zero) Avi.AVIStreamRelease(pVidStream);
        if (pEditStream != IntPtr.Zero) Avi.AVIStreamRelease(pEditStream);
      }

    }

    /// <summary>
    /// Progress callback for AVISaveV; returning 0 lets the save continue.
    /// </summary>
    private int SaveCallbackProc(int percentDone) {
      if (_debugLevel >= 8)
        SrvUtil.mServer.LogDebug("AVI Save Callback - completed: " + percentDone + "%");
      return 0;
    }

  }

}
