using System;
using System.Runtime.InteropServices;
using System.Threading;
using Common.Logging;
using Microsoft.Win32.Interop;
using IxteLor.RFID;

namespace IxteLor.ZenlaVio
{
    public class ZenlaVioControlPipe : ZenlaVioPipe
    { 
        #region Public Methods and Properties

        /// <summary>
        /// Performs the CTL_CODE macro as defined in the Windows Driver Development Kit.
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="Function"></param>
        /// <param name="Method"></param>
        /// <param name="Access"></param>
        /// <returns></returns>
        public static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // Packs the fields as the DDK macro does: device type in bits 16-31, access in bits
            // 14-15, function in bits 2-13, method in bits 0-1. For example, FILE_DEVICE_UNKNOWN
            // (0x22), function 4, METHOD_IN_DIRECT and FILE_ANY_ACCESS give 0x220011.
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }
        #endregion

        #region Static Control Code Calculations and helpers

        /// <summary>
        /// ZenlaVio vendor device index for IOCTL function numbering.
        /// </summary>
        const uint ZENLAVIO_IOCTL_INDEX = 0;

        /// <summary>
        /// IOCTL Device Type
        /// </summary>
        public const uint FILE_DEVICE_UNKNOWN = 0x00000022;

        /// <summary>
        /// IOCTL Device Type - HAL
        /// </summary>
        public const uint FILE_DEVICE_HAL = 0x00000101;

        /// <summary>
        /// IOCTL Device Type - CONSOLE
        /// </summary>
        public const uint FILE_DEVICE_CONSOLE = 0x00000102;

        /// <summary>
        /// IOCTL Device Type - PSL
        /// </summary>
        public const uint FILE_DEVICE_PSL = 0x00000103;

        /// <summary>
        /// Perform IOCTLs with BUFFERED I/O method
        /// </summary>
        public const uint METHOD_BUFFERED = 0;

        /// <summary>
        /// Perform IOCTLs with IN_DIRECT I/O method
        /// </summary>
        public const uint METHOD_IN_DIRECT = 1;

        /// <summary>
        /// Perform IOCTLs with OUT_DIRECT I/O method
        /// </summary>
        public const uint METHOD_OUT_DIRECT = 2;

        /// <summary>
        /// Perform IOCTLs with NEITHER I/O method
        /// </summary>
        public const uint METHOD_NEITHER = 3;

        /// <summary>
        /// Any I/O function (combine read/write)
        /// </summary>
        public const uint FILE_ANY_ACCESS = 0;

        /// <summary>
        /// Read I/O
        /// </summary>
        public const uint FILE_READ_ACCESS = 1;

        /// <summary>
        /// Write I/O
        /// </summary>
        public const uint FILE_WRITE_ACCESS = 2;

        /// <summary>
        ///  This ZenlaVio CR Binding Constant and as defined in the firmware.
        /// </summary>
        internal const uint ZENLAVIO_CR_ACCESS_SRAM = 0xA0;

        /// <summary>
        ///  This ZenlaVio CR Binding  Constant as defined in the firmware.
        /// </summary>
        internal const uint ZENLAVIO_CR_ACCESS_EEPROM = 0xA2;

        /// <summary>
        ///  This ZenlaVio CR Binding Constant as defined in the firmware.
        /// </summary>
        internal const uint ZENLAVIO_CR_ACCESS_XRAM = 0xA3;

        /// <summary>
        ///  This ZenlaVio CR Binding  Constant as defined in the firmware.
        /// </summary>
        const uint ZENLAVIO_CR_SCOPE_CONTROL = 0xAC;

        /// <summary>
        /// This ZenlaVio CR Binding Constant as defined in the firmware.
        /// </summary>
        const uint ZENLAVIO_CR_ACCESS_CONFIG = 0xAF;

        /// <summary>
        /// This ZenlaVio CR Binding Constant as defined in the firmware.
        /// </summary>
        internal const uint ZENLAVIO_CR_ACCESS_IDATA = 0xB0;

        /// <summary>
        /// This is the size of the ZenlaVio Boot & Param record, respectively
        /// </summary>
        internal const uint ZENLAVIO_BOOT_SIZE = 0x20;

        /// <summary>
        /// This is the unit id location in the 32 byte ZenlaVio PARAM record
        /// </summary>
        internal const uint ZENLAVIO_UNIT_ID_OFFSET = 28;

        /// <summary>
        /// This is a reserved indicator for an uninitialized UnitID (initially 0xFFFFFFFF)
        /// </summary>
        public const uint UNIT_ID_UNKNOWN = 0xFFFFFFFF;

        #endregion
        #region IOCTL Codes
        /// <summary>
        /// This is the IOCTL Control Code for doing a Get Config Descriptor
        /// </summary>
        private static readonly uint IOCTL_ZENLAVIO_GET_CONFIG_DESCRIPTOR = CTL_CODE(ZENLAVIO_IOCTL_INDEX);

        /// <summary>
        /// This is the IOCTL Control Code for doing a Reset Device
        /// </summary>
        private static readonly uint IOCTL_ZENLAVIO_RESET_DEVICE = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 1);

        /// <summary>
        /// This is the IOCTL Control Code for doing a Reset Pipe
        /// </summary>
        private static readonly uint IOCTL_ZENLAVIO_RESET_PIPE = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 2);

        /// <summary>
        /// This is the IOCTL Control Code for Getting a String Descriptor
        /// </summary>
        private static readonly uint IOCTL_ZENLAVIO_GET_STRING_DESCRIPTOR = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 3);

        /// <summary>
        /// This is the IOCTL Control Code for Doing a CR Write operation
        /// </summary>
        internal static readonly uint IOCTL_ZENLAVIO_PUT_CONTROL_REQUEST = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 4, METHOD_IN_DIRECT);

        /// <summary>
        /// This is the IOCTL Control Code for Doing a CR Read operation
        /// </summary>
        internal static readonly uint IOCTL_ZENLAVIO_GET_CONTROL_REQUEST = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 5, METHOD_OUT_DIRECT);

        /// <summary>
        /// This is the IOCTL Control Code for Getting the Debug Info Descriptor
        /// </summary>
        internal static readonly uint IOCTL_ZENLAVIO_GET_DEBUG_INFO = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 6);
        #endregion

        #region Member Variables

        /// <summary>
        /// USB Configuration Descriptor to be returned during enumeration of USB Configuration Descriptor
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct USB_CONFIGURATION_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort wTotalLength;
            public byte bNumInterfaces;
            public byte bConfigurationValue;
            public byte iConfiguration;
            public byte bmAttributes;
            public byte MaxPower;
        }

        /// <summary>
        /// USB Endpoint Descriptor to be returned during enumeration of USB Configuration Descriptor
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct USB_ENDPOINT_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bEndpointAddress;
            public byte bmAttributes;
            public ushort wMaxPacketSize;
            public byte bInterval;
        }

        /// <summary>
        /// USB Interface Descriptor to be returned during enumeration of USB Configuration Descriptor
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct USB_INTERFACE_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bInterfaceNumber;
            public byte bAlternateSetting;
            public byte bNumEndpoints;
            public byte bInterfaceClass;
            public byte bInterfaceSubClass;
            public byte bInterfaceProtocol;
            public byte iInterface;
        }

        internal class USB_STRING_DESCRIPTOR : IxteLor.RFID.BitfieldStruct
        {
            internal USB_STRING_DESCRIPTOR() : base(512) { }
            internal byte bLength
            { [RFID.Bitfield(0, 8)]get; [RFID.Bitfield(0, 8)]set; }
            internal byte bDescriptorType
            { [RFID.Bitfield(0, 8)]get; [RFID.Bitfield(0, 8)]set; }
        }
        // Container for USB Interface Descriptor
        USB_INTERFACE_DESCRIPTOR m_usbInterfaceDesc = new USB_INTERFACE_DESCRIPTOR();

        //List of USB Endpoint Descriptors
        USB_ENDPOINT_DESCRIPTOR[] m_aUsbEndpointDesc = new USB_ENDPOINT_DESCRIPTOR[MAX_PIPES];

        //unsafe, array of 32 bytes holding the param record of the EEPROM
        unsafe byte* m_acParam;

        uint m_uUnitId = UNIT_ID_UNKNOWN;
        bool m_bPowerState = false;

        #endregion

        #region Public Constants

        /// <summary>
        /// ZenlaVio has a limit of 8 endpoints per interface
        /// </summary>
        const uint MAX_PIPES = 8;

        /// <summary>
        /// Use this constant to specify that you do not want to open or otherwise handle an end point or pipe
        /// </summary>
        public const uint NO_PIPENUM = 0xFF;

        /// <summary>
        /// This is the size of the ZenlaVio Boot & Param record, respectively
        /// </summary>
        internal const uint PARAM_SIZE = ZENLAVIO_BOOT_SIZE;

        /// <summary>
        /// This is the address of the ZenlaVio param record in the EEPROM
        /// </summary>
        internal const uint PARAM_EEROM_ADDRESS = 0xFFFFFFE0;

        /// <summary>
        /// This is the size of the ZenlaVio user flash (EEPROM) in bytes, 
        /// Which begins from (least addressible) byte 0 of the USER Area.
        /// The user area is the first 128 bytes of ZenlaVio config.
        /// </summary>
        const uint USER_AREA_SIZE = 128;

        #endregion

        #region Win32 API Calls

        /// <summary>
        /// THIS IS A REQUIRED FUNCTION THAT PROVIDES THE BRIDGE OR
        /// WINDOWS LOW LEVEL KERNEL API CALLS. This function does
        /// the real work of sending the IOCTL through the Win32 API.
        /// </summary>
        /// <param name="hDevice">Device Handle to the USB Device</param>
        /// <param name="dwIoControlCode">This is the IOCTL Command Code</param>
        /// <param name="inBuffer">This is the buffer to send to the device</param>
        /// <param name="nInBufferSize">This is the number of bytes to send to the device</param>
        /// <param name="outBuffer">This is the buffer pointer to receive data back from the device</param>
        /// <param name="nOutBufferSize">This is the number of bytes of data to receive</param>
        /// <param name="pBytesReturned">Reference Parameter representing the number of bytes actually returned from the device after the request</param>
        /// <param name="lpOverlapped">Address of the Overlapped Parameter block</param>
        /// <returns>True for Success, False otherwise</returns>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr inBuffer, uint nInBufferSize, IntPtr outBuffer, uint nOutBufferSize, ref uint pBytesReturned, [In] ref NativeOverlapped lpOverlapped);
        #endregion Win32 API Calls
        #region Logging
        static readonly ILog log = LogManager.GetLogger(typeof(ZenlaVioControlPipe));

        #endregion Logging
        #region Private Constructors and Methods
        /// <summary>
        /// Wraps the CTL_CODE macro as defined in the Windows Driver Development Kit and provides the index into the array of
        /// IOCTL directives enumerated above for our ZenlaVio device for the current DDK. 
        /// Notice the function code offset begins at the end of the pre-defined reserved range and that the CTL_CODE() function adds the device type offset.
        /// </summary>
        /// <param name="Function">The IOCTL Function Code Offset.</param>
        /// <param name="Method"></param>
        /// <returns>The unique IOCTL code within the range defined for our ZenlaVioDDK driver.</returns>
        private static uint CTL_CODE(uint Function, uint Method)
        {
            // Every ZenlaVio IOCTL uses FILE_DEVICE_UNKNOWN and FILE_ANY_ACCESS, so only the
            // function number and the transfer method change from one code to the next.
            return CTL_CODE(FILE_DEVICE_UNKNOWN, Function, Method, FILE_ANY_ACCESS);
        }

        /// <summary>
        /// Wraps the CTL_CODE macro as defined in the Windows Driver Development Kit with the METHOD_BUFFERED method
        /// </summary>
        /// <param name="Function">The IOCTL Function Code Offset.</param>
        /// <returns>The unique IOCTL code within the range defined for our ZenlaVioDDK driver.</returns>
        private static uint CTL_CODE(uint Function)
        {
            return CTL_CODE(Function, METHOD_BUFFERED);
        }

        /// <summary>
        /// Constructor of the ZenlaVioControlPipe, ensuring that the member variables point to 
        /// there proper types.
        /// </summary>
        public unsafe ZenlaVioControlPipe(string mStrDevName)
            : base(mStrDevName)
        {
            // This is unmanaged memory, so the GC never moves it and the pointer stays valid
            // across the DeviceIoControl calls. It is released only by the finalizer.
            m_acParam = (byte*)(Marshal.AllocHGlobal((int)PARAM_SIZE)).ToPointer();

            // Zeroed so that GetParamBuffer never exposes uninitialised heap bytes before the
            // first GetParamRecord.
            for (int i = 0; i < PARAM_SIZE; i++)
            {
                m_acParam[i] = 0;
            }

            for (int i = 0; i < MAX_PIPES; i++)
            {
                m_aUsbEndpointDesc[i] = new USB_ENDPOINT_DESCRIPTOR();
            }
        }

        /// <summary>
        /// Destructor of the ZenlaVioControlPipe, ensuring that the memory we allocated for the byte array in our
        /// Constructor is released.
        /// </summary>
        unsafe ~ZenlaVioControlPipe()
        {
            // Runs on the finalizer thread, so the param buffer lives until this object is
            // collected. Do not keep a pointer from GetParamBuffer beyond the object's lifetime.
            Marshal.FreeHGlobal((IntPtr)(m_acParam));
        }

        #endregion

        /// <summary>
        /// Sends an IOCTL request to the device
        /// </summary>
        /// <param name="dwIoControlCode">This is the IOCTL Command</param>
        /// <param name="lpInBuffer">This the buffer to pass as input for the device</param>
        /// <param name="nInBufferSize">This is the number of bytes to send to the device</param>
        /// <param name="lpOutBuffer">This is the buffer to receive data from the device</param>
        /// <param name="nOutBufferSize">This is the number of bytes to receive from the device</param>
        /// <param name="lpBytesReturned">Reference Parameter contains the number of bytes actually returned from the IOCTL request</param>
        /// <returns>True for success, false otherwise</returns>
        public unsafe bool IoControl(uint dwIoControlCode, byte* lpInBuffer, uint nInBufferSize, byte* lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned)
        {
            lpBytesReturned = 0;


            // An invalid handle (-1) means the pipe is not open. The method fails here without
            // touching the device, and lpBytesReturned stays 0.
            if (-1 == m_hHandleUSB.ToInt32())
            {
                return false;
            }
            // Every request shares the single m_sOverlap block, so only one IOCTL may be in flight
            // on a pipe at a time.
            bool bRet = DeviceIoControl(m_hHandleUSB, dwIoControlCode, (IntPtr)lpInBuffer, nInBufferSize, (IntPtr)lpOutBuffer, nOutBufferSize, ref lpBytesReturned, ref m_sOverlap);

            // Waits for the overlapped request to finish and may update bRet and the byte count.
            // The error check below must come after this wait.
            AwaitUsbIo(ref bRet, ref lpBytesReturned); 

            if (!bRet)
            {
                int win32Err = Marshal.GetLastWin32Error();
                string err = ResultWin32.GetErrorName(win32Err);
                LogString(string.Format("DeviceIoControl error: 0x{0:x} - {1}", win32Err, err));
            }

            return bRet;
        }

        /// <summary>
        /// This is the public method to open the ZenlaVio Control Pipe (Pipe 0)
        /// </summary>
        /// <returns>True for success, False otherwise</returns>
        public bool DoOpenPipe()
        {
            return DoOpenPipe((uint)UNIT_ID_UNKNOWN);
        }

        /// <summary>
        /// This is the overridden method to open a Pipe on the device.
        /// When no specific pipe is requested, the pipe info is fetched from the device as well.
        /// </summary>
        /// <param name="uPipe">Use this method to open a specific pipe ID, otherwise use our reserved value - ZenlaVioControlPipe.UNIT_ID_UNKNOWN to open the next available ZenlaVio</param>
        /// <returns></returns>
        public override bool DoOpenPipe(uint uPipe)
        {
            bool bRet = base.DoOpenPipe(uPipe); //calls ZenlaVioPipe.DoOpenPipe 

            if (!bRet)
                return false;

            // The configuration descriptor is parsed only on the UNIT_ID_UNKNOWN path. When a
            // specific pipe is opened, the endpoint table keeps whatever it held before.
            return (UNIT_ID_UNKNOWN != uPipe || GetPipeInfo());
        }


        /// <summary>
        /// Wrapper around the Load and Get generic buffer Exchanges
        /// </summary>
        /// <param name="ioctl">IOCTL Transaction Direction (Read/Write)</param>
        /// <param name="uVendorCommand">uVendorCommand field of the IOCTL Request Structure</param>
        /// <param name="pBuf">Buffer to transact</param>
        /// <param name="uLen">Length of the buffer</param>
        /// <param name="uOffset">uOffset to transact</param>
        /// <returns>True for Success, False otherwise</returns>
        unsafe bool BufferExchange(uint ioctl, uint uVendorCommand, byte* pBuf, uint uLen, uint uOffset)
        {
            uint ulRet = 0;

            // Only bRequest and wOffset are set. The record travels as the IOCTL input, and the
            // data goes through the direct-I/O output buffer in both directions.
            ZENLAVIO_CONTROL_REQUEST crIoBlock = new ZENLAVIO_CONTROL_REQUEST();

            crIoBlock.bRequest = (byte)uVendorCommand;
            // The offset is cut to 16 bits, so 0xFFFFFFE0 goes to the device as 0xFFE0.
            crIoBlock.wOffset = (ushort)uOffset;

            bool bRet = IoControl(ioctl, crIoBlock.Buffer, (uint)crIoBlock.Length, pBuf, uLen, out ulRet);

            return bRet;
        }

        /// <summary>
        /// This is the IOCTL handler for the do a Control Request Read.
        /// It is used for doing EEROM reads from the Driver
        /// </summary>
        /// <param name="uVendorCommand">This is the VendorRequest Code</param>
        /// <param name="pBuf">This is the buffer to receive data</param>
        /// <param name="uLen">This is the number of bytes requested</param>
        /// <param name="uOffset">This is the start address for the read command</param>
        /// <returns>True for Success, False otherwise</returns>
        public unsafe bool GetBuffer(uint uVendorCommand, byte* pBuf, uint uLen, uint uOffset)
        {
            return BufferExchange(IOCTL_ZENLAVIO_GET_CONTROL_REQUEST, uVendorCommand, pBuf, uLen, uOffset);
        }


        /// <summary>
        ///  This is the IOCTL handler for the do a Control Request Write.
        /// It is used for doing EEROM writes from the Driver
        /// </summary>
        /// <param name="uVendorCommand">This is the VendorRequest Code</param>
        /// <param name="pBuf">This is the data to send to the device</param>
        /// <param name="uLen">This is the number of bytes to write</param>
        /// <param name="uOffset">This is the start address for the write command</param>
        /// <returns>True for success, False otherwise</returns>
        public unsafe bool LoadBuffer(uint uVendorCommand, byte* pBuf, uint uLen, uint uOffset)
        {
            return BufferExchange(IOCTL_ZENLAVIO_PUT_CONTROL_REQUEST, uVendorCommand, pBuf, uLen, uOffset);
        }

        /// <summary>
        /// Performs a command/response exchange over the configuration control request:
        /// the command buffer is written first, then the response buffer is read.
        /// </summary>
        /// <param name="pCmdBuf">Command Buffer for the upstream (CMD=)</param>
        /// <param name="uCmdLen">Command Length for the upstream (CMD=)</param>
        /// <param name="pRspBuf">Response Buffer for the downstream (REQ/RSP=)</param>
        /// <param name="uRspLen">Response Length for the downstream (REQ/RSP=)</param>
        /// <returns></returns>
        public unsafe bool ControlExchange(byte* pCmdBuf, uint uCmdLen, byte* pRspBuf, uint uRspLen)
        {
            // The command must be written before the response is read. Both use offset 0 of the
            // config request, and if the write fails the read is skipped.
            if (!LoadBuffer(ZENLAVIO_CR_ACCESS_CONFIG, pCmdBuf, uCmdLen, 0))
                return false;
            if (!GetBuffer(ZENLAVIO_CR_ACCESS_CONFIG, pRspBuf, uRspLen, 0))
                return false;
            return true;

        }
        #region User Record Address Helpers
        /// <summary>
        /// This method returns whether or not the userRecordAddress parameters are within range of the 
        /// 128-byte user flash (EEPROM) region of the ZenlaVio controller or not
        /// </summary>
        /// <param name="uByteOffsetFromUserEnd">Offset from the end of the 128 byte rigid (non-resizable area which begins at the very end of ZenlaVio Controller Flash (EEPROM))</param>
        /// <param name="uByteLength">Length of the access</param>
        /// <param name="uOffset">The CR-Byte offset</param>
        /// <returns>True IF the offset and length parameters given are within range; otherwise false</returns>
        public bool ValidUserRecordAddress(uint uByteOffsetFromUserEnd, uint uByteLength, ref uint uOffset)
        {
            // The length must be between 1 and 128, and it may not exceed the offset from the end.
            // That keeps the whole access inside the 128 bytes just below the param record.
            if (uByteLength > USER_AREA_SIZE)
                return false;
            if (uByteOffsetFromUserEnd > USER_AREA_SIZE)
                return false;
            if (uByteLength > uByteOffsetFromUserEnd)
                return false;
            if (uByteLength == 0)
                return false;
            // The address counts backward from the param record. For example, an offset of 16 from
            // the end gives 0xFFFFFFE0 - 16 = 0xFFFFFFD0.
            uOffset = PARAM_EEROM_ADDRESS - uByteOffsetFromUserEnd;
            return true;
        }

        /// <summary>
        /// Gets the devices "opaque" user record (128 byte flash EEPROM device service record).
        /// </summary>
        /// <param name="uByteOffsetFromUserEnd">Offset from the end of the ZenlaVio EEPROM where the data read should start, measured in Bytes</param>
        /// <param name="uByteLength">Length of the data to read.</param>
        /// <param name="pvBuf">Buffer to place the data read into.</param>
        /// <returns>True if the user record was loaded, false otherwise</returns>
        public unsafe bool GetUserRecord(uint uByteOffsetFromUserEnd, uint uByteLength, byte* pvBuf)
        {
            bool bRet;

            uint uOffset = 0;

            // The buffer is filled with 0xFF before validation, so callers see erased-EEPROM bytes
            // even when the address is rejected. Zero length writes nothing.
            for (uint i = 0; i < uByteLength; i++)
                pvBuf[i] = 0xFF;

            if (!ValidUserRecordAddress(uByteOffsetFromUserEnd, uByteLength, ref uOffset))
            {
                return false;
            }

            //Read record descriptor          
            bRet = GetBuffer(ZENLAVIO_CR_ACCESS_EEPROM, pvBuf, uByteLength, uOffset);

            if (!bRet)
                return false;

            //Send the request to read the user record again
            bRet = GetBuffer(ZENLAVIO_CR_ACCESS_EEPROM, pvBuf, uByteLength, uOffset);
            return bRet;
        }


        /// <summary>
        /// Writes the devices "opaque" user record and returns the result.
        /// </summary>
        /// <param name="uByteOffsetFromUserEnd">Offset from the end of the ZenlaVio EEPROM where the data write should start, measured in Bytes</param>
        /// <param name="uByteLength">Length of the data to write</param>
        /// <param name="pvBuf">Data to write the the ZenlaVio EEPROM</param>
        /// <returns>True IF the record was loaded into the ZenlaVio controller.</returns>
        public unsafe bool PutUserRecord(uint uByteOffsetFromUserEnd, uint uByteLength, byte* pvBuf)
        {

            uint uOffset = 0;

            if (!ValidUserRecordAddress(uByteOffsetFromUserEnd, uByteLength, ref uOffset))
            {
                return false;
            }

            // Reading the unit ID makes its own EEPROM request and refreshes m_acParam and
            // m_uUnitId. It is used only for logging and does not stop the write.
            uint unitId = GetUnitId();

            log.InfoFormat("StoringUserRecord @ {0} [{1}] on Unit {2}", uByteOffsetFromUserEnd, BufferPrinter.PrintBytes(pvBuf, uByteLength), unitId);

            bool bRet = LoadBuffer(ZENLAVIO_CR_ACCESS_EEPROM, pvBuf, uByteLength, uOffset);
            if (!bRet)
            {
                log.ErrorFormat("ErrorStoringUserRecord @ {0} on Unit {1}", uByteOffsetFromUserEnd, unitId);
            }

            return bRet;
        }

        #endregion User Record Access Helpers

        /// <summary>
        /// This is a convenience method for calling get buffer on really small requests, for 
        /// Reads the devices "opaque" one-per-ZenlaVio, 32-byte, param EEPROM memory, which stores the unit ID
        /// and calibration magic for our devices.
        /// </summary>
        /// <returns>True if the param record was read into m_acParam, false otherwise.</returns>
        public unsafe bool GetParamRecord()
        {
            for (int i = 0; i < PARAM_SIZE; i++)
            {
                // Filled with 0xFF first, so a failed read leaves the erased-EEPROM value rather
                // than stale data.
                m_acParam[i] = 0xFF;
            }
            bool bRet = GetBuffer(ZENLAVIO_CR_ACCESS_EEPROM, m_acParam, PARAM_SIZE, PARAM_EEROM_ADDRESS);
            // If the first read fails, it is retried once before failure is reported.
            if (bRet)
                return bRet;
            bRet = this.GetBuffer(ZenlaVio.ZenlaVioControlPipe.ZENLAVIO_CR_ACCESS_EEPROM, m_acParam, PARAM_SIZE, PARAM_EEROM_ADDRESS);

            return bRet;
        }

        /// <summary>
        /// This method fetches the devices 32-byte param EEPROM, which stores the unitId and calibration magic,
        /// and uses unsafe pointer arithmetic to return the unit ID from offset 28
        /// </summary>
        /// <returns></returns>
        public unsafe uint GetUnitId()
        {
            // Reset first so that a failed read reports UNIT_ID_UNKNOWN instead of an older ID.
            m_uUnitId = UNIT_ID_UNKNOWN;

            bool bRet = GetParamRecord();

            if (!bRet)
                return m_uUnitId;

            // Reads the 4 bytes at offset 28, the last four bytes of the 32-byte record, in host
            // byte order (little-endian on x86).
            m_uUnitId = *(uint*)(m_acParam + ZENLAVIO_UNIT_ID_OFFSET);

            return m_uUnitId;
        }

        /// <summary>
        /// Returns the ZenlaVio USB String Descriptors
        /// By index
        /// </summary>
        /// <param name="uStringIndex"> 0-based.  Ordinal array index representing the string to fetch.
        /// </param>
        /// <returns> string: The string descriptor, or NULL on failure.</returns>
        public unsafe string GetStringDescriptor(uint uStringIndex)
        {
            uint ulBytes;

            USB_STRING_DESCRIPTOR testStringDesc = new USB_STRING_DESCRIPTOR();
            // Cleared so that a reply that never sets the length yields an empty string instead of
            // stale data.
            testStringDesc.bLength = 0;

            // The string index is passed as a 4-byte input value, and up to 512 bytes come back.
            bool bRet = IoControl(IOCTL_ZENLAVIO_GET_STRING_DESCRIPTOR, (byte*)&uStringIndex, sizeof(uint), testStringDesc.Buffer, (uint)testStringDesc.Length, out ulBytes);

            if (!bRet)
                return null;

            byte bLength = testStringDesc.bLength;

            // Rejects a descriptor that claims more bytes than were actually returned.
            if (ulBytes < bLength)
                return null;


            // Skips the 2-byte header and reads UTF-16 characters. For example, bLength 10 gives
            // 10/2 - 1 = 4 characters. A bLength below 2 gives a negative count.
            return Marshal.PtrToStringUni((IntPtr)(testStringDesc.Buffer + 2), bLength / 2 - 1);
        }

        /// <summary>
        /// Performs a DeviceIoControl to fetch the USB Configuration Descriptor.
        /// </summary>
        /// <returns>True if the Configuration was fetched, False otherwise</returns>
        public unsafe bool GetPipeInfo()
        {

            // The raw handle is checked here as well, so the 512-byte allocation is never made for
            // a closed pipe.
            if (-1 == m_hHandleUSB.ToInt32()){ return false; }

            USB_CONFIGURATION_DESCRIPTOR usbCfgDesc;

            IntPtr buffer, start;
            uint allocSize = (uint)512;  
            uint remainSize;
            buffer = Marshal.AllocHGlobal((int)allocSize);

            start = buffer;
            try
            {
                // The reply is expected to hold, in order, the configuration descriptor, then one
                // interface descriptor, then its endpoint descriptors.
                bool bRet = IoControl(IOCTL_ZENLAVIO_GET_CONFIG_DESCRIPTOR, (byte*)0, 0, (byte*)buffer, allocSize, out remainSize);

                if (!bRet)
                {
                    return false;
                }

                if (remainSize < sizeof(USB_CONFIGURATION_DESCRIPTOR))
                    return false;

                usbCfgDesc = (USB_CONFIGURATION_DESCRIPTOR)Marshal.PtrToStructure((IntPtr)buffer, typeof(USB_CONFIGURATION_DESCRIPTOR));

                byte bLength = usbCfgDesc.bLength;

                // Each step checks the descriptor's own bLength against the bytes still left, so a
                // bad length cannot walk the cursor past the returned data.
                if (bLength > remainSize)
                    return false;

                //move on to the next structure
                remainSize -= bLength;
                buffer = (IntPtr)((byte*)buffer + bLength);

                if (remainSize < sizeof(USB_INTERFACE_DESCRIPTOR))
                    return false;

                USB_INTERFACE_DESCRIPTOR pInterfaceDesc = (USB_INTERFACE_DESCRIPTOR)Marshal.PtrToStructure((IntPtr)buffer, typeof(USB_INTERFACE_DESCRIPTOR));

                bLength = pInterfaceDesc.bLength;

                if (bLength > remainSize)
                    return false;

                remainSize -= bLength;


                buffer = (IntPtr)((byte*)buffer + bLength);

                // An interface descriptor longer than the struct is rejected, because its tail
                // would not be parsed.
                if (bLength > sizeof(USB_INTERFACE_DESCRIPTOR))
                    return false;

                // The interface descriptor is stored before the endpoints are parsed. If an
                // endpoint check fails later, it stays stored together with the old endpoint
                // entries.
                m_usbInterfaceDesc = pInterfaceDesc;

                for (byte i = 0; i < pInterfaceDesc.bNumEndpoints; i++)
                {
                    // At most MAX_PIPES (8) endpoints are stored, and any extra ones are ignored.
                    if (i >= MAX_PIPES)
                        break;
                    int iMinimum = sizeof(USB_ENDPOINT_DESCRIPTOR);
                    if (remainSize < iMinimum)
                        return false;

                    USB_ENDPOINT_DESCRIPTOR pEndpointDesc = (USB_ENDPOINT_DESCRIPTOR)Marshal.PtrToStructure((IntPtr)buffer, typeof(USB_ENDPOINT_DESCRIPTOR));

                    bLength = pEndpointDesc.bLength;

                    if (bLength > remainSize)
                        return false;

                    remainSize -= bLength;

                    buffer = (IntPtr)((byte*)buffer + bLength);

                    if (bLength > iMinimum)
                        return false;
                    m_aUsbEndpointDesc[i] = pEndpointDesc;
                }
                return bRet;
            }
            finally
            {
                //Frees a block allocated previously by Marshal.AllocHGlobal
                Marshal.FreeHGlobal(start);
            }
        }

        /// <summary>
        /// Converts USB Configuration Data to a specific pipe number based
        /// on the pipe direction.
        /// </summary>
        /// <param name="eDir">One of IN, OUT, or NONE, indicating the direction on the pipe.</param>
        /// <param name="uEndPoint">The endpoint number we are dealing with.</param>
        /// <returns></returns>
        public uint GetPipeNum(ENDPOINT_DIR_ENUM eDir, uint uEndPoint)
        {
            // Endpoint 0 is the control pipe and has no entry in the table, so the method returns
            // 0xFFFF for it. That value is different from NO_PIPENUM.
            if (uEndPoint == 0)
                return 0xFFFF;

            for (uint i = 0; i < m_usbInterfaceDesc.bNumEndpoints; i++)
            {
                if (i >= MAX_PIPES)
                    break;

                USB_ENDPOINT_DESCRIPTOR endpointDesc = m_aUsbEndpointDesc[i];

                // The low 4 bits hold the endpoint number and bit 7 holds the direction: set means
                // IN and maps to enum value 1. For example, 0x82 is endpoint 2, direction 1.
                int iEndpointAddress = 0x0F & endpointDesc.bEndpointAddress;
                int dummy;
                if ((0x80 & endpointDesc.bEndpointAddress) == 0)
                    dummy = 0;
                else
                    dummy = 1;
                ENDPOINT_DIR_ENUM eEndpointDir = (ENDPOINT_DIR_ENUM)dummy;

                if ((iEndpointAddress == uEndPoint) && eEndpointDir == eDir)
                    return i;
            }

            return NO_PIPENUM;
        }

        /// <summary>
        /// This property returns the Unit ID of the connected device
        /// </summary>
        public uint UnitID
        {
            // Returns the value cached by the last GetUnitId, which is UNIT_ID_UNKNOWN until that
            // call succeeds.
            get { return m_uUnitId; }
        }

        /// <summary>
        /// This is the accessor for the raw EEPROM param data (32 bytes).
        /// </summary>
        /// <returns></returns>
        public unsafe byte* GetParamBuffer()
        {
            // Points into unmanaged memory owned by this object, and each GetParamRecord
            // overwrites it in place.
            return m_acParam;
        }
    }
}
