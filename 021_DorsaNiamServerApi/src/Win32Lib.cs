/*
 * Declares P/Invoke signatures into hid.dll, kernel32.dll, user32.dll, setupapi.dll and
 * advapi32.dll, plus the constants and struct layouts those calls exchange, so USB HID drivers and
 * the service host can talk to Windows directly. Two helpers build on the declarations.
 * RegisterForDeviceNotifications marshals a device-interface filter into unmanaged memory and
 * registers a window or service handle for plug-and-play events. FindDevicesFromGuid walks a
 * SetupDi device information set and collects the device path names that CreateFile can open. The
 * handles returned by CreateFile are what the HidD_ and ReadFile/WriteFile calls take; many are
 * declared as int here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace DorsaNia.mServer.Api
{
    /// <summary>
    /// A library of low level Windows API calls in .NET. Many of these calls are used to implement USB support in our USB drivers.
    /// </summary>
    public sealed class Win32Lib
    {
        /// <summary>
        /// HidDeviceObject is the file handle obtained from CreateFile on a device path; flushing
        /// discards input reports already buffered for that handle.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_FlushQueue")]
        public static extern bool HidD_FlushQueue(int HidDeviceObject);
                
        /// <summary>
        /// Releases the buffer returned by HidD_GetPreparsedData; each successful GetPreparsedData
        /// call needs a matching free, or the native buffer stays allocated.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData")]
        public static extern bool HidD_FreePreparsedData(ref System.IntPtr PreparsedData);
                
        /// <summary>
        /// The Size field of Attributes is the structure size in bytes and is set by the caller
        /// before the call; a zero return means the attributes could not be read.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes")]
        public static extern int HidD_GetAttributes(int HidDeviceObject, ref HIDD_ATTRIBUTES Attributes);
                
        /// <summary>
        /// Callers pass ref buffer[0], so the native side receives the address of the array's first
        /// byte and reads or writes ReportBufferLength bytes from there; the first byte is the
        /// report ID.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_GetFeature")]
        public static extern bool HidD_GetFeature(int HidDeviceObject, ref byte lpReportBuffer,
                        int ReportBufferLength);
                
        [DllImport("hid.dll", EntryPoint = "HidD_GetInputReport")]
        public static extern bool HidD_GetInputReport(int HidDeviceObject, ref byte lpReportBuffer,
                        int ReportBufferLength);
                
        /// <summary>
        /// Fills HidGuid with the device interface class GUID for HID devices, the GUID that
        /// FindDevicesFromGuid and RegisterForDeviceNotifications take.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
        public static extern void HidD_GetHidGuid(out Guid HidGuid);
                
        [DllImport("hid.dll", EntryPoint = "HidD_GetNumInputBuffers")]
        public static extern bool HidD_GetNumInputBuffers(int HidDeviceObject, ref int NumberBuffers);
                
        /// <summary>
        /// Returns an opaque pointer that HidP_GetCaps and HidP_GetValueCaps read; it must later go
        /// to HidD_FreePreparsedData.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData")]
        public static extern int HidD_GetPreparsedData(int HidDeviceObject, ref System.IntPtr PreparsedData);
                
        [DllImport("hid.dll", EntryPoint = "HidD_SetFeature")]
        public static extern bool HidD_SetFeature(int HidDeviceObject, ref byte lpReportBuffer,
                    int ReportBufferLength);
                
        [DllImport("hid.dll", EntryPoint = "HidD_SetNumInputBuffers")]
        public static extern bool HidD_SetNumInputBuffers(int HidDeviceObject, int NumberBuffers);
                
        [DllImport("hid.dll", EntryPoint = "HidD_SetOutputReport")]
        public static extern bool HidD_SetOutputReport(int HidDeviceObject, ref byte lpReportBuffer,
                    int ReportBufferLength);
                
        /// <summary>
        /// Fills Capabilities from the preparsed data; InputReportByteLength and
        /// OutputReportByteLength give the buffer sizes the report read and write calls need.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidP_GetCaps")]
        public static extern int HidP_GetCaps(System.IntPtr PreparsedData, ref HIDP_CAPS Capabilities);
                
        /// <summary>
        /// ReportType takes a HIDP_REPORT_TYPE value as a short; ValueCapsLength goes in as the
        /// array capacity and comes back as the number of entries written starting at ref
        /// ValueCaps.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidP_GetValueCaps")]
        public static extern int HidP_GetValueCaps(short ReportType, ref byte ValueCaps, ref short ValueCapsLength,
                    System.IntPtr PreparsedData);
        
        /// <summary>
        /// Cancels overlapped reads or writes still pending on the handle that were issued by the
        /// calling thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        public static extern int CancelIo(int hFile);
                
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int CloseHandle(int hObject);
                
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ResetEvent(int hEvent);
                
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetEvent(int hEvent);
                
        /// <summary>
        /// bManualReset and bInitialState are Win32 BOOLs passed as int, so 0 means false and any
        /// non-zero value true; a zero return means the event was not created.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern int CreateEvent(ref SECURITY_ATTRIBUTES SecurityAttributes, int bManualReset,
                    int bInitialState, string lpName);
        
        /// <summary>
        /// Bound to the ANSI entry point, so lpFileName is marshaled as ANSI text; the return is
        /// INVALID_HANDLE_VALUE (-1) on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileA", SetLastError = true)]
        public static extern int CreateFile(string lpFileName, int dwDesiredAccess,
                    int dwShareMode, ref SECURITY_ATTRIBUTES lpSecurityAttributes, int dwCreationDisposition,
                    int dwFlagsAndAttributes, int hTemplateFile);
                
        /// <summary>
        /// With bWait true the call blocks until the overlapped operation ends; with false it
        /// returns at once and reports whether the operation has finished.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetOverlappedResult(int hFile, ref OVERLAPPED lpOverLapped,
                    ref int lpNumberOfBytesTransferred, bool bWait);
                
        /// <summary>
        /// Returns WAIT_OBJECT_0 when the handle became signaled and WAIT_TIMEOUT when
        /// dwMilliseconds passed first.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int WaitForSingleObject(int hHandle, int dwMilliseconds);
                                        
        /// <summary>
        /// With an OVERLAPPED that carries an event, a zero return with last error ERROR_IO_PENDING
        /// means the read is still in progress, not that it failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ReadFile(int hFile, ref byte lpBuffer, int NumberOfBytesToRead,
                out int pNumberOfBytesRead, ref OVERLAPPED Overlapped);
                
        /// <summary>
        /// Takes the OVERLAPPED as a raw pointer, so passing IntPtr.Zero makes the write
        /// synchronous.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int WriteFile(int hFile, ref byte lpBuffer, int nNumberOfBytesToWrite,
                    out int lpNumberOfBytesWritten, System.IntPtr lpOverlapped);
                
        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        public static extern int SendMessage(System.IntPtr hwnd, int wMsg, int wParam, int lParam);
        
        /// <summary>
        /// The returned handle must be passed to UnregisterDeviceNotification when notifications
        /// are no longer wanted.
        /// </summary>
        [DllImport("user32.dll", SetLastError=true)]
        public static extern System.IntPtr RegisterDeviceNotification(IntPtr hRecipient,
                                 IntPtr NotificationFilter, int Flags);
        [DllImport("user32.dll", SetLastError=true)]
        public static extern bool UnregisterDeviceNotification(IntPtr Handle);
                        
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern Int32 SetupDiCreateDeviceInfoList(ref Guid ClassGuid,
                    int hwndParent);
        
        /// <summary>
        /// Frees a device information set such as the one returned by SetupDiGetClassDevs;
        /// FindDevicesFromGuid calls it once its enumeration loop ends.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError=true)]
        public static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        
        /// <summary>
        /// Passing 0 for DeviceInfoData means no device filter; MemberIndex counts up from 0 and a
        /// zero return means no interface exists at that index.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int SetupDiEnumDeviceInterfaces(System.IntPtr DeviceInfoSet,
                    int DeviceInfoData, ref Guid InterfaceClassGuid, int MemberIndex,
                    ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);
        
        /// <summary>
        /// Flags select which devices enter the set; FindDevicesFromGuid passes DIGCF_PRESENT |
        /// DIGCF_INTERFACEDEVICE, that is 2 | 16 = 18.
        /// </summary>
        [DllImport("setupapi.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern System.IntPtr SetupDiGetClassDevs(ref System.Guid ClassGuid, string Enumerator,
                    int hwndParent, int Flags);
                
        /// <summary>
        /// Used twice: with a null buffer and size 0 it only reports RequiredSize, then again with
        /// a buffer of that size to receive cbSize followed by the device path.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SetupDiGetDeviceInterfaceDetail(System.IntPtr DeviceInfoSet,
                    ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, System.IntPtr DeviceInterfaceDetailData,
                    int DeviceInterfaceDetailDataSize, ref int RequiredSize, System.IntPtr DeviceInfoData);
        
        /// <summary>
        /// The callback delegate is handed to native code, so it must stay referenced for as long
        /// as the service runs; the garbage collector does not see the native copy.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern System.IntPtr RegisterServiceCtrlHandlerEx(string serviceName,Delegate callback, System.IntPtr userData);
                
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern System.IntPtr RegisterServiceCtrlHandler(string serviceName, Delegate callback);
        
        /// <summary>
        /// Opens the handle for overlapped I/O, which ReadFile with an OVERLAPPED and
        /// GetOverlappedResult need.
        /// </summary>
        public const int FILE_FLAG_OVERLAPPED = 0x40000000;
        public const short FILE_SHARE_READ = 0x1;
        public const short FILE_SHARE_WRITE = 0x2;
        /// <summary>
        /// 0x80000000 does not fit in a positive int, so unchecked keeps the same bit pattern as
        /// int.MinValue.
        /// </summary>
        public const int GENERIC_READ = unchecked((int)0x80000000);
        public const int GENERIC_WRITE = unchecked((int)0x40000000);
        /// <summary>
        /// Also stored into the out handle by RegisterForDeviceNotifications on failure.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = (-1);
        public const short OPEN_EXISTING = 3;
        public const int WAIT_TIMEOUT = 0x102;
        public const int WAIT_IO_COMPLETION = 0x000000C0;
        public const short WAIT_OBJECT_0 = 0;
        public const int WM_VSCROLL = 0x0115;
        public const int SB_BOTTOM = 7;
        /// <summary>
        /// wParam values of WM_DEVICECHANGE; the lParam then points to a DEV_BROADCAST_HDR whose
        /// dbch_devicetype tells which structure follows.
        /// </summary>
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        public const int DBT_DEVTYP_HANDLE = 6;
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        /// <summary>
        /// Tells RegisterDeviceNotification that the recipient is a service status handle; events
        /// then come through the service control handler as SERVICE_CONTROL_DEVICEEVENT.
        /// </summary>
        public const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
        public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
        public const int SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;
        public const int WM_DEVICECHANGE = 0x0219;
        public const short DIGCF_PRESENT = 2;
        public const short DIGCF_INTERFACEDEVICE = 16;
        
        // API Error codes.
        // See Microsoft documentation for description of return codes
        public const int ERROR_INVALID_HANDLE = 6;
        /// <summary>
        /// Last error after a ReadFile or WriteFile that started asynchronously and has not yet
        /// completed.
        /// </summary>
        public const int ERROR_IO_PENDING = 997;
        public const int ERROR_DEVICE_NOT_CONNECTED = 1167;
        
        //-Structures------------------------
        public struct HIDD_ATTRIBUTES
        {
            /// <summary>
            /// Structure size in bytes, set by the caller before calling HidD_GetAttributes.
            /// </summary>
            public int Size;
            public short VendorID;
            public short ProductID;
            public short VersionNumber;
        }
        /// <summary>
        /// Backed by short to match the ReportType parameter of HidP_GetValueCaps.
        /// </summary>
        public enum HIDP_REPORT_TYPE : short
        {
            HidP_Input = 0,
            HidP_Output = 1,
            HidP_Feature = 2
        }
        public struct HIDP_CAPS
        {
            public short Usage;
            public short UsagePage;
            public short InputReportByteLength;
            public short OutputReportByteLength;
            public short FeatureReportByteLength;
            /// <summary>
            /// Inlines exactly 17 shorts, so the fields after it land at the native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public short[] Reserved;
            public short NumberLinkCollectionNodes;
            public short NumberInputButtonCaps;
            public short NumberInputValueCaps;
            public short NumberInputDataIndices;
            public short NumberOutputButtonCaps;
            public short NumberOutputValueCaps;
            public short NumberOutputDataIndices;
            public short NumberFeatureButtonCaps;
            public short NumberFeatureValueCaps;
            public short NumberFeatureDataIndices;
        }
        /// <summary>
        /// Field order and widths follow the native value-caps record; HidP_GetValueCaps writes an
        /// array of these into the buffer passed by ref.
        /// </summary>
        public struct HIDP_VALUE_CAPS
        {
            public short UsagePage;
            public byte ReportID;
            public byte IsAlias;
            public short BitField;
            public short LinkCollection;
            public short LinkUsage;
            public short LinkUsagePage;
            public byte IsRange;
            public byte IsStringRange;
            public byte IsDesignatorRange;
            public byte IsAbsolute;
            public byte HasNull;
            public byte Reserved;
            public short BitSize;
            public short ReportCount;
            public short Reserved2;
            public short Reserved3;
            public short Reserved4;
            public short Reserved5;
            public short Reserved6;
            public int UnitsExp;
            public int Units;
            public int LogicalMin;
            public int LogicalMax;
            public int PhysicalMin;
            public int PhysicalMax;
            public short UsageMin;
            public short UsageMax;
            public short StringMin;
            public short StringMax;
            public short DesignatorMin;
            public short DesignatorMax;
            public short DataIndexMin;
            public short DataIndexMax;
        }
        public struct OVERLAPPED
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public int Offset;
            public int OffsetHigh;
            /// <summary>
            /// Event signaled when the overlapped operation completes; GetOverlappedResult and
            /// WaitForSingleObject can wait on it.
            /// </summary>
            public IntPtr hEvent;
        }
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Structure size in bytes; bInheritHandle is a Win32 BOOL as int.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }
        public struct SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// Must hold the structure size before each SetupDiEnumDeviceInterfaces call; the size
            /// differs between 32-bit and 64-bit processes because of the IntPtr field.
            /// </summary>
            public int cbSize;
            public System.Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }
        public struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public int cbSize;
            /// <summary>
            /// FindDevicesFromGuid reads the path from raw memory instead of marshaling it through
            /// this field.
            /// </summary>
            public string DevicePath;
        }
        public struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public System.Guid ClassGuid;
            public int DevInst;
            public int Reserved;
        }
        /// <summary>
        /// Signature for RegisterServiceCtrlHandler callbacks; control is the service control code.
        /// </summary>
        public delegate void ServiceControlCallback(Int32 control);

        /// <summary>
        /// Signature for RegisterServiceCtrlHandlerEx callbacks; eventType and eventData carry
        /// details such as the DBT_ code and broadcast structure for SERVICE_CONTROL_DEVICEEVENT.
        /// </summary>
        public delegate Int32 ServiceControlCallbackEx(Int32 control, Int32 eventType, IntPtr eventData, IntPtr eventContext);

        // HID Section Ends Here
        // For notifications of HID USB plug-n-play events.
        #region Device notification structures
        /// <summary>
        /// part of the DEV_BROADCAST_DEVICEINTERFACE struct
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// A single short holds only the first character of the variable-length name;
            /// RegisterForDeviceNotifications leaves it zero, since a registration filter has no
            /// name.
            /// </summary>
            public short dbcc_name;
        }

        /// <summary>
        /// part of the DEV_BROADCAST_DEVICEINTERFACE struct
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;

            /// <summary>
            /// The class GUID as 16 raw bytes rather than a Guid.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U1)]
            public Byte[] dbcc_classguid;

            /// <summary>
            /// A fixed block of 255 Unicode characters, so Marshal.PtrToStructure copies the device
            /// path along with the header.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)] //255 might be too high of a number but we will go with it for safe measure
            public char[] dbcc_name;
        }

        /// <summary>
        /// lParam in the WM_DEVICECHANGE notification
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_HANDLE
        {
            /// <summary>
            /// Layout used when dbch_devicetype is DBT_DEVTYP_HANDLE, for notifications about a
            /// specific open handle.
            /// </summary>
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
            public int dbch_handle;
            public int dbch_hdevnotify;
        }

        /// <summary>
        /// part of the DEV_BROADCAST_DEVICEINTERFACE struct
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_HDR
        {
            /// <summary>
            /// Common header of every broadcast structure; dbch_devicetype decides which full
            /// layout applies.
            /// </summary>
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
        }
        #endregion


        #region Device notification and discovery
        /// <summary>
        /// Registers the given window or service handle for device interface notifications of the given device class.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, UnmanagedCode = true)]
        public static bool RegisterForDeviceNotifications(Guid classGuid, IntPtr handle, int flags, out IntPtr deviceNotificationHandle)
        {
            // Filter that restricts notifications to interfaces of classGuid; Marshal.SizeOf
            // includes the one-short name field.
            DEV_BROADCAST_DEVICEINTERFACE broadcastInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            int size = Marshal.SizeOf(broadcastInterface);
            broadcastInterface.dbcc_size = size;
            broadcastInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            broadcastInterface.dbcc_reserved = 0;
            broadcastInterface.dbcc_classguid = classGuid;
            // RegisterDeviceNotification takes a pointer, so the filter is copied into unmanaged
            // memory, which is freed right after the call.
            IntPtr intptrBroadcastInterface = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(broadcastInterface, intptrBroadcastInterface, true);

            // flags chooses whether handle is a window or a service status handle, and may add
            // DEVICE_NOTIFY_ALL_INTERFACE_CLASSES.
            deviceNotificationHandle = RegisterDeviceNotification(handle, intptrBroadcastInterface, flags);
            Marshal.PtrToStructure(intptrBroadcastInterface, broadcastInterface);
            Marshal.FreeHGlobal(intptrBroadcastInterface);

            // A non-zero handle means success; the caller keeps it for
            // UnregisterDeviceNotification.
            if (deviceNotificationHandle != IntPtr.Zero)
            {
                // Success
                return true;
            }
            else
            {
                // Reports the native error number through Trace.
                Trace.TraceError("Can't register for USB HID device notification. " + "RegisterForDeviceNotifications Error #" 
                        + Marshal.GetLastWin32Error());
                // On failure the out handle is -1 rather than IntPtr.Zero, so callers testing
                // against INVALID_HANDLE_VALUE see the failure.
                deviceNotificationHandle = new IntPtr(INVALID_HANDLE_VALUE);
                return false;
            }
        }

        /// <summary>
        /// Adds the device path names of all present devices of the given interface class to the list.
        /// Returns true if at least one device interface was found.
        /// </summary>
        public static bool FindDevicesFromGuid(Guid myGuid, IList<String> devicePathNames)
        {
            // Stays false when no interface is enumerated, so an empty set returns false and
            // leaves the list untouched.
            bool blnResult = false;
            IntPtr hDevInfo;
            Boolean blnMoreData = false;
            Int32 memberIndex = 0;
            // Filled by the first SetupDiGetDeviceInterfaceDetail call and then reused as both
            // buffer length and required size in the second.
            Int32 bufferSize = 0;
            SP_DEVICE_INTERFACE_DETAIL_DATA MyDeviceInterfaceDetailData;
            MyDeviceInterfaceDetailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
            SP_DEVICE_INTERFACE_DATA DeviceInterfaceData;
            DeviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();

            // Use the GUID to retrieve an information set that contains all devices of this type.
            // Windows supplies the ControlFlags value.
			hDevInfo = SetupDiGetClassDevs(ref myGuid, null, 0, DIGCF_PRESENT | DIGCF_INTERFACEDEVICE);
		
            // Begin with 0 and increment through the device information set until
            // no more devices are available.
            memberIndex = 0;
            // Holds each SetupDi return value in turn; non-zero means success.
            int Result;
            do
            {
                // The cbSize element of the MyDeviceInterfaceData structure must be set to
                // the structure's size in bytes.
                // The size is 28 bytes for 32-bit code and 32 bytes for 64-bit code.
                DeviceInterfaceData.cbSize = Marshal.SizeOf(DeviceInterfaceData);
                // Get a handle to a device information element.
 				Result = SetupDiEnumDeviceInterfaces(hDevInfo, 0, ref myGuid, memberIndex, ref DeviceInterfaceData);
		
                // Example: with two present devices, indexes 0 and 1 succeed and add two paths,
                // index 2 returns 0, and the loop stops with true returned.
                if (Result == 0)       // no more devices
                {
                    // Despite its name, setting this flag ends the loop.
                    blnMoreData = true;
                }
                else            // more device interfaces exist
                {
                    // Get the buffer size required to get the path name,
                    // which is returned in a structure.
                    // First call will return an error and get the buffer size.

                    Result = SetupDiGetDeviceInterfaceDetail(hDevInfo, ref DeviceInterfaceData, IntPtr.Zero, 0,
					    ref bufferSize, IntPtr.Zero);

                    // Allocate memory for the buffer.
		            MyDeviceInterfaceDetailData.cbSize = Marshal.SizeOf(MyDeviceInterfaceDetailData); // Will be the size of the object yet not stored as an int in the object
			        // bufferSize came from the first detail call, so the buffer fits the header
			        // plus the full path.
			        IntPtr DeviceInterfaceDetailDataBuffer = Marshal.AllocHGlobal(bufferSize);
                    // The cbSize written at offset 0 must be the size of the fixed header, not of
                    // the whole buffer: in a 32-bit process 4 bytes for the field plus one character,
                    // e.g. 4 + 2 = 6 when the system character size is 2; in a 64-bit process 8.
                    try
                    {
                        // Store cbSize in the first 4 bytes of the array. The cbSize is the
			            // offset 0. DevicePath is offset 4
			            Marshal.WriteInt32(DeviceInterfaceDetailDataBuffer, (IntPtr.Size == 8) ? 8 : (4 + Marshal.SystemDefaultCharSize));

                        // Call the function again to get the device details.
					    Result = SetupDiGetDeviceInterfaceDetail(hDevInfo, 
						    ref DeviceInterfaceData,
						    DeviceInterfaceDetailDataBuffer, 
						    bufferSize,
						    ref bufferSize, 
						    IntPtr.Zero);
                        // Skip over cbsize (4 bytes) to get the address of the devicePathName.
                        IntPtr pDevicePathName = new IntPtr(DeviceInterfaceDetailDataBuffer.ToInt64() + 4);
                        // Get the String containing the devicePathName.
                        string devicePathName = (Result != 0) ? Marshal.PtrToStringAuto(pDevicePathName) : String.Empty;
                        // An empty path means the second detail call failed; that interface is
                        // skipped while enumeration goes on.
                        if ((devicePathName.Length > 0))
                        {
                            // Add this device to the end of the list
                            devicePathNames.Add(devicePathName);
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(DeviceInterfaceDetailDataBuffer);
                    }
                    // Set for every enumerated interface, even one whose path could not be read
                    // and was not added.
                    blnResult = true;
                    // The next iteration asks for the interface at the following index.
                    memberIndex = memberIndex + 1;
                }
            }
            while (!(blnMoreData));    // until there are no more devices

            // Releases the information set from SetupDiGetClassDevs; the paths already appended to
            // the caller's list are kept.
            Result = SetupDiDestroyDeviceInfoList(hDevInfo);
            return blnResult;
        }
        #endregion
    }   // end class
}   // end namespace
