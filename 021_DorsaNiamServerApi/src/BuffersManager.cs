/*
 * Keeps a pool of sixteen reusable StringBuilder-backed text buffers, each created up front in the
 * static constructor with a 4096-character capacity. Callers take one with GetBuffer, which can
 * seed it with a string. They build text through chained calls, read it with ToString, and return
 * the buffer with ReleaseBuffer. ReleaseBuffer empties the buffer before putting it back, so the
 * next user starts with no text but keeps the allocated capacity.
 */
using System;
using System.Text;

namespace DorsaNia.mServer.Api
{
  public static class BuffersManager
  {
    private const int DEFAULT_BUF_SIZE = 4096;
    private const int MAX_BUFFERS = 16;

    private static PoolManager _buffersPool;
    static BuffersManager()
    {
      _buffersPool = new PoolManager(MAX_BUFFERS, "BUFFERS POOL");
      for (int i = 0; i < MAX_BUFFERS; i++)
      {
        _buffersPool.Add(new PooledStrBuffer());
      }
    }

    public static IPooledBuffer GetBuffer()
    {
      IPooledBuffer result = (IPooledBuffer)_buffersPool.Checkout();
      return result;
    }

    public static IPooledBuffer GetBuffer(string s)
    {
      IPooledBuffer result = GetBuffer();
      result.Append(s);
      return result;
    }

    public static void ReleaseBuffer(IPooledBuffer buf)
    {
      // Clearing here is what lets the next caller of GetBuffer start from an empty buffer.
      buf.Length = 0;
      _buffersPool.Checkin(buf);
    }

    private class PooledStrBuffer : IPooledBuffer
    {
      private StringBuilder _sb;

      public int Length
      {
        set
        {
          // Negative lengths are ignored rather than passed on to StringBuilder.
          if (value >= 0)
          {
            _sb.Length = value;
          }
        }
        get
        {
          return _sb.Length;
        }
      }

      internal PooledStrBuffer()
      {
        _sb = new StringBuilder(DEFAULT_BUF_SIZE);
        _sb.EnsureCapacity(DEFAULT_BUF_SIZE);
      }

      /// <summary>
      /// Each mutator returns the same buffer, so calls chain, as in
      /// GetBuffer().Append("a").Append('b').
      /// </summary>
      public IPooledBuffer Append(string s)
      {
        _sb.Append(s);
        return this;
      }
      public IPooledBuffer Append(char c)
      {
        _sb.Append(c);
        return this;
      }

      public IPooledBuffer AppendFormat(string s, params object[] prms)
      {
        _sb.AppendFormat(s, prms);
        return this;
      }

      public IPooledBuffer Remove(int startIndex, int length)
      {
        _sb.Remove(startIndex, length);
        return this;
      }

      public IPooledBuffer Insert(int index, string value)
      {
        _sb.Insert(index, value);
        return this;
      }

      public IPooledBuffer Replace(string s1, string s2)
      {
        _sb.Replace(s1, s2);
        return this;
      }

      public IPooledBuffer Replace(char c1, char c2)
      {
        _sb.Replace(c1, c2);
        return this;
      }

      public override string ToString()
      {
        return _sb.ToString();
      }

      /// <summary>
      /// After Dispose the builder is null, so any later call on this buffer, including its
      /// release, would fail.
      /// </summary>
      public void Dispose()
      {
        _sb = null;
        GC.SuppressFinalize(this);
      }

      public void Clear()
      {
        if (_sb.Length > 0)
        {
          _sb.Remove(0, _sb.Length);
        }
      }

    } // private class PooledStrBuffer
  } // static class BuffersManager
}
