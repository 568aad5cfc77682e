using System;
using System.Collections.Generic;

namespace DorsaNia.mServer.Api
{
  #region PoolManager class

  /// <summary>
  /// Manages a pool of IDisposable objects that can be checked in and out.  This class has public visibility simply so that other mServer code can reside in separate assemblies. 
  /// However, this is really a private class intended to be used only by the mServer Framework and not by anything outside of the mServer Framework.
  /// Behind the scenes, this class will keep track of which objects are checked in or are checked out as well as what the maximum wait time has been. 
  /// This can enable debugging tools, for example, to indicate how many objects are "idle" and/or wasting processor resources and what the maximum wait time is for the system to get connections.  
  /// </summary>
  public sealed class PoolManager : IDisposable
  {
    /// <summary>
    /// Guards the round-robin cursor, the checkout counters and the status changes made during a
    /// scan, so two callers scanning at once cannot take the same object.
    /// </summary>
    private object _syncLock = new object();

    #region private variables

    /// <summary>
    /// Name of the pool, used when logging statistics
    /// </summary>
    private string _poolName = null;

    /// <summary>
    /// Used to keep track of the number of objects that have been checked out
    /// </summary>
    private int _totOut = 0;

    /// <summary>
    /// Maximum number of objects that have been checked out simultaneously
    /// </summary>
    private int _maxOut = 0;

    /// <summary>
    /// Maximum time in milliseconds a caller has had to wait for an object to become available.
    /// </summary>
    private int _maxWaitTime = 0;

    /// <summary>
    /// Current object in our pool that is being used.
    /// </summary>
    private int m_current = 0;

    /// <summary>
    /// IDisposable objects that we pool together.
    /// </summary>
    private List<PooledObject> m_pooledobjs;

    /// <summary>
    /// Constructor to the PoolManager that takes a fixed number of IDisposable objects which are the objects we pool together.
    /// </summary>
    /// <param name="size">Initial capacity of the pool, i.e. how many IDisposable objects are expected to be added to it. Must be greater than zero.</param>
    /// <param name="poolName">Name of the pool used to log information to the log for tracking statistical information about checkout time and the maximum number of objects that have been checked out simultaneously</param>
    public PoolManager(int size, string poolName)
    {
      // Zero or negative sizes are rejected here. The size only sets the list's initial capacity,
      // so Add can still grow the pool past it.
      if (size <= 0)
      {
        throw new ArgumentOutOfRangeException("Pool size must be > 0.");
      }
      m_pooledobjs = new List<PooledObject>(size);
      _poolName = poolName;

      if (SrvUtil.mServer.DebugLevel >= 10)
      {
        SrvUtil.mServer.LogDebug("Created pool: " + poolName);
      }
    }

    #endregion private variables

    /// <summary>
    /// Add an IDisposable object to our list of pooled objects.  If there are already IDisposable objects in our pool, we add another one to the list.  This does NOT put
    /// an IDisposable object back into our pool after it has been checked in previously.
    /// </summary>
    /// <param name="obj">The IDisposable object to add to our current pool</param>
    public void Add(IDisposable obj)
    {
      // A null entry would later be handed out by Checkout and fail in Dispose, so it is refused
      // up front.
      if (obj == null)
      {
        throw new ArgumentNullException("Can't add a null object to the pool");
      }

      m_pooledobjs.Add(new PooledObject(obj));
    }

    /// <summary>
    /// Check out the next available IDisposable object from our pool.
    /// If an object is not currently available, this method will sleep for 100 milliseconds and then try again to get the next available IDisposable object.  
    /// Each time it tries to get an object, it will look through the entire pool up to 10 times, each time sleeping 100 milliseconds. 
    /// After 10 iterations, an ApplicationException will be thrown saying that all connections have been checked out. This would typically not happen unless a bug in the program didn't
    /// check an IDisposable back into its pool or the pool was allocated to have fewer available IDisposable objects than needed (i.e., smaller than it should be). 
    /// </summary>    
    /// <returns>An IDisposable object from our pool.  If there is not an object available within our 1 second of trying, an ApplicationException will be thrown.</returns>
    public object Checkout()
    {
      PooledObject item;
      // Loop a maximum of 10 times
      int loop = 10;
      // Keep track of the total amount of wait time
      int WaitTime = 0;
      // Ten passes with a 100 ms sleep after each failed pass, so a caller waits about 1000 ms
      // before the exception. An empty pool never enters the inner scan, so it also ends in the
      // exception without any division by zero.
      while (loop-- > 0)             // let it fail if can get nothing
      {
        // iterate over all objects
        int idx = m_pooledobjs.Count;
        lock (_syncLock)
        {
          // Each pass looks at every object once, starting just after the last one handed out.
          // Objects are reused in rotation rather than always handing out the first free one.
          while (idx-- > 0)
          {
            item = m_pooledobjs[m_current % m_pooledobjs.Count];   // round robin
            m_current = (m_current + 1) % m_pooledobjs.Count;              // round robin
            if (item.Status == PooledObjStat.CHECKED_IN)
            {
                item.Checkout();
                // _totOut counts objects currently out. _maxOut only ever grows and records the
                // peak. A peak of 1 is not logged.
                if (++_totOut > _maxOut)
                {
                    _maxOut = _totOut;
                    // Indicate we have a new maximum value
                    if ((_maxOut > 1) && (SrvUtil.mServer.DebugLevel >= 10))
                    {
                        SrvUtil.mServer.LogDebug(String.Format("Maximum simultaneously checked out objects for \"{0}\" were {1}", _poolName, _maxOut));
                    }
                }
                return item.Obj;
            }
          }
        }
        // Sleep 100ms. Wait for change. Maximum of 10 iterations so wait about 1 second
        System.Threading.Thread.Sleep(100);
        // Only the sleeps are counted, not the time spent scanning, so the recorded maximum is a
        // multiple of 100 ms and at most 1000.
        WaitTime += 100;
        if (WaitTime > _maxWaitTime)
        {
            _maxWaitTime = WaitTime;
            // Indicate we have a new maximum value
            if ((_maxWaitTime > 0) && (SrvUtil.mServer.DebugLevel >= 10))
            {
                SrvUtil.mServer.LogDebug(String.Format("Maximum wait time to check out objects for \"{0}\" was {1}", _poolName, _maxWaitTime));
            }
        }
      }
      throw new ApplicationException("All objects are checked-out for pool: " + _poolName);
    }

    /// <summary>
    /// Checkin a previously checked out IDisposable object back into our pool
    /// </summary>
    /// <param name="item">IDisposable object that we are done using and want to put back into our pool</param>
    public void Checkin(IDisposable item)
    {
      // Checking in null does nothing rather than throwing.
      if (item == null)
      {
        return;
      }
      //check to see its in THIS pool
      foreach (PooledObject obj in m_pooledobjs)
      {
        // Compared as object references, so an overridden Equals or == on the pooled type cannot
        // match a different instance.
        if (((object)item) == ((object)obj.Obj))
        {
          // Obj is part of the pool
          obj.Checkin();
          System.Threading.Interlocked.Decrement(ref _totOut);
          return;
        }
      }
      // Didn't find it. Throw an exception
      throw new ArgumentException("The object is not part of this pool");
    }

    /// <summary>
    /// Dispose of all the IDisposable objects that we are pooling together
    /// </summary>
    public void Dispose()
    {
      if (SrvUtil.mServer.DebugLevel >= 10)
      {
        SrvUtil.mServer.LogDebug(String.Format("Maximum simultaneously checked out objects for \"{0}\" were {1}, and maximum wait time for checkout was {2} ms.", _poolName, _maxOut, _maxWaitTime));
      }
      // Every pooled object is disposed, including ones callers still hold; those are first marked
      // checked in. After Clear the pool is empty, so a later Checkout throws after about a
      // second.
      foreach (PooledObject obj in m_pooledobjs)
      {
        if (obj.Status == PooledObjStat.CHECKED_OUT)
        {
          obj.Checkin();
        }
        obj.Obj.Dispose();
      }
      m_pooledobjs.Clear();
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Used to cache an IDisposable object along with its state (i.e., whether it has been checked out). The developer using our pool will see only IDisposable objects and will not have knowledge of status when checking in or checking out.
  /// </summary>
  internal class PooledObject
  {
    #region private variables

    /// <summary>
    ///  Allocates storage for the status of the IDisposable objects tracked by the pool
    /// </summary>
    private PooledObjStat m_stat;

    /// <summary>
    /// Allocates storage for an IDisposable object that is in the pool
    /// </summary>
    private IDisposable m_obj;

    #endregion private variables

    /// <summary>
    /// Return the status of whether this object is cached and checked out
    /// </summary>
    public PooledObjStat Status
    {
      get
      {
        return m_stat;
      }
    }

    /// <summary>
    /// Return the IDisposable pooled object
    /// </summary>
    public IDisposable Obj
    {
      get
      {
        return m_obj;
      }
    }

    /// <summary>
    /// Constructor to create a pooled object from a given IDisposable object and mark its status as not checked out.
    /// </summary>
    /// <param name="obj">IDisposable object that we are checking in</param>
    public PooledObject(IDisposable obj)
    {
      // New entries start checked in, so an object passed to Add is available to Checkout at once.
      m_stat = PooledObjStat.CHECKED_IN;
      m_obj = obj;
    }

    /// <summary>
    /// Check the status of a pooled object in or back into our pool
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]    
    public virtual void Checkin()
    {
      // Synchronized locks on this PooledObject instance, so status writes are serialized per
      // object, not across the whole pool.
      m_stat = PooledObjStat.CHECKED_IN;
    }

    /// <summary>
    /// Check the status of a pooled object out by setting its status to checked out
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]    
    public virtual void Checkout()
    {
      m_stat = PooledObjStat.CHECKED_OUT;
    }
  }

#endregion PoolManager class
}
