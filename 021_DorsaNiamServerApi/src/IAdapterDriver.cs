using System;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
   public delegate void AsynchMsgDelegate(byte[] data);

   /// <summary>
   /// Each member is a distinct bit, so types can be OR'ed into a filter mask. FAIL is bit 15
   /// (32768).
   /// </summary>
   [Flags]
   public enum ELogMsgType
   {   //uses bitwise representation
      ALL = 32830,   //sums below for easy filtering
      DEBUG = 1,
      INFO = 2,
      MACRO = 4,
      WARN = 8,
      ERROR = 16,
      XEPTION = 32,
      LogToConsole = 64,
      FAIL = 32768,
   }

   public enum EAdapterState
   {
      NotInitialized = 0,
      Initializing = 1,
      Initialized = 2,
      ShuttingDown = 3,
      ShutDown = 4,
      // the adapter's port or host is absent or failed; the server runs on without it
      Offline = 5,
   }

   public enum EConditionBaseClass
   {
      TIME_BASED = 0,
      DEVICE_BASED = 1,
      EXTERNAL_BASED = 2,
   }

   public enum EPortStatus
   {
      /// <summary>
      /// The values are explicit, so reordering members does not change them. Absent is -1, below
      /// Unavailable (0) and Available (1).
      /// </summary>
      Absent = -1,
      Unavailable = 0,
      Available = 1,
   }

   // These methods are only used in this mServer framework and not available to the end user control plugin.
   internal interface IAdapterDriver : IPlugin, IWithVersion
   {
      string BaseName { get; }
      string Protocol { get; }
      string[] SupportedProtocols { get; }

      EAdapterState State { get; }

      string Port { get; set; }
      string PortsList { get; }
      bool IsLoaded { get; }

      int DebugLevel { get; }

      void MidnightEvent ();
      void HourlyEvent();

      AbstractDevice CreateDeviceForModule (IKnownModule devModule);
      void DeviceAdded (AbstractDevice devrec);
      void DeviceRemoved (AbstractDevice devrec);

      void InitDevice (AbstractDevice devrec);
      void QueryDevice (AbstractDevice devrec);

      bool SendCommand(AbstractDevice devrec, string command, int repeatCount );

      string MaskedLogCommand(string command);
   }

}
