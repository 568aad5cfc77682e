using System.Threading;
using System;

namespace DorsaNia.mServer.Api {
  #region WorkerThread class

  /// <summary>
  /// Base class for a background worker thread; subclasses implement Run() to do the work.
  /// </summary>
  public abstract class WorkerThread : IDisposable {
    #region Constructors

    /// <summary>
    /// Run does not start here. It starts only when Start is called, and a thread can be started
    /// only once.
    /// </summary>
    public WorkerThread() {
      _endLoop = false; // Flag to indicate if the thread should be shut down.
      _threadObj = null; // Reference to the thread which we create in here
      _endLoopMutex = new Mutex(); // Create a mutex to use to signal when to shut down the thread

      // The thread handle is a ManualResetEvent, which basically means that we can "signal" a thread can enter - and since it is manual, it will allow all the threads trying to do Handle.WaitOne() to enter because we set the EventWaitHandle (which is our thread handle)
      _threadHandle = new ManualResetEvent(false);

      // At this point, we create our thread but don't start it yet so the caller can set parameters.  The thread runs the overriden Run() that the subclass implements.
      _threadObj = new Thread(new ThreadStart(this.Run));
      _threadObj.Name = "Worker Thread";
      _threadObj.IsBackground = true;  // As a background thread, this thread will not keep our application from terminating
    }

    #endregion

    /// <summary>
    /// Implemented by subclasses of this abstract class
    /// </summary>
    protected abstract void Run();

    public int ManagedThreadId {
      get {
        return _threadObj.ManagedThreadId;
      }
    }

    public override int GetHashCode() {
      return _threadObj.GetHashCode();
    }

    public override bool Equals(object obj) {
      if (obj is WorkerThread) {
        return _threadObj.Equals(((WorkerThread)obj)._threadObj);
      }
      return _threadObj.Equals(obj);
    }

    /// <summary>
    /// Access the underlying Thread object
    /// </summary>
    public Thread Thread {
      get {
        return _threadObj;
      }
    }

    /// <summary>
    /// Whether the thread has been asked to end its loop; accessed in a thread safe manner.
    /// </summary>
    protected bool EndLoop {
      // The mutex is taken and released within the same call, because a Mutex must be released by
      // the thread that acquired it.
      get {
        bool retVal = false; // Return the value of the endloop mutex

        _endLoopMutex.WaitOne(); // Get the mutex lock
        retVal = _endLoop; // Copy the endloop to a local variable so we can release the mutex lock
        _endLoopMutex.ReleaseMutex(); // Release the mutex

        return retVal;
      }

      set {
        _endLoopMutex.WaitOne(); // Getting mutex lock
        _endLoop = value; // Before setting our internal endloop value
        _endLoopMutex.ReleaseMutex(); // Release the mutex
      }
    }

    private ManualResetEvent _threadHandle;  // Handle to this thread so we can wait on another thread to finish while not blocking
    private Thread _threadObj;  // Reference to the thread so the external callers can control it; e.g., start it and kill it
    private bool _endLoop; // Mutex flag to indicate when to shut down our thread in a thread safe manner

    // Mutex we will use to make sure the Kill can happen in a thread safe manner
    private Mutex _endLoopMutex;

    public EventWaitHandle Handle {
      get {
        return _threadHandle;
      }
    }

    /// <summary>
    /// Starts the worker thread.
    /// </summary>
    public void Start() {
      _threadObj.Start();
    }


    /// <summary>
    /// So we can use it in using blocks
    /// </summary>
    public void Dispose() {
      this.Kill();
    }

    /// <summary>
    /// Called right before killing the worker thread
    /// </summary>
    protected virtual void BeforeKill() { }

    /// <summary>
    /// Called right after killing the worker thread
    /// </summary>
    protected virtual void AfterKill() { }

    /// <summary>
    /// Stops the worker thread.
    /// </summary>
    public void Kill() {
      // Killing a thread that is no longer alive returns at once, without calling BeforeKill or
      // AfterKill.
      if (!_threadObj.IsAlive || !this.IsAlive) {
        return;
      }

      BeforeKill();

      // Run must poll EndLoop and return once it is true. Join waits with no timeout, so otherwise
      // Kill blocks forever.
      this.EndLoop = true; // Tell our thread to shutdown itself next chance it gets
      this.Join(); // Wait for the thread to finish

      // After this, EndLoop and Handle refer to closed handles and must not be used. AfterKill
      // runs only after the thread has ended.
      _endLoopMutex.Close();
      _threadHandle.Close();

      AfterKill();
    }

    /// <summary>
    /// Wait till this thread terminates; similar to calling the Thread.Join
    /// function.  Until the thread ends, the calling thread will wait!
    /// </summary>
    public void Join() {
      // TimeSpan.FromMilliseconds(-1) is -1 ms, which Thread.Join treats as an infinite wait.
      Join(-1); // -1 to indicate infinite
    }

    /// <summary>
    /// Wait till a given timeout expires or the thread terminates; similar to calling
    /// the Thread.Join function.
    /// </summary>
    /// <param name="millisecondsTimeout">The number of milliseconds to wait.
    /// Specify Timeout.Infinite to wait indefinitely.</param>
    /// <returns>True if the thread terminated.  False if the wait for termination
    /// timed out.</returns>
    public bool Join(int millisecondsTimeout) {
      TimeSpan span = TimeSpan.FromMilliseconds(millisecondsTimeout);
      return Join(span);
    }

    /// <summary>
    /// Wait till a given timeout expires or the thread terminates; similar to calling
    /// the Thread.Join function.
    /// </summary>
    /// <param name="timeout">The amount of time to wait.</param>
    /// <returns>True if the thread is terminated.  False if the wait for termination
    /// timed out.</returns>
    public bool Join(TimeSpan timeout) {
      // Returns true without waiting once the thread is no longer alive.
      if (!this.IsAlive) {
        return true;
      }

      return _threadObj.Join(timeout);
    }

    /// <summary>
    /// Sets or returns the thread name
    /// </summary>
    public string Name {
      get {
        return _threadObj.Name;
      }

      set {
        _threadObj.Name = value;
      }
    }

    /// <summary>
    /// Fetches the liveness status of the thread.  Waits while the thread's liveness
    /// matches the signaled state of the thread handle, then returns whether the
    /// thread is alive.
    /// </summary>
    public bool IsAlive {
      get {
        bool signaled = _threadHandle.WaitOne(TimeSpan.Zero, true);
        while (signaled && _threadObj.IsAlive) {
          System.Threading.Thread.Sleep(0);
        }
        return _threadObj.IsAlive;
      }
    }
  }
  #endregion WorkerThread class
}
