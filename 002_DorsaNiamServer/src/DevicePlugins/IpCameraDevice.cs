/*
 * Drives a generic HTTP IP camera. Each pan, tilt, zoom, preset, audio, snapshot or recording
 * action becomes an IpCamRequest. The request's type name selects a URL template from the device
 * module's parameters, and ProcessRequest sends it, retrying on timeout. Snapshots, stream
 * snapshots and recordings run on private worker threads; each thread reuses one request and calls
 * ProcessRequest in a paced loop. Response bodies are read through the request's async callback,
 * which saves an image file, appends a frame to an AviRecorder, or cuts a multipart stream into
 * frames, then signals the request's done event so ProcessRequest's wait ends. InitDevice must run
 * before any request, because it reads the parameters and builds the endpoint and credentials that
 * ProcessRequest uses.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using DorsaNia.mServer;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Adapters;

namespace DorsaNia.mServer.DevicePlugins
{
	/// <summary>
	/// Implements mServer's ICamera interface.
	/// It also implements a specialized IIpCamera interface for 
	/// other plugins
	/// </summary>
	public class IpCameraDevice : AbstractDevice, IIpCamera, ICamera, IDisposable
	{
		#region Fields & Constants

		/// <summary>
		/// Applied to both the HTTP response timeout and the read/write timeout, and to the async
		/// read watchdog; ProcessRequest's final wait allows this plus 15000 ms.
		/// </summary>
		public const int CAM_RQ_TIMEOUT = 7500; // in mSec
		/// <summary>
		/// Only timeouts are retried, so a request that keeps timing out is sent at most this many
		/// times before an error is logged.
		/// </summary>
		internal const int NUM_RETRIES=3;
		private static string _pluginName="Generic IP Camera Driver";
		private static Version _version=new Version( 1, 2, 0 );

		/// <summary>
		/// Copied from the adapter driver in InitDevice; at 8 and above each request URL is logged,
		/// and at 9 each received packet is logged too.
		/// </summary>
		private int _debugLevel;
		/// <summary>
		/// Passed to every AviRecorder this device creates; read from the RecordCompressed
		/// parameter, which defaults to true.
		/// </summary>
		private bool _compressedRec;
		/// <summary>
		/// While this is zero, MovePreset sends nothing.
		/// </summary>
		private int _presetCount;
		private string _snapshotsExt;
		private string _recordingsExt;
		protected IPEndPoint _camEndPoint;
		protected string _user;
		protected string _pass;
		protected bool _anonymous;

		/// <summary>
		/// Makes the check-and-clear of a finished worker slot atomic among callers that start
		/// jobs.
		/// </summary>
		private object _syncLock=new object();
		/// <summary>
		/// Each job kind has its own slot, so snapshots, stream snapshots and recording can run at
		/// the same time, but only one of each kind.
		/// </summary>
		private CameraWorkerThread _snapshotsThread=null;
		private CameraWorkerThread _recordingThread=null;
		private CameraWorkerThread _streamshotsThread=null;
		/// <summary>
		/// Chosen in InitDevice from the snapshot extension. It stays null for an unlisted
		/// extension; snapshots are then saved byte for byte, and discrete recording is refused
		/// unless the camera records natively.
		/// </summary>
		private ImageFormat _imgFormat=null;

		#endregion

		#region Properties

		public override string PluginName
		{
			get{ return _pluginName; }
		}

		public override Version PluginVersion
		{
			get{ return _version; }
		}

		public bool SupportsPan
		{
			// Each Supports property tests one bit of the module's capability flags; when the bit
			// is clear, the matching ICamera method returns without sending anything.
			get{ return ((int)DeviceModule.CapabilitiesFlag & 0x8000) != 0; }
		}
		
		public bool SupportsTilt
		{
			get{ return ((int)DeviceModule.CapabilitiesFlag & 0x10000) != 0; }
		}
		
		public bool SupportsZoom
		{
			get{ return ((int)DeviceModule.CapabilitiesFlag & 0x20000) != 0; }
		}
		
		public bool SupportsSnaps
		{
			get{ return ((int)DeviceModule.CapabilitiesFlag & 0x40000) != 0; }
		}
		
		public bool SupportsRecording
		{
			get{ return ((int)DeviceModule.CapabilitiesFlag & 0x80000) != 0; }
		}

		public bool SupportsMotionDetection
		{
			get{ return ((int)DeviceModule.CapabilitiesFlag & 0x2000) != 0; }
		}
		
		public bool SupportsAudio
		{
			get{ return ((int)DeviceModule.CapabilitiesFlag & 0x4000) != 0; }
		}

		public virtual bool IsRecording
		{
			get{ return false; }
		}

		public virtual bool IsConnected
		{
			get{ return false; }
		}

		public string SnapshotsExt
		{
			get{ return _snapshotsExt; }
			set{ _snapshotsExt=value; }
		}

		public string RecordingsExt
		{
			get{ return _recordingsExt; }
			set{ _recordingsExt=value; }
		}

		/// <summary>
		/// IpEndPoint with the nameOrAddress and Port
		/// </summary>
		public IPEndPoint CamEndPoint
		{
			get{ return _camEndPoint; }
			set{ _camEndPoint=value;}
		}

		/// <summary>
		/// The user used to access the camera
		/// </summary>
		public string UserName
		{
			set{ _user=value; }
		}

		/// <summary>
		/// Password used to access the camera
		/// </summary>
		public string Password
		{
			set{ _pass=value; }
		}

		/// <summary>
		/// If anonymous is true user and password will be ignored
		/// </summary>
		public bool UseAnonymous
		{
			set{ _anonymous=value; }
		}

		public override string CurrentStatus
		{
			get
			{
				// Lists the running jobs, comma-separated: with recording and streaming active the
				// result is "RECORDING,STREAMING", and with none it is "IDLE". The pooled buffer
				// is returned in finally even if building the text throws.
				IPooledBuffer pstat=BuffersManager.GetBuffer();

				try
				{
					if( _recordingThread!=null && !_recordingThread.Finished )
					{
						pstat.Append( "RECORDING," );
					}
					if( _snapshotsThread!=null && !_snapshotsThread.Finished )
					{
						pstat.Append( "TAKINGSNAPS," );
					}
					if( _streamshotsThread!=null && !_streamshotsThread.Finished )
					{
						pstat.Append( "STREAMING," );
					}
					if( pstat.Length==0 )
					{
						pstat.Append( "IDLE" );
					}
					else
					{
						// Every tag is appended with a trailing comma, so dropping one character
						// removes the last separator.
						pstat.Length-=1; // remove last comma!
					}

					return pstat.ToString();
				}
				finally
				{
					BuffersManager.ReleaseBuffer( pstat );
				}
			}
		}

		#endregion

		#region Constructor/Destructor

		public IpCameraDevice( AbstractAdapterDriver driver, IKnownModule module ) : base( driver, module )
		{
		}

		#endregion

		#region Private part

		/// <summary>
		/// Used by ContinuousVideoCallback to find part headers: the single sequence follows a
		/// boundary and the double one ends a header. The byte right after the first boundary
		/// decides which pair applies.
		/// </summary>
		private static readonly byte[] delimiter_1xCR=new byte[]{ 0xA };
		private static readonly byte[] delimiter_2xCR=new byte[]{ 0xA, 0xA };

		private static readonly byte[] delimiter_1xCRLF=new byte[]{ 0xD, 0xA };
		private static readonly byte[] delimiter_2xCRLF=new byte[]{ 0xD, 0xA, 0xD, 0xA };
		
		/// <summary>
		/// Options must hold at least three '|'-separated fields. An empty or non-numeric port
		/// falls back to 80, so "|user|pw" yields port 80.
		/// </summary>
		public void UpdateCamProps()
		{
			string[] camProps=Options.Split( '|' );
			// [Port]|[Username]|[Password]
			// port will is optional (default=80)
			
			// Port
			int camPort;
			try
			{
				camPort=Int32.Parse( camProps[0] );
			}
			catch
			{
				camPort=80;
			}
			
			// User & Pass
			_user=camProps[1];
			// Anonymous mode is reset on every update, so UseAnonymous has to be set again after
			// this runs.
			_pass=camProps[2];
			_anonymous=false;

			// IP End point
			IPAddress ip=null;
			try
			{
				// If Address is not a literal IP, it is resolved through DNS and the first
				// returned address is used.
				ip=IPAddress.Parse( Address.ToString() );
			}
			catch( FormatException )
			{
				// Address maybe hostname, try to resolve it
				IPAddress[] hostAddrs=Dns.GetHostAddresses( Address.ToString() );
				ip=hostAddrs[0];
			}
			
			_camEndPoint=new IPEndPoint( ip, camPort );
		}

		/// <summary>
		/// Temp-folder names depend only on the camera ID, so each stream snapshot overwrites the
		/// last. Recording-folder names combine the current time to the millisecond, the device
		/// name and the extension, and so stay distinct. A missing folder is created.
		/// </summary>
		public string GetFileNameToSave( string extension, bool useTempFolder )
		{
			FileInfo fi;
			
			if( useTempFolder )
			{
				fi=new FileInfo( System.IO.Path.Combine( ((ICameraDriver)AdapterDriver).TempPath, String.Format( "camid_{0}.{1}", ID, extension ) ) );
			}
			else
			{
				fi=new FileInfo( System.IO.Path.Combine( ((ICameraDriver)AdapterDriver).RecordingPath, String.Format( "{0:yyyyMMdd HHmmssfff} {1}.{2}", DateTime.Now, Name, extension ) ) );
			}
			
			if( !fi.Directory.Exists ) fi.Directory.Create();
			
			return fi.FullName;
		}
		#endregion

		#region IDevice interface implementation

		/// <summary>
		/// Performs customer instance initializations.
		/// It is called after all the protected/public properties of 
		///   the device object are already initialized (e.g. ID, Name, etc...)
		/// </summary>
		public override void InitDevice()
		{
			// Parameters are read once here; changing module parameters later has no effect until
			// InitDevice runs again.
			_debugLevel=AdapterDriver.DebugLevel;
			_compressedRec=((IParamsHolder)DeviceModule).GetParamBool( "RecordCompressed", true );
			_presetCount=((IParamsHolder)DeviceModule).GetParamInt( "PresetCount", 0 );
			_snapshotsExt=((IParamsHolder)DeviceModule).GetParamStr( "SnapExtension", "jpg" ).ToLower();
			_recordingsExt=((IParamsHolder)DeviceModule).GetParamStr( "RecordExtension", "avi" ).ToLower();
			
			// The extension has already been lowercased, so "JPG" also maps to Jpeg. Any extension
			// not listed leaves _imgFormat null.
			switch( _snapshotsExt )
			{
				case "jpg":
				case "jpeg":
					_imgFormat=ImageFormat.Jpeg;
					break;
				case "bmp":
					_imgFormat=ImageFormat.Bmp;
					break;
				case "gif":
					_imgFormat=ImageFormat.Gif;
					break;
				case "png":
					_imgFormat=ImageFormat.Png;
					break;
				case "tiff":
					_imgFormat=ImageFormat.Tiff;
					break;
				case "wmf":
					_imgFormat=ImageFormat.Wmf;
					break;
				case "emf":
					_imgFormat=ImageFormat.Emf;
					break;
			}
			
			UpdateCamProps();
		}

		#endregion

		#region ICamera interface implementation

		/// <summary>
		/// The preset string is the only format argument, so the MovePreset template can place it
		/// with {0}.
		/// </summary>
		public virtual void MovePreset( string preset )
		{
			if( _presetCount>0 ) // if camera supports presets
			{
				using( IpCamRequest rq=new IpCamRequest( ECameraRqType.MovePreset, new object[]{ preset } ) )
				{
					ProcessRequest( rq );
				}
			}
		}

		/// <summary>
		/// ProcessRequest is synchronous, so the request can be disposed as soon as it returns.
		/// </summary>
		private void SimpleRequest( ECameraRqType rqType )
		{
			using( IpCamRequest rq=new IpCamRequest( rqType ) )
			{
				ProcessRequest( rq );
			}
		}

		public virtual void MoveHome()
		{
			// Home is sent if the camera supports either axis.
			if( SupportsPan || SupportsTilt )
			{
				SimpleRequest( ECameraRqType.MoveHome );
			}
		}
		
		public virtual void MoveUp()
		{
			if( SupportsTilt )
			{
				SimpleRequest( ECameraRqType.MoveUp );
			}
		}
		
		public virtual void MoveDown()
		{
			if( SupportsTilt )
			{
				SimpleRequest( ECameraRqType.MoveDown );
			}
		}
		
		public virtual void MoveLeft()
		{
			if( SupportsPan )
			{
				SimpleRequest( ECameraRqType.MoveLeft );
			}
		}
		
		public virtual void MoveRight()
		{
			if( SupportsPan )
			{
				SimpleRequest( ECameraRqType.MoveRight );
			}
		}
		
		public virtual void ZoomIn()
		{
			if( SupportsZoom )
			{
				SimpleRequest( ECameraRqType.ZoomIn );
			}
		}
		
		public virtual void ZoomOut()
		{
			if( SupportsZoom )
			{
				SimpleRequest( ECameraRqType.ZoomOut );
			}
		}

		/// <summary>
		/// cwt is passed by ref so one routine serves both the snapshot slot and the stream slot. A
		/// finished thread is cleared; a running one blocks the new job, and the refusal is logged.
		/// </summary>
		private void TakeSnapShots( ref CameraWorkerThread cwt, int totalSnaps, double secDelay )
		{
			if( !SupportsSnaps ) return; // we should have not reached this code anyway...

			lock( _syncLock )
			{
				if( cwt!=null )
				{
					if( cwt.Finished )
						cwt=null;
					else
					{
						SrvUtil.mServer.LogError( String.Format( "Already taking snapshots on camera [{0}]", Name ) );
						return;
					}
				}
			}

			// The new thread is created and started after the lock has been released.
			cwt=new SnapShotWorkerThread( this, totalSnaps, secDelay );
			cwt.Start();
		}

		/// <summary>
		/// Base for job threads. _camRQ holds the request the Run loop is using, so BeforeKill can
		/// set Stop on it and the loop and the retries end. _finished is set by Run when it
		/// completes and by AfterKill.
		/// </summary>
		private abstract class CameraWorkerThread : WorkerThread
		{
			protected IpCameraDevice _device;
			protected IpCamRequest _camRQ;
			protected bool _finished;

			public CameraWorkerThread( IpCameraDevice device )
			{
				_device=device;
				_finished=false;
			}

			protected override void BeforeKill()
			{
				if( _camRQ!=null ) _camRQ.Stop=true;
			}

			protected override void AfterKill()
			{
				_finished=true;
			}

			internal bool Finished
			{
				get{ return _finished; }
			}
		}

		private class SnapShotWorkerThread : CameraWorkerThread
		{
			int _totalSnaps;
			long _nextShotDelay;		

			bool _isStraming=false;

			public SnapShotWorkerThread( IpCameraDevice device, int totSnaps, double secDelay ) : base( device )
			{
				// Int32.MaxValue marks streaming, which saves to the temp folder and is exempt
				// from the 1000-shot cap.
				_isStraming=(totSnaps==Int32.MaxValue);

				// Counts are clamped: 0 or a negative becomes 1, and 5000 becomes 1000.
				if( totSnaps<=0 )
				{
					totSnaps=1;
				}
				else
				if( totSnaps!=Int32.MaxValue && totSnaps>1000 )
				{
					totSnaps=1000;
				}

				// Delays are clamped only for multi-shot runs, to between 0.1 s and 3600 s; for
				// example 0.05 becomes 0.1.
				if( totSnaps>1 )
				{
					// limit delays
					if( secDelay<0.100 )
					{
						secDelay=0.100;
					}
					else
					if( secDelay>3600 )
					{
						secDelay=3600;
					}
				}

				_totalSnaps=totSnaps;
				// Seconds are converted to milliseconds, so 2.5 becomes 2500.
				_nextShotDelay=(long)(secDelay*1000);
			}
			
			protected override void Run()
			{
				try
				{
					long t1;
					// One request serves every shot; SnapReadCallback saves each body to whatever
					// FileName is set when that shot is taken.
					using( _camRQ=new IpCamRequest( ECameraRqType.GetSnapshot, null, new AsyncCallback( _device.SnapReadCallback ) ) )
					{
						_device.Level++;
						while( !_camRQ.Stop && _totalSnaps>0 && !EndLoop )
						{
							// Each shot gets a fresh timestamped name, except in streaming, where
							// the same temp name is reused.
							_camRQ.FileName=_device.GetFileNameToSave( _device._snapshotsExt, _isStraming );
							_device.ProcessRequest( _camRQ );
							
							// Only a timeout ends the loop here, and it comes after ProcessRequest
							// has used up its retries. Otherwise the count is decremented, and the
							// loop condition stops the run when it reaches zero; a failure that is
							// not a timeout does not stop it.
							if( _camRQ.RqStatus==EHttpRqStatus.TIMEOUT || _totalSnaps--<=0 && _camRQ.RqStatus!=EHttpRqStatus.SUCCESS )
								break;
							
							// process delay between snapshots
							t1=_nextShotDelay-(ApiUtil.ElapsedMilliseconds-_camRQ.RqCallTicks);
							// RqCallTicks is set when a control request is sent, so request time
							// counts toward the delay. With a delay of 2000 ms and a 600 ms
							// request, t1 is 1400, giving sleeps of 500, 500 and 400 ms, with Stop
							// and EndLoop checked between them.
							while( !_camRQ.Stop && t1>0 && !EndLoop )
							{
								Thread.Sleep( Math.Min(500,(int)t1) );
								t1-=500;
							}
						}
						
						_finished=true;
						_device.Level++;
					}
				}
				finally
				{
					// Signalled in finally so anything waiting on the thread is released even if
					// Run throws.
					Handle.Set();
				}
			}		
		}
		
		public virtual void TakeSnapShots( int totalSnaps, double secDelay )
		{
			TakeSnapShots( ref _snapshotsThread, totalSnaps, secDelay );
		}

		public virtual void StopSnapShots()
		{
			StopThread( ref _snapshotsThread );
		}

		/// <summary>
		/// Passing Int32.MaxValue as the count keeps the stream going until StopStreamSnapShots or
		/// Stop ends it.
		/// </summary>
		public void StartStreamSnapShots( double secDelay )
		{
			TakeSnapShots( ref _streamshotsThread, Int32.MaxValue, secDelay );
		}

		public void StopStreamSnapShots()
		{
			StopThread( ref _streamshotsThread );
		}
		
		/// <summary>
		/// Uses the same slot check as TakeSnapShots. Only the AVI extension is accepted,
		/// case-insensitively.
		/// </summary>
		private void StartRecording( ref CameraWorkerThread cwt, int fps, double clipTime )
		{
			lock( _syncLock )
			{
				if( cwt!=null )
				{
					if( cwt.Finished )
						cwt=null;
					else
					{
						SrvUtil.mServer.LogError( String.Format( "Already recording on camera [{0}]", Name ) );
						return;
					}
				}
			}
			
			// Recording is refused only when the camera cannot record natively and no image format
			// is available for discrete frames.
			if( String.Compare( _recordingsExt, "avi", true )!=0 )
			{
				// AVI is the only one supported for now...
				SrvUtil.mServer.LogError( String.Format( "The driver [{0}] doesn't support camera recording in [{1}] format.", Adapter, _recordingsExt ) );
			}
			else
			if( _imgFormat==null && !SupportsRecording )
			{
				// we will fail if camera doesn't natively support recording nor if no pic conversion format available...
				SrvUtil.mServer.LogError( String.Format( "The driver [{0}] doesn't support camera recording in discrete [{1}] format.", Adapter, _snapshotsExt ) );
			}
			else
			{
				cwt=new RecordingWorkerThread( this, fps, clipTime );
				cwt.Start();
			}
		}

		private class RecordingWorkerThread : CameraWorkerThread
		{
			int _fps;
			double _clipTime;
			
			public RecordingWorkerThread( IpCameraDevice device, int fps, double clipTime ) : base( device )
			{
				// An fps outside 1 to 30 becomes 30, so 0 and 60 both give 30. The clip is clamped
				// to between 1 and 3600 seconds.
				if( fps<1 || fps>30 )
				{
					fps=30;
				}
				if( clipTime<1 )
				{
					clipTime=1;
				}
				else if( clipTime>3600 )
				{
					clipTime=3600;
				}
				
				_fps=fps;
				_clipTime=clipTime;
			}

			protected override void Run()
			{
				try
				{
					// The clip length in milliseconds is the request's second parameter;
					// ContinuousVideoCallback reads it as maxMS.
					long t1=(long)(_clipTime*1000);
					
					// With native recording, a single request is made, and ContinuousVideoCallback
					// keeps reading frames from its stream until the clip time is reached.
					if( _device.SupportsRecording )
					{
						using( _camRQ=new IpCamRequest( ECameraRqType.StartRecording, new object[]{_fps,t1}, new AsyncCallback( _device.ContinuousVideoCallback ) ) )
						{
							_device.Level++;
							_camRQ.FileName=_device.GetFileNameToSave( _device._recordingsExt, false );
							_device.ProcessRequest( _camRQ );
							_finished=true;
							_device.Level++;
						}
					}
					else
					{
						// Otherwise the clip is built from separate snapshots: at 10 fps for 30 s
						// that is 300 shots, 100 ms apart. At 30 fps the period rounds to 33 ms.
						int totalSnaps=(int)(_fps*_clipTime);
						long period=(long)Math.Round( 1000.0/_fps );

						// One file is used for the whole clip. DiscreteVideoCallback creates the
						// AviRecorder on the first image and stores it on the request, which is
						// reused every iteration.
						using( _camRQ=new IpCamRequest( ECameraRqType.StartRecording, new object[]{_fps,t1}, new AsyncCallback( _device.DiscreteVideoCallback ) ) )
						{
							_device.Level++;
							_camRQ.FileName=_device.GetFileNameToSave( _device._recordingsExt, false );
							
							long t2;
							int t3;
							while( !_camRQ.Stop && totalSnaps>0 && !EndLoop )
							{
								// Marks the start of this iteration so that request time is taken
								// out of the frame period.
								t2=ApiUtil.ElapsedMilliseconds;
								_device.ProcessRequest( _camRQ );
								// StartRecording is not a control command, so RqCallTicks is set
								// only when the callback creates the recorder; the clip is
								// therefore timed from the first frame. The loop ends on any
								// non-success status or once that time exceeds the clip length.
								if( _camRQ.RqStatus!=EHttpRqStatus.SUCCESS || totalSnaps--==0 || ApiUtil.ElapsedMilliseconds-_camRQ.RqCallTicks>t1 )
									break;
								
								// process delay between snapshots
								t3=(int)(period-(ApiUtil.ElapsedMilliseconds-t2));
								// The rest of the period is slept in slices of up to 100 ms; a 100
								// ms period with a 70 ms request leaves a 30 ms sleep.
								while( !_camRQ.Stop && t3>0 && !EndLoop )
								{
									Thread.Sleep( Math.Min(100,t3) );
									t3-=100;
								}
							}
							_finished=true;
							_device.Level++;
						}
					}
				}
				finally
				{
					Handle.Set();
				}
			}
		}
		
		public virtual void StartRecording( int fps, double clipTime )
		{
			StartRecording( ref _recordingThread, fps, clipTime );
		}
		
		public virtual void StopRecording()
		{
			StopThread( ref _recordingThread );
		}
		
		/// <summary>
		/// The slot is cleared after Kill, so the next start creates a fresh thread instead of
		/// being refused.
		/// </summary>
		private void StopThread( ref CameraWorkerThread cwt )
		{
			if( cwt!=null )
			{
				lock( cwt )
				{
					if( cwt!=null )
					{
						cwt.Kill();
					}
				}
				cwt=null;
			}
		}

		/// <summary>
		/// Note that camera maybe connected but muted
		/// </summary>
		public virtual void AudioOn()
		{
			// Audio requests do not check SupportsAudio; they do something only if the module
			// defines a template for the request type.
			ProcessRequest( new IpCamRequest( ECameraRqType.AudioOn ) );
		}
		
		public virtual void AudioOff()
		{
			ProcessRequest( new IpCamRequest( ECameraRqType.AudioOff ) );
		}
		
		public virtual void AudioLevel( int volume )
		{
			// The volume is the template's {0} argument.
			ProcessRequest( new IpCamRequest( ECameraRqType.SetVolume, new object[1]{volume} ) );
		}

		/// <summary>
		/// Stops all three job kinds after the base cleanup.
		/// </summary>
		public override void UninitDevice()
		{
			base.UninitDevice();
			StopThread( ref _snapshotsThread );
			StopThread( ref _recordingThread );
			StopThread( ref _streamshotsThread );
		}
		
		/// <summary>
		/// Dispose must be implemented by all plugins because they must kill threads and cleanup
		/// </summary>
		public void Dispose()
		{
			// Exceptions from cleanup are swallowed, so Dispose never throws.
			try
			{
				UninitDevice();
			}
			catch
			{}
		}
		#endregion
		
		#region Networking Functions
		
		/// <summary>
		/// Entry point for other plugins; the argument must actually be an IpCamRequest, or the
		/// cast throws.
		/// </summary>
		public void ProcessRequest( ICamRequest camRq )
		{
			ProcessRequest( (IpCamRequest)camRq );
		}

		private void ProcessRequest( IpCamRequest camRq )
		{
			// All request types except StartRecording and GetStreaming count as control commands;
			// for those two, RqCallTicks is left for the callbacks to set as a start time.
			bool isControlCommand=false;
			switch( camRq.CamRequestType )
			{
				case ECameraRqType.StartRecording:
				case ECameraRqType.GetStreaming:
					break;
				default:
					isControlCommand=true;
					break;
			}
			
			try
			{
				// The template is looked up by the enum name, so ZoomIn reads the parameter
				// "ZoomIn". A missing or empty value means the feature is unsupported, and the
				// method returns with the status unchanged.
				string cmd=((IParamsHolder)DeviceModule).GetParamStr( camRq.CamRequestType.ToString(), String.Empty );
				
				// no parameters, then assume no command to execute for this rq type
				if( cmd==null || cmd.Length==0 )
				{
					return;
				}

				object[] rqParams=camRq.RqParams;
				if( rqParams!=null && rqParams.Length>0 )
				{
					// The request parameters fill the template's placeholders: for MovePreset {0}
					// is the preset; for StartRecording {0} is fps and {1} is the clip length in
					// milliseconds.
					cmd=String.Format( cmd, rqParams );
				}
				
				// The endpoint formats as address:port, so each template is expected to begin with
				// the path.
				string uri=String.Format( "http://{0}{1}", _camEndPoint, cmd );
				int numRetries=NUM_RETRIES;
				// The loop ends when Stop is set or no retries remain; a completed attempt sets
				// numRetries to zero.
				while( !camRq.Stop && numRetries>0 )
				{
					// The status starts as success on every attempt; only a timeout, a callback
					// failure or the watchdog changes it.
					camRq.RqStatus=EHttpRqStatus.SUCCESS;
					camRq.request=(HttpWebRequest)HttpWebRequest.Create( uri );

					// Credentials are sent only when both user and password are non-empty. The
					// explicit Basic header sends them with the first request instead of waiting
					// for a challenge.
					if( _user.Length>0 && _pass.Length>0 && !_anonymous )
					{
						camRq.request.Credentials=new NetworkCredential( _user, _pass );
						string auth="Basic "+Convert.ToBase64String( Encoding.ASCII.GetBytes( _user+":"+_pass ) );
						camRq.request.Headers.Add( "Authorization: "+auth );
					}

					camRq.request.UserAgent="mServer "+Name;
					camRq.request.Timeout=camRq.request.ReadWriteTimeout=CAM_RQ_TIMEOUT;
					camRq.request.Accept="image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, */*";
					camRq.request.KeepAlive=true;

					if( isControlCommand ) camRq.RqCallTicks=ApiUtil.ElapsedMilliseconds;
					
					IAsyncResult iar;
					string contentType;
					try
					{
						if( _debugLevel>=8 )
						{
							SrvUtil.mServer.LogDebug( String.Format( "Sending request to IP camera:\n  {0}", camRq.request.RequestUri ) );
						}
						
						camRq.response=(HttpWebResponse)camRq.request.GetResponse();

						// A request without a callback ends once the response headers arrive, and
						// its body is never read.
						if( camRq.ReadCallBack!=null ) // sanity check
						{
							// Native recording needs a multipart/x-mixed-replace response; any
							// other content type is logged and the request is abandoned.
							if( camRq.CamRequestType==ECameraRqType.StartRecording && SupportsRecording )
							{
								contentType=camRq.response.ContentType;
								if( contentType.IndexOf( "multipart/x-mixed-replace" )==-1 )
								{
									SrvUtil.mServer.LogError( String.Format( "Request does not return a video stream form camera [{0}] for request [{1}]", Name, camRq.CamRequestType.ToString() ) );
									return;
								}
							}
							
							camRq.streamResponse=camRq.response.GetResponseStream();
							// The first chunk is delivered to the callback, which then reads the
							// rest of the body synchronously on its own.
							iar=camRq.streamResponse.BeginRead( camRq.ReadingBuf, 0, camRq.ReadingBuf.Length, camRq.ReadCallBack, camRq );
							
							if( !iar.IsCompleted && !camRq.Stop )
							{
								// If the read is still pending, a one-shot thread pool wait calls
								// TimeoutCallback after CAM_RQ_TIMEOUT of silence. EvDoneWaitOne
								// then waits up to 22500 ms for the callback or the watchdog to
								// signal.
								camRq.wHandle=ThreadPool.RegisterWaitForSingleObject( iar.AsyncWaitHandle, new WaitOrTimerCallback( TimeoutCallback ), camRq, CAM_RQ_TIMEOUT, true );
	
								// BeginRead is completing asynchronously.
								camRq.EvDoneWaitOne( CAM_RQ_TIMEOUT+15000, (camRq.RqStatus!=EHttpRqStatus.SUCCESS) );
							}
						}
					}
					catch( WebException wex )
					{
						// Only timeouts become retries. Any other web error closes its error
						// response and goes to the outer catch, which marks the request failed.
						if( wex.Status==WebExceptionStatus.Timeout )
						{
							if( _debugLevel>=9 )
							{
								SrvUtil.mServer.LogWarning( String.Format( "WebException - Timeout connecting to camera [{0}] - retrying", Name ) );
							}
							camRq.RqStatus=EHttpRqStatus.TIMEOUT;
						}
						else
						{
							if( wex.Response!=null )
								wex.Response.Close();
							throw; // re-raise exception...
						}
					}
					
					// check if we retry if timeout before giving up
					if( camRq.RqStatus==EHttpRqStatus.TIMEOUT )
					{
						// With three retries: the first timeout leaves 2 and retries, the second
						// leaves 1 and retries, and the third leaves 0, logs the error and stops.
						// A soft Reset clears the attempt's state before the next try.
						if( --numRetries>0 )
						{
							// if we are going to retry then we need to do a soft camRequest.Reset()
							camRq.Reset();
							continue;
						}
						
						SrvUtil.mServer.LogError( String.Format( "Timeout connecting to camera [{0}] for request [{1}]\nURL: [{2}]", Name, camRq.CamRequestType.ToString(), uri ) );
					}
					
					// normal completion
					camRq.Reset();
					numRetries=0;
				} // while retry

			}
			catch( Exception exc )
			{
				// Any other exception marks the request failed and resets it, so the worker loops
				// see FAIL.
				camRq.RqStatus=EHttpRqStatus.FAIL;
				camRq.Reset();
				SrvUtil.mServer.LogException( String.Format( "Error sending request to camera [{0}]\nUrl: {1}", Name, camRq.request.RequestUri.AbsoluteUri ), exc );
			}
		}

		/// <summary>
		/// Timeout on-time execution
		/// </summary>
		protected void TimeoutCallback( object state, bool timedOut )
		{
			// Runs on a thread pool thread. When timedOut is false the read finished first and
			// nothing is done. Otherwise it marks TIMEOUT so ProcessRequest retries, aborts the
			// connection so the pending read fails, and signals done to release the wait.
			if( timedOut && state!=null )
			{
				IpCamRequest icamRq=state as IpCamRequest;

				icamRq.RqStatus=EHttpRqStatus.TIMEOUT;
				try
				{
					icamRq.request.Abort();
				}
				catch
				{
				}
				finally
				{
					icamRq.EvDoneSet();
				}
			}
		}

		#endregion

		#region Specialized Callback functions

		/// <summary>
		/// Callback used for snapshot
		/// </summary>
		private void SnapReadCallback( IAsyncResult asyncResult )
		{
			// The first chunk comes from EndRead and the rest from synchronous reads until the
			// stream returns 0. An empty body writes no file.
			IpCamRequest camRq=(IpCamRequest)asyncResult.AsyncState;

			try
			{
				camRq.ResetWaitHandle();

				// Any exception sets FAIL; EvDoneSet sits outside the try, so the waiter is always
				// released.
				int amtRead=camRq.streamResponse.EndRead( asyncResult );
				if( amtRead>0 )
				{
					//create file and save it to disk...
					MemoryStream fileStream=new MemoryStream();
					
					int seq=1;
					while( amtRead>0 )
					{
						if( _debugLevel>=9 )
						{
							SrvUtil.mServer.LogDebug( String.Format( "Received {0,4} bytes from camera [{1}] packet #{2}", amtRead, Name, seq++ ) );
						}
						
						fileStream.Write( camRq.ReadingBuf, 0, amtRead );
						amtRead=camRq.streamResponse.Read( camRq.ReadingBuf, 0, camRq.ReadingBuf.Length );
					}

					SaveImageToFile( camRq.FileName, fileStream );

					fileStream.Close();
				}
			}
			catch( Exception e )
			{
				camRq.RqStatus=EHttpRqStatus.FAIL;
				SrvUtil.mServer.LogException( String.Format( "Exception in SnapReadCallback for [{0}] for request [{1}]", Name, camRq.CamRequestType.ToString() ), e );
			}

			// always release wait handle on exception!
			camRq.EvDoneSet();
		}
		
		/// <summary>
		/// With no image format, the bytes are written exactly as received. Otherwise they are
		/// decoded by GDI+ and re-encoded, so the body must be a decodable image.
		/// </summary>
		private void SaveImageToFile( string fname, MemoryStream imgStream )
		{
			if( _imgFormat==null )
			{
				FileStream fs=new FileStream( fname, FileMode.Create, FileAccess.Write );
				fs.Write( imgStream.ToArray(), 0, (int)imgStream.Length );
				fs.Close();
			}
			else
			{
				imgStream.Position=0;
				using( Bitmap image=new Bitmap( imgStream ) )
				{
					image.Save( fname, _imgFormat );
				}
			}
			
			int dbgLevel=AdapterDriver.DebugLevel;
			// Level 8 and above logs every save. Levels 5 to 7 log only paths without "\temp",
			// which leaves out most stream snapshots.
			if( dbgLevel>=8 || dbgLevel>=5 && fname.IndexOf( "\\temp" )<0 )
			{
				SrvUtil.mServer.LogDebug( String.Format( "Camera image saved to file [{0}]", fname ) );
			}
		}
		
		/// <summary>
		/// Callback used to process Streaming images
		/// </summary>
		private void DiscreteVideoCallback( IAsyncResult asyncResult )
		{
			// Each response body is exactly one image, which becomes one frame of the clip.
			IpCamRequest camRq=(IpCamRequest)asyncResult.AsyncState;

			try
			{
				camRq.ResetWaitHandle();

				int amtRead=camRq.streamResponse.EndRead( asyncResult );
				
				if( amtRead>0 )
				{
					using( MemoryStream memStream=new MemoryStream() )
					{
						int seq=1;
						while( amtRead>0 )
						{
							if( _debugLevel>=9 )
							{
								SrvUtil.mServer.LogDebug( String.Format( "Received {0,4} bytes from camera [{1}] packet #{2}", amtRead, Name, seq++ ) );
							}
							
							memStream.Write( camRq.ReadingBuf, 0, amtRead );
							amtRead=camRq.streamResponse.Read( camRq.ReadingBuf, 0, camRq.ReadingBuf.Length );
						}
						
						memStream.Position=0;
						using( Bitmap image=new Bitmap( memStream ) )
						{
							// The recorder is created on the first frame, taking fps from the
							// first request parameter. Its creation time is stored in RqCallTicks,
							// which RecordingWorkerThread uses to end the clip.
							if( camRq.aviRecorder==null )
							{
								camRq.RqCallTicks=ApiUtil.ElapsedMilliseconds; // we use CallTicks for recording start time
								camRq.aviRecorder=new AviRecorder( camRq.FileName, (int)camRq.RqParams[0], _compressedRec, _debugLevel );
							}
							
							camRq.aviRecorder.AddFrame( image, Name );
						}
					}
				}
			}
			catch( Exception e )
			{
				camRq.RqStatus=EHttpRqStatus.FAIL;
				SrvUtil.mServer.LogException( String.Format( "Exception in DiscreteVideoCallback for [{0}] for request [{1}]", Name, camRq.CamRequestType.ToString() ), e );
			}

			// always release wait handle on exception!
			camRq.EvDoneSet();
		}

		/// <summary>
		/// Callback used to process Streaming images
		/// </summary>
		private void ContinuousVideoCallback( IAsyncResult asyncResult )
		{
			// Parses a multipart stream in stages: first locate the initial boundary and choose
			// the line delimiters, then in state 1 find the end of a part header, then in state 2
			// find the next boundary. The image bytes lie between the header end and that
			// boundary.
			IpCamRequest camRq=(IpCamRequest)asyncResult.AsyncState;

			try
			{
				camRq.ResetWaitHandle();
				
				// The buffer holds 897 KB plus one 4 KB read. Reads start at or below 897 KB and
				// take at most 4 KB each, so a read never overruns it.
				byte[] large=new byte[1024*897+4*1024];
				byte[] s1=null;
				byte[] s2=null;
				byte[] boundary;
				int szBoundary;
				int szSS1=0;
				int szSS2=0;
				int blkLen=0;
				int startCmpIdx=0;
				int largeDataLen=0;
				int blkEnd;
				int dataOffsetS1;
				int state=1;
				int dataOffsetImage=0;
				int endOfImage=0;
				int numFrames=0;

				string mimePoster=camRq.response.ContentType;
				// The boundary is the text after "boundary=" in the content type, and it is
				// matched as raw bytes in the stream.
				boundary=System.Text.Encoding.ASCII.GetBytes( mimePoster.Substring( mimePoster.IndexOf( "boundary=", 0 )+9 ) );
				szBoundary=boundary.Length;

				blkLen=camRq.streamResponse.EndRead( asyncResult );

				if( blkLen>0 )
				{
					// prepare first buffer
					Buffer.BlockCopy( camRq.ReadingBuf, 0, large, 0, blkLen );
					
					blkEnd=largeDataLen=blkLen;
					int numFPS=(int)camRq.RqParams[0];
					long period=(long)Math.Round( 1000.0/numFPS );
					long lastFrameTicks=0;
					
					int seq=1;
					while( !camRq.Stop && blkLen>0 )
					{
						if( _debugLevel>=9 )
						{
							// dbg output
							SrvUtil.mServer.LogDebug( String.Format( "Received {0,4} bytes from camera [{1}] packet #{2}", blkLen, Name, seq++ ) );
						}
						
						// Once the data passes 897 KB without a frame being completed, all
						// buffered bytes are dropped and parsing resumes from empty.
						if( blkEnd>1024*897 )
						{
							// buffer will over-run at next read: discard all bytes from the buffer
							blkEnd=largeDataLen=startCmpIdx=0;
						}

						blkLen=camRq.streamResponse.Read( large, blkEnd, 4*1024 ); // 4Kb max...
						
						blkEnd+=blkLen;
						largeDataLen+=blkLen; // Bytes read

						if( s1==null )
						{
							// aggregate small data buffers until we get boundary + JPEG Header
							startCmpIdx=SrvUtil.FindSubArray( large, boundary, startCmpIdx, largeDataLen );
							
							// When no boundary is found, only the last szBoundary-1 bytes are
							// searched again, so a boundary split across reads is still found; for
							// a 20-byte boundary, the last 19 bytes are kept.
							if( startCmpIdx==-1 )
							{
								// If we do not find the boundary the next time only the last bytes of the current one
								//have to be compared again (otherwise the speed will decrease with every new block)
								largeDataLen=szBoundary-1;
								startCmpIdx=blkEnd-largeDataLen;
								continue;
							}
							
							// Update the size of large data
							largeDataLen=blkEnd-startCmpIdx;
							// At least the byte after the boundary must be present before the
							// delimiter style can be chosen.
							if( largeDataLen<2 )
							{
								continue;
							}
							
							// The byte after the boundary decides the delimiter style for the rest
							// of the stream.
							if( large[startCmpIdx+szBoundary]==10 ) // LF only after boundary
							{
								s1=delimiter_2xCR;
								szSS1=s1.Length;
								s2=delimiter_1xCR;
								szSS2=s2.Length;
							}
							else
							{
								s1=delimiter_2xCRLF;
								szSS1=s1.Length;
								s2=delimiter_1xCRLF;
								szSS2=s2.Length;
							}
							// Skips the boundary and its line delimiter so that the header search
							// starts at the part header.
							startCmpIdx+=szBoundary+szSS2; // skip boundary/strSubStr2/deviceResp
							largeDataLen=blkEnd-startCmpIdx;
						} // state 0

						if( state==1 )
						{
							dataOffsetS1=SrvUtil.FindSubArray( large, s1, startCmpIdx, largeDataLen );
							// If the header end is missing, only its last szSS1-1 bytes are
							// rescanned after the next read.
							if( dataOffsetS1==-1 )
							{
								// The second time s1 will only compare the last s1-1 bytes
								largeDataLen=szSS1-1;
								startCmpIdx=blkEnd-largeDataLen;
							}
							else
							{
								dataOffsetImage=dataOffsetS1+szSS1;
								startCmpIdx=dataOffsetImage;
								largeDataLen=blkEnd-startCmpIdx;
								state=2;
							}
						}

						// If the part header end was found then look for the next boundary. If its not found the next time
						//only the last bytes have to be looked at again and so on...
						while( state==2 && largeDataLen>=szBoundary )
						{
							// The loop repeats, so a single read that holds several complete parts
							// yields several frames.
							endOfImage=SrvUtil.FindSubArray( large, boundary, startCmpIdx, largeDataLen );
							if( endOfImage!=-1 )
							{
								// Update the new startposition and the length of the bytes(header) we want to watch
								startCmpIdx=endOfImage;
								largeDataLen=blkEnd-startCmpIdx;
							}
							
							if( endOfImage!=-1 )
							{
								numFrames++;
								
								//Data we want is between startpos of the imagedata & the beginning of next boundary
								using( Bitmap image=(Bitmap)Bitmap.FromStream( new MemoryStream( large, dataOffsetImage, endOfImage-dataOffsetImage ) ) )
								{
									if( camRq.aviRecorder==null )
									{
										camRq.RqCallTicks=ApiUtil.ElapsedMilliseconds; // we use CallTicks for recording start time
										camRq.aviRecorder=new AviRecorder( camRq.FileName, numFPS, _compressedRec, _debugLevel );
									}
	
									// Frames are thinned to the requested rate: at 5 fps the
									// period is 200 ms, so from a camera sending 20 fps roughly
									// every fourth frame is added. lastFrameTicks starts at 0, so
									// the first decoded frame is added once the clock exceeds one
									// period.
									if( ((ApiUtil.ElapsedMilliseconds-lastFrameTicks)>=period) )
									{
										lastFrameTicks=ApiUtil.ElapsedMilliseconds;
										camRq.aviRecorder.AddFrame( image, Name );
									}
								}

								// The next header search begins just past this boundary.
								startCmpIdx=endOfImage+szBoundary;
								largeDataLen=blkEnd-startCmpIdx;
								// The unread bytes are moved to the start of the buffer, so it
								// only fills up when frames fail to complete.
								Buffer.BlockCopy( large, startCmpIdx, large, 0, largeDataLen );

								blkEnd=largeDataLen;
								startCmpIdx=0;
								state=1;
							}
							else
							{
								// When no boundary is found, the last szBoundary-1 bytes are kept
								// as the next search window.
								startCmpIdx=blkEnd-(szBoundary-1);
								largeDataLen=szBoundary-1;
							}
						}
						
						// The clip ends once at least one frame exists and the time since the
						// recorder was created exceeds the clip length. RqCallTicks has no
						// recording start time until the first frame.
						long maxMS=(long)camRq.RqParams[1];
						if( numFrames>0 && (ApiUtil.ElapsedMilliseconds-camRq.RqCallTicks)>maxMS )
						{
							// Breaking leads to the Abort below; it closes the connection because
							// a multipart stream does not end on its own.
							break;
						}
					} // while streaming
					
					// close the connection
					camRq.request.Abort();
				} // if readCount>0
			}
			catch( Exception e )
			{
				camRq.RqStatus=EHttpRqStatus.FAIL;
				SrvUtil.mServer.LogException( String.Format( "Exception in ContinuousVideoCallback for [{0}] for request [{1}]", Name, camRq.CamRequestType.ToString() ), e );
			}

			// always release wait handle on exception!
			camRq.EvDoneSet();
		}

		#endregion
	}
}
