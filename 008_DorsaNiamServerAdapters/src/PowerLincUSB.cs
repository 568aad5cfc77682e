using System;
using System.Collections.Generic;
using System.Threading;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// PowerLinc USB interface (1132 X10, 2414U INSTEON) reached as a HID device through Win32Lib.
    /// Each write is one output report (report id 0, then the bytes); each input report, report id
    /// first, is handed on through OnPacketReceived.
    /// </summary>
    internal class PowerLincUSB : IPlxDeviceDriver
    {
        internal enum EInsteonProductID : short
        {
            USB_1132 = 0x0001,
            USB_2414 = 0x0004
        }

        private const int VENDOR_ID = 0x10BF;
        /// <summary>
        /// One report-id byte plus eight payload bytes; e.g. three bytes to send become [0, b0, b1,
        /// b2, 0, 0, 0, 0, 0].
        /// </summary>
        private const int REPORT_LEN = 9;

        private EInsteonProductID _productId;
        private int _debugLevel;
        private int _hDevice = Win32Lib.INVALID_HANDLE_VALUE;
        private Thread _reader;
        private bool _isPLM;

        public event PacketReceivedDelegate OnPacketReceived;

        public PowerLincUSB(AbstractAdapterDriver manager, EInsteonProductID productId)
            : this(productId, manager.DebugLevel)
        {
        }

        public PowerLincUSB(EInsteonProductID productId, int debugLevel)
        {
            _productId = productId;
            _debugLevel = debugLevel;
        }

        public bool IsPLM
        {
            get { return _isPLM; }
            set { _isPLM = value; }
        }

        public bool IsConnected
        {
            get { return _hDevice != Win32Lib.INVALID_HANDLE_VALUE; }
        }

        public EPortStatus PortStatus()
        {
            return PortStatus(null);
        }

        public EPortStatus PortStatus(string port)
        {
            return (IsConnected || FindDevicePath() != null) ? EPortStatus.Available : EPortStatus.Absent;
        }

        public bool Connect()
        {
            return Connect(null);
        }

        public bool Connect(string port)
        {
            // An open handle means a reader is already running, so no second handle or thread is
            // made.
            if (IsConnected) return true;

            string path = FindDevicePath();
            if (path == null)
            {
                SrvUtil.mServer.LogError(string.Format("PowerLinc USB {0} not found.", _productId));
                return false;
            }

            Win32Lib.SECURITY_ATTRIBUTES sa = new Win32Lib.SECURITY_ATTRIBUTES();
            _hDevice = Win32Lib.CreateFile(path, Win32Lib.GENERIC_READ | Win32Lib.GENERIC_WRITE,
                Win32Lib.FILE_SHARE_READ | Win32Lib.FILE_SHARE_WRITE, ref sa, Win32Lib.OPEN_EXISTING, 0, 0);
            // Checks the handle that CreateFile just returned.
            if (!IsConnected) return false;

            _reader = new Thread(new ThreadStart(ReadReports));
            // A background reader does not keep the process alive on exit.
            _reader.IsBackground = true;
            _reader.Start();
            return true;
        }

        public void Disconnect()
        {
            // Both the reader thread and callers may disconnect; the exchange hands the live
            // handle to only one of them, so it is closed once.
            int h = Interlocked.Exchange(ref _hDevice, Win32Lib.INVALID_HANDLE_VALUE);
            if (h != Win32Lib.INVALID_HANDLE_VALUE)
            {
                Win32Lib.CancelIo(h);
                Win32Lib.CloseHandle(h);
            }
        }

        public bool Write(byte[] bytes2Write)
        {
            if (!IsConnected) return false;

            byte[] report = new byte[REPORT_LEN];
            // Input past eight bytes is dropped and shorter input is zero-padded. A null array
            // throws.
            Buffer.BlockCopy(bytes2Write, 0, report, 1, Math.Min(bytes2Write.Length, REPORT_LEN - 1));
            int written;
            bool ok = Win32Lib.WriteFile(_hDevice, ref report[0], report.Length, out written, IntPtr.Zero) != 0;
            if (_debugLevel >= 9)
                SrvUtil.mServer.LogDebug("PowerLinc USB sent: " + SrvUtil.ConvertByteArrayToString(report));
            return ok;
        }

        public void Dispose()
        {
            Disconnect();
        }

        private void ReadReports()
        {
            Win32Lib.OVERLAPPED ov = new Win32Lib.OVERLAPPED();
            // Ends once Disconnect has swapped the handle out.
            while (IsConnected)
            {
                byte[] report = new byte[REPORT_LEN];
                int read;
                // A failed read or an empty one is taken as the device gone, and the reader
                // disconnects itself.
                if (Win32Lib.ReadFile(_hDevice, ref report[0], report.Length, out read, ref ov) == 0 || read == 0)
                {
                    Disconnect();
                    break;
                }
                // A fresh array per report, so a handler may keep it; handlers run on the reader
                // thread.
                if (OnPacketReceived != null) OnPacketReceived(report);
            }
        }

        /// <summary>
        /// the HID path of the first PowerLinc of this product, or null (also where there is no HID library)
        /// </summary>
        private string FindDevicePath()
        {
            try
            {
                Guid hidGuid;
                Win32Lib.HidD_GetHidGuid(out hidGuid);
                List<string> paths = new List<string>();
                Win32Lib.FindDevicesFromGuid(hidGuid, paths);

                foreach (string path in paths)
                {
                    Win32Lib.SECURITY_ATTRIBUTES sa = new Win32Lib.SECURITY_ATTRIBUTES();
                    // Zero access only queries the device, so attributes can be read without
                    // opening it for I/O.
                    int h = Win32Lib.CreateFile(path, 0, Win32Lib.FILE_SHARE_READ | Win32Lib.FILE_SHARE_WRITE, ref sa, Win32Lib.OPEN_EXISTING, 0, 0);
                    if (h == Win32Lib.INVALID_HANDLE_VALUE) continue;

                    Win32Lib.HIDD_ATTRIBUTES attr = new Win32Lib.HIDD_ATTRIBUTES();
                    // HidD_GetAttributes needs Size set to the structure size first.
                    attr.Size = System.Runtime.InteropServices.Marshal.SizeOf(attr);
                    bool match = Win32Lib.HidD_GetAttributes(h, ref attr) != 0 &&
                        attr.VendorID == VENDOR_ID && attr.ProductID == (short)_productId;
                    // Closed before returning, whether it matched or not.
                    Win32Lib.CloseHandle(h);
                    if (match) return path;
                }
            }
            catch (Exception ex)
            {
                // Any failure yields null; the message shows only at debug level 2 and up.
                if (_debugLevel >= 2)
                    SrvUtil.mServer.LogDebug("PowerLinc USB: no HID access here - " + ex.Message);
            }
            return null;
        }
    }
}
