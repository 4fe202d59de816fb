/*
 * Declares constants, structs and P/Invoke signatures for Windows device-change notifications,
 * service control handlers, SetupAPI device-interface enumeration and DeviceIoControl. The nested
 * static classes re-expose the flat constants under grouped names, so both spellings carry
 * identical values. Enumeration follows the usual SetupAPI order: SetupDiGetClassDevs, then
 * SetupDiEnumDeviceInterfaces with rising member indexes, then SetupDiGetDeviceInterfaceDetail for
 * each interface, and finally SetupDiDestroyDeviceInfoList.
 */
using System;
using System.Runtime.InteropServices;

namespace IxteLor.IDReader
{
	/// <summary>
	/// Structs and classes taken from here:  http://www.rsdn.ru/Forum/message/1765280.1.aspx
	/// </summary>
	internal class Win32
	{
		#region internal Win32 constants
		
        /// <summary>
        /// A WM_DEVICECHANGE message carries one of the DBT_ event codes below in its wParam.
        /// </summary>
        public const int WM_DEVICECHANGE		    = 0x0219;
		public const int DBT_DEVICEARRIVAL		    = 0x8000;  // system detected a new device
		public const int DBT_DEVICEREMOVECOMPLETE   = 0x8004;  // device is gone
		public const int DBT_DEVNODES_CHANGED		= 0x0007;
		public const int DBT_DEVICEQUERYREMOVE		= 0x8001;

		/// <summary>
		/// These are flags for RegisterDeviceNotification: the handle flag says whether hRecipient
		/// is a window or a service status handle, and ALL_INTERFACE_CLASSES can be OR-ed in.
		/// </summary>
		public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
		public const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
		public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

		public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
		
		/// <summary>
		/// These are the codes delivered in the control argument of ServiceControlHandlerEx.
		/// </summary>
		public const int SERVICE_CONTROL_STOP		  = 0x00000001;
		public const int SERVICE_CONTROL_DEVICEEVENT  = 0x0000000B;
		public const int SERVICE_CONTROL_SHUTDOWN	  = 0x00000005;

		/// <summary>
		/// These bits are OR-ed into the Flags of SetupDiGetClassDevs; for example, PRESENT |
		/// DEVICEINTERFACE is 0x02 | 0x10 = 0x12.
		/// </summary>
		public const int DIGCF_DEFAULT       = 0x00000001;  // only valid with DIGCF_DEVICEINTERFACE
		public const int DIGCF_PRESENT       = 0x00000002;
		public const int DIGCF_ALLCLASSES    = 0x00000004;
		public const int DIGCF_PROFILE       = 0x00000008;
		public const int DIGCF_DEVICEINTERFACE = 0x00000010;

		/// <summary>
		/// The flat constants above under the names the device managers use.
		/// </summary>
		public static class DIGCF
		{
			public const int DIGCF_PRESENT = Win32.DIGCF_PRESENT;
			public const int DIGCF_DEVICEINTERFACE = Win32.DIGCF_DEVICEINTERFACE;
		}

		/// <summary>
		/// Holds the same two values as the DIGCF class, under another grouping name.
		/// </summary>
		public static class DiGetClassFlags
		{
			public const int DIGCF_PRESENT = Win32.DIGCF_PRESENT;
			public const int DIGCF_DEVICEINTERFACE = Win32.DIGCF_DEVICEINTERFACE;
		}

		public static class DBT
		{
			public const int DEVICEARRIVAL = DBT_DEVICEARRIVAL;
			public const int DEVICEREMOVECOMPLETE = DBT_DEVICEREMOVECOMPLETE;
			public const int DEVNODES_CHANGED = DBT_DEVNODES_CHANGED;
			public const int DEVTYP_DEVICEINTERFACE = DBT_DEVTYP_DEVICEINTERFACE;
		}

		public static class Control
		{
			public const int STOP = SERVICE_CONTROL_STOP;
			public const int SHUTDOWN = SERVICE_CONTROL_SHUTDOWN;
			public const int DEVICEEVENT = SERVICE_CONTROL_DEVICEEVENT;
		}
		#endregion

        #region public Win32 structs
		/// <summary>
		/// cbSize must be set to the marshalled size of this struct before
		/// SetupDiEnumDeviceInterfaces fills it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVICE_INTERFACE_DATA 
		{
			public UInt32 cbSize;
			public Guid InterfaceClassGuid;
			public UInt32 Flags;
			public IntPtr Reserved;
		}


		/// <summary>
		/// The name is marshalled as a fixed inline array of 128 UTF-16 characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE 
		{
			public int dbcc_size;
			public int dbcc_devicetype;
			public int dbcc_reserved;
			public Guid dbcc_classguid;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=128)]
			public char[] dbcc_name;
		}


		/// <summary>
		/// A handler reads this common header first and checks dbcc_devicetype against
		/// DBT_DEVTYP_DEVICEINTERFACE before treating the data as DEV_BROADCAST_DEVICEINTERFACE.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct DEV_BROADCAST_HDR 
		{
			public int dbcc_size;
			public int dbcc_devicetype;
			public int dbcc_reserved;
		}


		/// <summary>
		/// Native code keeps the delegate passed to RegisterServiceCtrlHandlerEx, so the caller
		/// must keep it reachable for as long as it is registered.
		/// </summary>
		public delegate int ServiceControlHandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);


		/// <summary>
		/// DevicePath has room for only 256 characters inline; longer paths need the IntPtr
		/// overload of SetupDiGetDeviceInterfaceDetail.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		public struct SP_DEVICE_INTERFACE_DETAIL_DATA
		{
			public uint cbSize;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=256)] 
			public char[] DevicePath;
		}


		public struct SP_DEVINFO_DATA 
		{
			public uint cbSize;
			public Guid ClassGuid;
			public uint DevInst;
			public IntPtr Reserved;
		}    
		#endregion

		#region public Win32 methods
		/// <summary>
		/// Returns IntPtr.Zero on failure; SetLastError lets Marshal.GetLastWin32Error report the
		/// cause.
		/// </summary>
		[DllImport("user32.dll", SetLastError=true)]
		public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

		[DllImport("user32.dll")]
		public static extern UInt32 UnregisterDeviceNotification(IntPtr hHandle);

		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern IntPtr RegisterServiceCtrlHandlerEx(string lpServiceName, ServiceControlHandlerEx cbex, IntPtr context);

		[DllImport("kernel32.dll")]
		public static extern int GetLastError();

		[DllImport("setupapi.dll", CharSet=CharSet.Auto)]
		public static extern IntPtr SetupDiGetClassDevs(
			ref Guid ClassGuid,	// IN LPGUID  
			IntPtr Enumerator,	// IN PCTSTR
			IntPtr hwndParent,	// IN HWND
			uint Flags			// IN DWORD
			);   


		[DllImport("setupapi.dll", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern bool SetupDiEnumDeviceInterfaces(
			IntPtr hDevInfo,				// IN HDEVINFO  
			IntPtr devInfo,					// IN PSPDEVINFO_DATA  
			ref Guid interfaceClassGuid,	// IN LPGUID  
			uint memberIndex,				// IN DWORD  
			ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData  // OUT PSP_DEVICE_INTERFACE_DATA  
			);


		/// <summary>
		/// This IntPtr overload suits the two-call pattern: first call it with a zero size to learn
		/// requiredSize, then call it again with a buffer of that size.
		/// </summary>
		[DllImport("setupapi.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool SetupDiGetDeviceInterfaceDetail(
			IntPtr hDevInfo,			// IN HDEVINFO  
			ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,				// IN PSP_DEVICE_INTERFACE_DATA  
			IntPtr deviceInterfaceDetailData, // OUT PSP_DEVICE_INTERFACE_DETAIL_DATA  
			uint deviceInterfaceDetailDataSize,// IN DWORD  
			out uint requiredSize,				 // OUT PDWORD  
			IntPtr deviceInfoData			// OUT PSP_DEVINFO_DATA  
			);


		[DllImport("setupapi.dll", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern bool SetupDiGetDeviceInterfaceDetail(
			IntPtr hDevInfo,			// IN HDEVINFO  
			ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,				// IN PSP_DEVICE_INTERFACE_DATA  
			ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData, // OUT PSP_DEVICE_INTERFACE_DETAIL_DATA  
			uint deviceInterfaceDetailDataSize,// IN DWORD  
			out uint requiredSize,				 // OUT PDWORD  
			IntPtr deviceInfoData			// OUT PSP_DEVINFO_DATA  
			);


		/// <summary>
		/// Frees the list returned by SetupDiGetClassDevs; every successful SetupDiGetClassDevs
		/// call needs one matching call here.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError=true)]
		public static extern bool SetupDiDestroyDeviceInfoList(
			IntPtr hDevInfo				// IN HDEVINFO  
			);


		/// <summary>
		/// ExactSpelling makes the runtime bind to the name DeviceIoControl as written, without
		/// trying A or W suffixes.
		/// </summary>
		[DllImport("kernel32.dll", ExactSpelling=true, SetLastError=true, CharSet=CharSet.Auto)]
		public static extern bool DeviceIoControl(
			IntPtr hDevice, 
			uint dwIoControlCode, 
			IntPtr lpInBuffer,
			uint nInBufferSize, 
			IntPtr lpOutBuffer,
			uint nOutBufferSize,
			out uint lpBytesReturned,
			IntPtr lpOverlapped
			);

		#endregion
	}
}
