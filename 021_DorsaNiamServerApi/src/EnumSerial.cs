using DorsaNia.mHome.Api;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace DorsaNia.mServer.Api
{
  class EnumSerial
  {
    private const long MAX_REFRESH = 30000L;   // Re-enumerate and cache the results every 30 seconds or so
    private static long _lastPrepared;         // timestamp when the list of serial ports is made
    private static string[] _enumDevices;

    public static string[] DeviceList
    {
      get
      {
        try
        {
          // The port list is cached and rebuilt only when missing or older than MAX_REFRESH
          // milliseconds.
          if (_enumDevices == null ||
              ApiUtil.ElapsedMilliseconds - _lastPrepared > MAX_REFRESH)
          {
            EnumeratePorts();                   // re-enumerate
            _lastPrepared = ApiUtil.ElapsedMilliseconds;
          }
          return _enumDevices;
        }
        catch { }
        // On any error an empty array is returned, never null.
        return new string[0];
      }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private static void EnumeratePorts()
    {
      _enumDevices = SerialPort.GetPortNames();
    }
  }
}
