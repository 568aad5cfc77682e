/*
 * Sends one HTTP request to a device and hands the response body to a callback, retrying only
 * while attempts time out. CreateAndProcessRequest builds the request, lets the IHttpRequestSetter
 * configure it, writes any POST body, and blocks on GetResponse. It then starts an asynchronous
 * read and waits on EventDone. That event is set either by OnHttpResponseCallBack, which drains
 * the stream and calls the callback, or by TimeoutCallback, which fires from a thread-pool wait
 * registered on the read, marks the attempt as Timeout and aborts the request. Each shared field
 * is reached through a property guarded by _rwLock, while _syncLock keeps multi-step changes
 * together; Reset and Dispose close what one attempt opened.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.CommLib
{
	public class HttpCommHelper : IDisposable
	{
		/// <summary>
		/// Size of the read buffer, so each read returns at most 2048 bytes; a larger body takes
		/// several reads.
		/// </summary>
		const int BUFFER_SIZE = 2048;
		
		bool _disposed;
		string _url = string.Empty;
		
		/// <summary>
		/// Serialises steps that touch several fields at once, such as replacing the request and
		/// response or creating lazy objects; single reads and writes go through _rwLock in the
		/// properties.
		/// </summary>
		object _syncLock = new object();
		ReaderWriterLock _rwLock = new ReaderWriterLock();
		RegisteredWaitHandle _waitHandle;
		/// <summary>
		/// Value of ApiUtil.ElapsedMilliseconds taken when GetResponse returned, exposed through
		/// RqCallTicks.
		/// </summary>
		long _rqCallTicks;
		/// <summary>
		/// Signalled when a read attempt ends by completion, error, timeout or disposal; created
		/// lazily by EventDone and reset for each response.
		/// </summary>
		ManualResetEvent _evDone;
		HttpWebRequest _request;
		HttpWebResponse _response;
		Stream _responseStream;
		HttpReadDoneDelegate _readDoneCallback;
		byte[] _rdBuf;
		WebExceptionStatus _rqStatus;
		bool _stop;
		
		public HttpCommHelper ()
		{
			RqStatus = WebExceptionStatus.Success;
		}
		
		public bool CreateAndProcessRequest (
			IHttpRequestSetter setter, HttpReadDoneDelegate readDoneCallback, 
			string url, string sendMethod, string postData, 
			string user, string pass, int retryTimes)
		{
			if (null == setter)
				throw new ArgumentNullException("IHttpRequestSetter must not ne null.");

			try
			{
				Url = url;
				ReadDoneCallback = readDoneCallback;
				
				// Retries happen only when RqStatus is Timeout; any other outcome, success
				// included, ends the loop after one pass. The result is true only when the last
				// attempt succeeded; a retryTimes of zero or less skips the loop and returns true.
				int tries = retryTimes;
				// Each pass clears RqStatus and replaces Request and Response so that nothing from
				// an earlier attempt is seen.
				while(!Stop && (tries > 0))
				{
					try
					{
						lock(_syncLock)
						{
							RqStatus = WebExceptionStatus.Success;
							Request = (HttpWebRequest)WebRequest.Create(url); 
							Response = null;
						}
						
						// Credentials are sent both as a NetworkCredential and as a preset Basic
						// header built from base64 of "user:pass". Both user and pass must be
						// non-empty; if either is null, the Length check throws and the outer
						// catch returns false.
						if ((user.Length > 0) && (pass.Length > 0))
						{
							Request.Credentials = new NetworkCredential(user, pass);
							string authz = "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(user + ":" + pass));
							Request.Headers.Add("Authorization: " + authz);
						}
						
						// The setter runs before Method is set, so any method it chooses is
						// overwritten by sendMethod.
						setter.SetupRequest(Request);

				        Request.Method = sendMethod.ToUpper();
				        
				        // Only POST sends a body: postData is encoded as ASCII and sent as form
				        // data, with ContentLength set to its byte count before the request stream
				        // is written.
				        if ("POST" == Request.Method)
				        {
					        ASCIIEncoding encoding = new ASCIIEncoding();
					        byte[] data = encoding.GetBytes(postData);
	
					        Request.ContentType = "application/x-www-form-urlencoded";
					        Request.ContentLength = data.Length;
	
					        Stream stream = Request.GetRequestStream();
					        stream.Write(data, 0, data.Length);
					        stream.Close();
				        }
        
						// GetResponse blocks here, and a WebException from it, such as a timeout,
						// is caught below and decides whether to retry.
						CreateResponse();
						if (null != ReadDoneCallback)
						{
							// The read of the response is started only when there is
							// someone to receive the data.
							IAsyncResult result = BeginRead();
	
							// A read that already completed synchronously has run its callback, so
							// no timeout wait is needed.
							if (!result.IsCompleted)
							{
								// The registration fires only once: either when the read finishes,
								// in which case TimeoutCallback ignores it, or after
								// Request.ReadWriteTimeout milliseconds, which marks a timeout.
								WaitHandle = ThreadPool.RegisterWaitForSingleObject(
									result.AsyncWaitHandle, 
									TimeoutCallback, 
									this,
									Request.ReadWriteTimeout,
									true);
	
								// The extra 100 ms lets TimeoutCallback set the event before this
								// wait gives up. For example, a ReadWriteTimeout of 5000 ms waits
								// at most 5100 ms.
								EventDone.WaitOne(Request.ReadWriteTimeout + 100, RqStatus != WebExceptionStatus.Success);
							}
						}
					}
					catch (WebException we)
					{
						RqStatus = we.Status;
						if (null != we.Response)
						{
							we.Response.Close();
						}
						SrvUtil.mServer.LogException(we);
					}
					
					// Example with retryTimes 3 and every attempt timing out: tries falls to 2,
					// then 1, and each time Reset runs. On the third timeout it reaches 0, so the
					// failure is logged, the helper is disposed, and the method returns false.
					if (WebExceptionStatus.Timeout == RqStatus)
					{
						if (--tries > 0)
						{
							Reset();
						}
						else
						{
							SrvUtil.mServer.LogError(string.Format("Timeout connecting to device at url [{0}]", Url));
							Dispose();
							break;
						}
					}
					else
					{
						Reset();
						break;
					}
				}
				
				return WebExceptionStatus.Success == RqStatus;
			}
			catch (Exception ex)
			{
				// Any exception outside the per-attempt catch ends the call; a WebException keeps
				// its own status and anything else becomes UnknownError.
				if (ex is System.Net.WebException)
				{
					RqStatus = (ex as System.Net.WebException).Status;
				}
				else
				{
					RqStatus = WebExceptionStatus.UnknownError;
				}
				SrvUtil.mServer.LogException(string.Format("Error sending request to device at url: {0}", Url), ex);
				Dispose();
				return false;
			}
		}
		
		/// <summary>
		/// Acts only on a real timeout. RqStatus is set before Abort so the retry loop sees
		/// Timeout, and EventDone is set in finally so the waiting thread wakes even when Abort
		/// throws.
		/// </summary>
		private static void TimeoutCallback(object state, bool isTimedOut)
		{
			if (isTimedOut && (null != state))
			{
				HttpCommHelper helper = state as HttpCommHelper;
				helper.RqStatus = WebExceptionStatus.Timeout;
				try
				{
					try
					{
						helper.Request.Abort();
					}
					catch {}
				}
				finally
				{
					helper.EventDone.Set();
				}
			}
		}		
		
		/// <summary>
		/// Resetting EventDone here, after the response is obtained, makes the next wait depend on
		/// this attempt's read rather than on an earlier signal.
		/// </summary>
		private void CreateResponse()
		{
			lock(_syncLock)
			{
				Response = (HttpWebResponse)Request.GetResponse();
	
				RqCallTicks = ApiUtil.ElapsedMilliseconds;
				CreateResponseStream();
			}
		}

		private void CreateResponseStream()
		{
			lock(_syncLock)
			{
				ResponseStream = Response.GetResponseStream();
				EventDone.Reset();
			}
		}
		
		private IAsyncResult BeginRead()
		{
			return ResponseStream.BeginRead(ReadingBuf, 0, ReadingBuf.Length, 
				OnHttpResponseCallBack, this);
		}
		
		/// <summary>
		/// Unregisters the timeout wait first so a late timeout cannot abort a read in progress.
		/// After the first chunk it reads synchronously until a read returns 0. The callback
		/// receives the MemoryStream with its position at the end and must copy the data before
		/// returning, because the stream is closed afterwards. An empty body never reaches the
		/// callback.
		/// </summary>
		private static void OnHttpResponseCallBack(IAsyncResult asyncResult)
		{
			HttpCommHelper reqStats = asyncResult.AsyncState as HttpCommHelper;
			
			try
			{
				reqStats.ResetWaitHandle();
				int read = reqStats.ResponseStream.EndRead(asyncResult);
				if (read > 0)
				{
					MemoryStream mem = new MemoryStream();
					while(read > 0)
					{
						if (SrvUtil.mServer.DebugLevel >= DebugLevelEnum.DebugSevere)
						{
							SrvUtil.mServer.LogDebug(
								string.Format("Received {0} bytes from the device at url [{1}]", read, reqStats.Url));
						}
						mem.Write(reqStats.ReadingBuf, 0, read);
						read = reqStats.ResponseStream.Read(reqStats.ReadingBuf, 0, reqStats.ReadingBuf.Length);
					}
					if (null != reqStats.ReadDoneCallback)
					{
						reqStats.ReadDoneCallback(mem);
					}
					mem.Close();
				}
			}
			catch (Exception ex)
			{
				reqStats.RqStatus = WebExceptionStatus.UnknownError;
				SrvUtil.mServer.LogException(string.Format("Exception in OnHttpResponseCallBack for device at url [{0}]", reqStats.Url), ex);
			}
			
			// Set on success, error and empty body alike, so CreateAndProcessRequest never waits
			// out the full timeout once the read has ended.
			reqStats.EventDone.Set();
		}
		
		private void ResetWaitHandle()
		{
			lock(_syncLock)
			{
				if (null != WaitHandle)
				{
					WaitHandle.Unregister(null);
					WaitHandle = null;
				}
			}
		}
		
		/// <summary>
		/// The response stream is closed only while a Response exists; the wait registration is
		/// removed in every case.
		/// </summary>
		private void Reset()
		{
			if (null != Response)
			{
				if (null != ResponseStream)
				{
					ResponseStream.Close();
					ResponseStream = null;
				}
				Response.Close();
				Response = null;
			}
			ResetWaitHandle();
		}
		
		#region IDisposable implementation
		
		/// <summary>
		/// Sets EventDone before releasing it so that any thread still waiting wakes up; the
		/// _disposed flag makes repeat calls do nothing.
		/// </summary>
		public void Dispose ()
		{
			if (!_disposed)
			{
				_disposed = true;
				Reset();
				if (null != EventDone)
				{
					EventDone.Set();
					lock (_syncLock)
					{
						SrvUtil.DisposeWaitHandle(ref _evDone);
					}
				}
				Request = null;
				GC.SuppressFinalize(this);
			}
		}
		
		#endregion
		
		/// <summary>
		/// Like the properties below, this one takes the reader or writer side of _rwLock with no
		/// timeout (-1), so an access can block until a conflicting one ends.
		/// </summary>
		private RegisteredWaitHandle WaitHandle
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _waitHandle;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_waitHandle = value;
				_rwLock.ReleaseWriterLock();
			}
		}

		public long RqCallTicks
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _rqCallTicks;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_rqCallTicks = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		/// <summary>
		/// Once a request exists, its absolute URI is returned instead of the stored string, so
		/// logs show the address that was actually requested.
		/// </summary>
		private string Url
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					string tmp;
					if (null != _request)
					{
						lock(_request)
						{
							tmp = _request.RequestUri.AbsoluteUri;
						}
					}
					else
					{
						tmp = _url;
					}
					return tmp;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_url = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		/// <summary>
		/// Created on first read with a double check under _syncLock, so concurrent first readers
		/// share one event.
		/// </summary>
		private ManualResetEvent EventDone
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					if (null == _evDone)
					{
						lock(_syncLock)
						{
							if (null == _evDone)
							{
								_evDone = new ManualResetEvent(false);
							}
						}
					}
					return _evDone;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_evDone = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		private HttpWebRequest Request
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _request;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_request = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		private HttpWebResponse Response
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _response;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_response = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		private Stream ResponseStream
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _responseStream;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_responseStream = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		private HttpReadDoneDelegate ReadDoneCallback
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _readDoneCallback;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_readDoneCallback = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		/// <summary>
		/// Allocated lazily with the same double check, at BUFFER_SIZE bytes, and reused by every
		/// read.
		/// </summary>
		private byte[] ReadingBuf
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					if (null == _rdBuf)
					{
						lock(_syncLock)
						{
							if (null == _rdBuf)
							{
								_rdBuf = new byte[BUFFER_SIZE];
							}
						}
					}
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
				return _rdBuf;
			}
		}
		
		private WebExceptionStatus RqStatus
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _rqStatus;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			set
			{
				_rwLock.AcquireWriterLock(-1);
				_rqStatus = value;
				_rwLock.ReleaseWriterLock();
			}
		}
		
		private bool Stop
		{
			get
			{
				_rwLock.AcquireReaderLock(-1);
				try
				{
					return _stop;
				}
				finally
				{
					_rwLock.ReleaseReaderLock();
				}
			}
		}
	}
}
