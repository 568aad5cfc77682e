/*
 * Holds the state of one HTTP request to an IP camera: request, response and response stream,
 * request type and parameters, an optional read callback, a status, a lazily created 2048-byte
 * read buffer, a registered wait handle, an auto-reset completion event and an optional
 * AviRecorder. Reset closes the response side and unregisters the wait. Dispose does that once,
 * signals the event so a waiter returns, disposes the event and closes the recorder in the
 * background.
 */
using System;
using System.Threading;
using System.Net;
using System.IO;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Adapters;

namespace DorsaNia.mServer.DevicePlugins {
  class IpCamRequest : ICamRequest, IDisposable {

    private const int BUFFER_SIZE = 2048;

    public HttpWebRequest request;
    public HttpWebResponse response;

    public Stream streamResponse;
    public AviRecorder aviRecorder;

    private bool _disposed;

    private AsyncCallback _readCallBack;
    private byte[] _rdBuf;
    private object[] _params;
    private ECameraRqType _rqType;
    private EHttpRqStatus _rqStat;
    private string _imageName;

    public AsyncCallback ReadCallBack { get { return _readCallBack; } }

    public byte[] ReadingBuf {
      get {
        // Created on first use and reused by later reads.
        if (_rdBuf == null) _rdBuf = new byte[BUFFER_SIZE];
        return _rdBuf;
      }
    }

    public object[] RqParams { get { return _params; } }

    public ECameraRqType CamRequestType { get { return _rqType; } }

    public EHttpRqStatus RqStatus {
      get { return _rqStat; }
      internal set { _rqStat = value; }
    }

    public string FileName {
      get { return _imageName; }
      set { _imageName = value; }
    }

    public bool Stop {
      get { return _stop; }
      set { _stop = value; }
    }

    public IpCamRequest(ECameraRqType rqType) : this(rqType, (object[])null, (AsyncCallback)null) { }

    public IpCamRequest(ECameraRqType rqType, object[] replacements) : this(rqType, replacements, (AsyncCallback)null) { }

    public long RqCallTicks = 0;
    public RegisteredWaitHandle wHandle = null;
    private EventWaitHandle evDone = new EventWaitHandle(false, EventResetMode.AutoReset);
    private bool _stop = false;

    public IpCamRequest(ECameraRqType rqType, object[] parameters, AsyncCallback callback) {
      _rqStat = default(EHttpRqStatus);
      _rqType = rqType;
      _params = parameters;
      _readCallBack = callback;
    }

    internal void ResetWaitHandle() {
      // Locking on the instance lets only one caller unregister and clear the handle;
      // Unregister(null) signals no object.
      lock (this) {
        if (wHandle != null) {
          wHandle.Unregister(null);
          wHandle = null;
        }
      }
    }

    internal void EvDoneSet() {
      // Reads the field into a local once and does nothing when it is null.
      EventWaitHandle e = evDone;
      if (e != null) e.Set();
    }

    internal void EvDoneWaitOne(int msTimeout, bool exitContext) {
      EventWaitHandle e = evDone;
      if (e != null) e.WaitOne(msTimeout, exitContext);
    }

    internal void Reset() {
      if (response != null) {
        if (streamResponse != null) {
          // The stream is closed before its response.
          streamResponse.Close();
          streamResponse = null;
        }
        response.Close();
        response = null;
      }

      ResetWaitHandle();
    }


    #region IDisposable Members

    public void Dispose() {
      // The flag makes repeated Dispose calls do nothing.
      if (!_disposed) {
        _disposed = true;

        Reset();
        // Set before disposal so a thread blocked in EvDoneWaitOne is released instead of waiting
        // out its timeout.
        EvDoneSet();
        SrvUtil.DisposeWaitHandle<EventWaitHandle>(ref evDone);

        if (aviRecorder != null) {
          aviRecorder.Close();
        }

        request = null;

        GC.SuppressFinalize(this);
      }
    }

    #endregion

  }

}
