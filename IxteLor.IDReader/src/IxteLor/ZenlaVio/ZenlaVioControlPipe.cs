using System;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using Microsoft.Win32.Interop;

namespace IxteLor.ZenlaVio
{
    /// <summary>
    /// Control pipe for PS2000 and PS4000 ZenlaVio I/O
    /// </summary>
    public class ZenlaVioControlPipe : ZenlaVioPipe
    {
        static readonly ILog log = LogManager.GetLogger(typeof(ZenlaVioControlPipe));

        #region		Constants

        /// <summary>
        /// ZenlaVio control pipe access method
        /// </summary>
        private const uint ZENLAVIO_IOCTL_INDEX    = 0x00000; // Which specific ioctl

        public const uint FILE_DEVICE_UNKNOWN    = 0x00000022; // Unknown type
        public const uint FILE_DEVICE_HAL        = 0x00000101; // Hardware abstraction layer
        public const uint FILE_DEVICE_CONSOLE    = 0x00000102; // Console
        public const uint FILE_DEVICE_PSL        = 0x00000103; // PSL system

        public const uint METHOD_BUFFERED        = 0x00000000; // All 4 methods for IoControl describe how to access the buffers if you need data. Note: they have nothing to do with reading and writing via IOCTL (use a real driver as below)
        public const uint METHOD_IN_DIRECT       = 0x00000001; // Use direct-in method
        public const uint METHOD_OUT_DIRECT      = 0x00000002; // Use direct-out method
        public const uint METHOD_NEITHER         = 0x00000003; // Caller must handle mapping

        public const uint FILE_ANY_ACCESS        = 0x00000000; // Don't care about access
        public const uint FILE_READ_ACCESS       = 0x00000001; // Only needed for...
        public const uint FILE_WRITE_ACCESS      = 0x00000002; // ...file (or device) objects


        /// <summary>
        /// ZenlaVio control request access codes
        /// </summary>
        internal const uint ZENLAVIO_CR_ACCESS_SRAM         = 0x000000A0; // Atmel SRAM- non-persistent memory
        internal const uint ZENLAVIO_CR_ACCESS_EEPROM       = 0x000000A2; // Atmel EEPROM- persistent, but limited to 100,000 writes
        internal const uint ZENLAVIO_CR_ACCESS_XRAM       = 0x000000A3;  // C8051 program EXTERNAL ram includes internal 128 bytes
        private const uint ZENLAVIO_CR_SCOPE_CONTROL        = 0x000000AC; // Internal data memory (128 bytes only)
        private const uint ZENLAVIO_CR_ACCESS_CONFIG        = 0x000000AF;
        internal const uint ZENLAVIO_CR_ACCESS_IDATA        = 0x000000B0; // PSL program data available to host-PC, is PSL program size 768 bytes
        internal const uint ZENLAVIO_BOOT_SIZE              = 0x00000020;
        internal const uint ZENLAVIO_UNIT_ID_OFFSET         = 0x0000001C; // Unit ID offset in configuration data

        /// <summary>
        /// ZenlaVio unit ID constant reflecting an error or invalid condition
        /// </summary>
        public const uint UNIT_ID_UNKNOWN = 0xFFFFFFFF; // Can't get valid unit id, or pipe is not valid

        /// <summary>
        /// ZenlaVio control pipe constants
        /// </summary>
        private const uint MAX_PIPES    = 8; // Max pipes supported by Cypress and OK5705 drivers- normal maximum allowed by USB host
        public const uint NO_PIPENUM    = 0xFF; // No matching pipenum found or no pipenum set

        /// <summary>
        /// ZenlaVio configuration constants
        /// </summary>
        internal const uint PARAM_SIZE           = 32;    // Bytes of persistent data
        internal const uint PARAM_EEROM_ADDRESS  = 0xFFFFFFE0; // USER AREA END
        private const uint USER_AREA_SIZE        = 0x80;    // Bytes available before the end at PARAM_EEROM_ADDRESS


        /// <summary>
        /// Control request IOCTLs
        /// </summary>
        private static readonly uint IOCTL_ZENLAVIO_GET_CONFIG_DESCRIPTOR = CTL_CODE(ZENLAVIO_IOCTL_INDEX); // Get USB configuration descriptor;
        private static readonly uint IOCTL_ZENLAVIO_RESET_DEVICE          = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 1);
        private static readonly uint IOCTL_ZENLAVIO_RESET_PIPE            = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 2);
        private static readonly uint IOCTL_ZENLAVIO_GET_STRING_DESCRIPTOR = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 3);
        internal static readonly uint IOCTL_ZENLAVIO_PUT_CONTROL_REQUEST  = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 4, METHOD_IN_DIRECT);
        internal static readonly uint IOCTL_ZENLAVIO_GET_CONTROL_REQUEST  = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 5, METHOD_OUT_DIRECT);
        internal static readonly uint IOCTL_ZENLAVIO_GET_DEBUG_INFO       = CTL_CODE(ZENLAVIO_IOCTL_INDEX + 6);

        #endregion Constants

        #region	Types

        /// <summary>
        /// Structure to receive the USB interface descriptor
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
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
        };

        /// <summary>
        /// Structure to receive the USB endpoint descriptor
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct USB_ENDPOINT_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bEndpointAddress;
            public byte bmAttributes;
            public ushort wMaxPacketSize;
            public byte bInterval;
        };

        /// <summary>
        /// Structure to receive the USB configuration descriptor
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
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
        };

        /// <summary>
        /// Structure used to decode string descriptor, access through unsafe Buffer
        /// </summary>
        internal class USB_STRING_DESCRIPTOR : BitfieldStruct
        {
            internal USB_STRING_DESCRIPTOR () : base (8 * 64) { }
            private byte bl;
            private byte bm;
            internal byte bLength
            {
                [Bitfield(0, 8)]
                get { return bl; }
                [Bitfield(0, 8)]
                set { bl = value; }
            }
            internal byte bDescriptorType
            {
                [Bitfield(8, 8)]
                get { return bm; }
                [Bitfield(8, 8)]
                set { bm = value; }
            }
        }
        #endregion      Types

        #region		Entry points into system managed code, imported functions

        /// <summary>
        /// Send a control code directly to a device driver
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "DeviceIoControl", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DeviceIoControl(
            IntPtr  hDevice,
            uint    dwIoControlCode,
            IntPtr  inBuffer,
            uint    nInBufferSize,
            IntPtr  outBuffer,
            uint    nOutBufferSize,
            ref  uint    pBytesReturned,
            [In] ref NativeOverlapped lpOverlapped
            );

        #endregion		Entry points into system managed code, imported functions

        #region		IOCTL-specific methods

        /// <summary>
        /// Code windows uses to identify IOCTLs
        /// </summary>
        public static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // Standard Windows IOCTL layout: device type in bits 16-31, access in 14-15, function
            // in 2-13, method in 0-1. With FILE_DEVICE_UNKNOWN and METHOD_BUFFERED function 1
            // gives 0x00220004.
            return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
        }

        #endregion	IOCTL-specific methods

        #region		IOCTL codes and embedded structures

        /// <summary>
        /// Code windows uses to identify IOCTLs for ZenlaVio
        /// </summary>
        private static uint CTL_CODE(uint Function, uint Method)
        {
            return CTL_CODE(FILE_DEVICE_UNKNOWN, Function, Method, FILE_ANY_ACCESS);
        }

        /// <summary>
        /// Code windows uses to identify IOCTLs for ZenlaVio
        /// </summary>
        private static uint CTL_CODE(uint Function)
        {
            return CTL_CODE(Function, METHOD_BUFFERED);
        }
        #endregion	IOCTL codes and embedded structures

        #region		Members

        /// <summary>
        /// USB Interface descriptor setting, captured on Open()
        /// </summary>
        private USB_INTERFACE_DESCRIPTOR m_usbInterfaceDesc = new USB_INTERFACE_DESCRIPTOR();

        /// <summary>
        /// USB Pipe descriptors, captured on Open()
        /// </summary>
        private USB_ENDPOINT_DESCRIPTOR[] m_aUsbEndpointDesc = new USB_ENDPOINT_DESCRIPTOR[MAX_PIPES];


        /// <summary>
        /// Buffer for PS2000 parameters
        /// </summary>
        unsafe private byte* m_acParam;
        
        /// <summary>
        /// The PS2000/4000's unit ID
        /// </summary>
        private uint m_uUnitId  = UNIT_ID_UNKNOWN;


        /// <summary>
        /// Remember power state- no error on power off to already power off instrument
        /// </summary>
        private bool m_bPowerState = false;
        #endregion	Members

        #region		Startup and shutdown

        /// <summary>
        /// Create a USB control pipe instance
        /// </summary>
        unsafe public ZenlaVioControlPipe(string mStrDevName):base(mStrDevName)
        {
            // Unmanaged memory so the block can be handed to DeviceIoControl as a raw pointer; it
            // is freed only in the finalizer.
            m_acParam = (byte*)Marshal.AllocHGlobal((int)PARAM_SIZE).ToPointer();

            int i;

            for(i = 0; i < PARAM_SIZE; i++)
            {
                m_acParam[i] = 0;
            }

            for(i = 0; i < MAX_PIPES; i++)
            {
                m_aUsbEndpointDesc[i] = new USB_ENDPOINT_DESCRIPTOR();
            }
        }

        /// <summary>
        /// Destructor for control pipe
        /// </summary>
        unsafe ~ZenlaVioControlPipe()
        {
            Marshal.FreeHGlobal(new IntPtr(m_acParam));
        }
        #endregion	Startup and shutdown

        #region		I/O operations

        /// <summary>
        /// Core USB I/O control method
        /// </summary>
        unsafe public bool IoControl(uint dwIoControlCode, byte* lpInBuffer, uint nInBufferSize, byte* lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned)
        {
            bool    bSuccess;

            lpBytesReturned = 0;

            // An invalid handle fails without calling Windows, leaving lpBytesReturned at zero.
            if((int)m_hHandleUSB == -1)
            {
                return false;
            }

            bSuccess = DeviceIoControl(m_hHandleUSB, dwIoControlCode, new IntPtr(lpInBuffer), nInBufferSize, new IntPtr(lpOutBuffer), nOutBufferSize, ref lpBytesReturned,ref m_sOverlap);
            // Waits for the overlapped request to finish and updates the success flag and byte
            // count.
            AwaitUsbIo(ref bSuccess,ref lpBytesReturned);

            if(!bSuccess)
            {
                // Read right after the wait so no other call overwrites the last Win32 error.
                int nError = Marshal.GetLastWin32Error();
                string sz = ResultWin32.GetErrorName(nError);
                LogString(string.Format("DeviceIoControl error: 0x{0:x} - {1}",nError,sz));
            }

            return bSuccess;
        }
        #endregion	I/O operations

        #region		User configuration data support

        /// <summary>
        /// Open the control pipe
        /// </summary>
        public bool DoOpenPipe()
        {
            return DoOpenPipe(UNIT_ID_UNKNOWN);
        }

        /// <summary>
        /// Open the control pipe
        /// </summary>
        public override bool DoOpenPipe(uint uPipe)
        {
            bool bRc = base.DoOpenPipe(uPipe);

            if(!bRc)
            {
                return false;
            }

            // A caller-supplied pipe skips the descriptor read; endpoint tables then stay empty
            // and GetPipeNum finds nothing.
            if(UNIT_ID_UNKNOWN != uPipe)
            {
                return true; // Already known we don't need to know it
            }

            return GetPipeInfo();
        }

        /// <summary>
        /// Exchange buffer data with the instrument using the specified pipe
        /// </summary>
        unsafe private bool BufferExchange(uint ioctl,uint uVendorCommand, byte * pBuf, uint uLen, uint uOffset)
        {
            uint  uLengthReturned = 0;
            ZENLAVIO_CONTROL_REQUEST sRequest = new ZENLAVIO_CONTROL_REQUEST();

            sRequest.bRequest = (byte)uVendorCommand;
            // The offset is truncated to 16 bits; PARAM_EEROM_ADDRESS 0xFFFFFFE0 goes out as
            // 0xFFE0.
            sRequest.wOffset  = (ushort)uOffset;

            // The request header is the input buffer and pBuf is the data buffer; the transfer
            // direction comes from the IOCTL's METHOD_IN_DIRECT or METHOD_OUT_DIRECT.
            bool bRc = IoControl(ioctl,sRequest.Buffer,(uint)sRequest.Length,pBuf,uLen,out uLengthReturned);

            return bRc;
        }

        /// <summary>
        /// Read an instrument buffer using the specified pipe
        /// </summary>
        unsafe public bool GetBuffer(uint uVendorCommand, byte * pBuf, uint uLen, uint uOffset)
        {
            return BufferExchange(IOCTL_ZENLAVIO_GET_CONTROL_REQUEST,uVendorCommand,pBuf,uLen,uOffset);
        }

        /// <summary>
        /// Write an instrument buffer using the specified pipe
        /// </summary>
        unsafe public bool LoadBuffer(uint uVendorCommand, byte * pBuf, uint uLen, uint uOffset)
        {
            return BufferExchange(IOCTL_ZENLAVIO_PUT_CONTROL_REQUEST,uVendorCommand,pBuf,uLen,uOffset);
        }

        /// <summary>
        /// Do configbuffer exchange with instrument
        /// </summary>
        unsafe public bool ControlExchange(byte * pCmdBuf,uint uCmdLen,byte * pRspBuf,uint uRspLen)
        {
            // Send request
            if(!LoadBuffer(ZENLAVIO_CR_ACCESS_CONFIG,pCmdBuf,uCmdLen,0))
            {
                return false;
            }

            // Get response
            if(!GetBuffer(ZENLAVIO_CR_ACCESS_CONFIG,pRspBuf,uRspLen,0))
            {
                return false;
            }
            
            return true;
        }
            
        /// <summary>
        /// Check for valid config block address request
        /// </summary>
        public bool ValidUserRecordAddress(uint uByteOffsetFromUserEnd, uint uByteLength, ref uint uOffset)
        {
            // Both checks also keep the later subtraction from PARAM_EEROM_ADDRESS inside the
            // 0x80-byte user area.
            if(uByteLength > USER_AREA_SIZE)
            {
                return false;
            }

            if(uByteOffsetFromUserEnd > USER_AREA_SIZE)
            {
                return false;
            }

            // The record runs upward from its start, so its length may not exceed the distance
            // back from the end or it would overlap the parameter block.
            if(uByteLength > uByteOffsetFromUserEnd)
            {
                return false; // Buffer end would fall after PARAM_EEROM_ADDRESS
            }
            
            // Zero length is refused so no empty EEPROM transfer is ever issued.
            if(uByteLength == 0)
            {
                return false;
            }

            // Records are addressed backwards from PARAM_EEROM_ADDRESS; e.g. offset 0x10 gives
            // 0xFFFFFFD0, so a 0x10-byte record ends exactly where the parameter block starts.
            // Callers get this value through the 16-bit wOffset, so only the low 16 bits reach the
            // device.
            uOffset = PARAM_EEROM_ADDRESS - uByteOffsetFromUserEnd;

            return true;
        }

        /// <summary>
        /// Read the specified user record
        /// </summary>
        unsafe public bool GetUserRecord(uint uByteOffsetFromUserEnd, uint uByteLength, byte* pvBuf)
        {
            bool bRc;

            uint uOffset=0;

            // Init for failure
            for(uint uIndex=0; uIndex < uByteLength; uIndex++)
                pvBuf[uIndex] = 0xFF;

            if(!ValidUserRecordAddress(uByteOffsetFromUserEnd, uByteLength, ref uOffset))
            {
                return false;
            }

            bRc = GetBuffer(ZENLAVIO_CR_ACCESS_EEPROM, pvBuf, uByteLength, uOffset);

            if(!bRc)
            {
                return false;
            }

            // Read a second time
            bRc = GetBuffer(ZENLAVIO_CR_ACCESS_EEPROM, pvBuf, uByteLength, uOffset);

            return bRc;
        }

        /// <summary>
        /// Write the specified user record
        /// </summary>
        unsafe public bool PutUserRecord(uint uByteOffsetFromUserEnd, uint uByteLength, byte* pvBuf)
        {
            uint uOffset = 0;

            if(!ValidUserRecordAddress(uByteOffsetFromUserEnd, uByteLength, ref uOffset))
            {
                return false; // Address validity test
            }

            // Reading the unit ID makes its own EEPROM request and refreshes m_acParam and
            // m_uUnitId. It is used only for logging and does not stop the write.
            uint unitId = GetUnitId();

            log.InfoFormat("StoringUserRecord @ {0} [{1}] on Unit {2}", uByteOffsetFromUserEnd, BufferPrinter.PrintBytes(pvBuf, uByteLength), unitId);

            bool bRc = LoadBuffer(ZENLAVIO_CR_ACCESS_EEPROM, pvBuf, uByteLength, uOffset);
            if(!bRc)
            {
                log.ErrorFormat("ErrorStoringUserRecord @ {0} on Unit {1}", uByteOffsetFromUserEnd, unitId);
            }

            return bRc;
        }

        /// <summary>
        /// Get instrument configuration (unit id, PIPE SELECTION ETC) from the PS2000
        /// </summary>
        unsafe public bool GetParamRecord()
        {
            int i;

            // 0xFF fill means a failed read leaves the unit id as UNIT_ID_UNKNOWN (0xFFFFFFFF)
            // rather than old data.
            for(i=0; i < PARAM_SIZE; i++)
            {
                m_acParam[i] = 0xFF;
            }
            
            bool bRc = GetBuffer(ZENLAVIO_CR_ACCESS_EEPROM, m_acParam, PARAM_SIZE, PARAM_EEROM_ADDRESS);

            if(bRc)
            {
                return true;
            }

            // Retry once, because this command fails when the instrument has just been powered on
            bRc = GetBuffer(ZENLAVIO_CR_ACCESS_EEPROM, m_acParam, PARAM_SIZE, PARAM_EEROM_ADDRESS);

            return bRc;
        }

        /// <summary>
        /// Do PS4000 query for the unit id this PS4000 will always respond in syntax same as PS2000
        /// </summary>
        unsafe public uint GetUnitId()
        {
            // Reset first so UnitID never reports a previous unit after a failed read.
            m_uUnitId = UNIT_ID_UNKNOWN;

            bool bRc = GetParamRecord();

            if(!bRc)
            {
                return m_uUnitId;
            }

            // Reads 4 bytes at offset 0x1C, the last 4 bytes of the 32-byte parameter block, in
            // host byte order.
            m_uUnitId = *(uint *)(m_acParam+ZENLAVIO_UNIT_ID_OFFSET);
            
            return m_uUnitId;
        }
        #endregion	User configuration data support

        #region		Descriptor requests

        /// <summary>
        /// Read string descriptors
        /// </summary>
        unsafe public string GetStringDescriptor(uint uStringIndex)
        {
            uint  uBytesRead;
            USB_STRING_DESCRIPTOR sDesc = new USB_STRING_DESCRIPTOR();
            // Cleared so a stale length is never trusted if the driver writes nothing.
            sDesc.bLength = 0;

            var nLangId = uStringIndex; // Language code is put here

            // The index is passed as the 4-byte input buffer; the reply lands in the 64-byte
            // descriptor buffer set up by the base constructor (8 * 64 bits).
            bool bRc = IoControl(IOCTL_ZENLAVIO_GET_STRING_DESCRIPTOR, (byte*)&nLangId, sizeof(uint), sDesc.Buffer ,(uint)sDesc.Length, out uBytesRead);

            if(!bRc)
            {
                return null; // Request failed
            }

            byte byDescriptorLength = sDesc.bLength;

            // bLength comes from the device, so a reply shorter than the length it claims is
            // rejected rather than reading stale buffer bytes, and so is one without the 2-byte
            // header.
            if(uBytesRead < byDescriptorLength || byDescriptorLength < 2)
            {
                return null; // We didn't receive what we expected?!
            }

            // The string starts after the 2-byte header (bLength, bDescriptorType) and is UTF-16,
            // so the character count is (bLength/2)-1; e.g. bLength 18 gives 16 payload bytes, 8
            // characters.
            return(Marshal.PtrToStringUni(new IntPtr(sDesc.Buffer+2), (byDescriptorLength/2)-1));
        }

        /// <summary>
        /// Get pipe infoUSB device endpoints and interface (USB CONTROL ENDPOINT 0)
        /// </summary>
        unsafe public bool GetPipeInfo()
        {
            uint uBytesRead;
            bool bRc;
            byte* pbyBuffer;

            if((int)m_hHandleUSB == -1)
            {
                return false;
            }

            // 512 bytes caps the configuration descriptor read; extra descriptors past that are
            // not seen.
            IntPtr pBuffer = Marshal.AllocHGlobal(512);

            try
            {
                pbyBuffer = (byte*)pBuffer.ToPointer();

                bRc = IoControl(IOCTL_ZENLAVIO_GET_CONFIG_DESCRIPTOR, null, 0, pbyBuffer, 512, out uBytesRead);

                if(!bRc)
                {
                    return false;
                }

                if(uBytesRead < sizeof(USB_CONFIGURATION_DESCRIPTOR))
                {
                    return false;
                }

                USB_CONFIGURATION_DESCRIPTOR sUsbConfigurationDesc = (USB_CONFIGURATION_DESCRIPTOR) Marshal.PtrToStructure(new IntPtr(pbyBuffer), typeof(USB_CONFIGURATION_DESCRIPTOR));

                // Each step advances by the device-reported bLength and checks it against the
                // bytes left, so a bad length never walks past the buffer. A bLength of 0 would
                // not advance.
                uint uLengthToAdvance = sUsbConfigurationDesc.bLength;
                
                if(uLengthToAdvance > uBytesRead)
                {
                    return false;
                }
                
                uBytesRead -= uLengthToAdvance;
                pbyBuffer  += uLengthToAdvance;
                
                if(uBytesRead < sizeof(USB_INTERFACE_DESCRIPTOR))
                {
                    return false;
                }

                USB_INTERFACE_DESCRIPTOR sUsbInterfaceDesc = (USB_INTERFACE_DESCRIPTOR) Marshal.PtrToStructure(new IntPtr(pbyBuffer), typeof(USB_INTERFACE_DESCRIPTOR));

                uLengthToAdvance = sUsbInterfaceDesc.bLength; 

                if(uLengthToAdvance > uBytesRead)
                {
                    return false;
                }
                
                uBytesRead -= uLengthToAdvance;
                pbyBuffer  += uLengthToAdvance;

                // The check comes after advancing but before saving, so a rejected interface
                // leaves the previous descriptor in place.
                if(sizeof(USB_INTERFACE_DESCRIPTOR) < uLengthToAdvance)// descriptor larger than struct expects, unexpected device
                {
                    return false;
                }

                m_usbInterfaceDesc = sUsbInterfaceDesc; // Save interface descriptor

                byte i;

                // Only the first MAX_PIPES endpoints are stored; the rest are ignored. Endpoints
                // are assumed to follow the interface descriptor directly.
                for(i=0; i < sUsbInterfaceDesc.bNumEndpoints; i++)
                {
                    if(i >= MAX_PIPES)
                    {
                        break;
                    }
                    
                    int nEndpointDescSize = sizeof(USB_ENDPOINT_DESCRIPTOR);

                    if(nEndpointDescSize > uBytesRead)
                    {
                        return false;
                    }
                    
                    USB_ENDPOINT_DESCRIPTOR sUsbEndpointDesc = (USB_ENDPOINT_DESCRIPTOR) Marshal.PtrToStructure(new IntPtr(pbyBuffer), typeof(USB_ENDPOINT_DESCRIPTOR));

                    uLengthToAdvance = sUsbEndpointDesc.bLength;

                    if(uLengthToAdvance > uBytesRead)
                    {
                        return false;
                    }

                    uBytesRead -= uLengthToAdvance;
                    pbyBuffer  += uLengthToAdvance;

                    // A longer endpoint descriptor is rejected; a shorter one is stored even
                    // though its struct was filled past its length.
                    if(uLengthToAdvance > nEndpointDescSize) // descriptor larger than struct expects, unexpected device
                    {
                        return false;
                    }

                    m_aUsbEndpointDesc[i] = sUsbEndpointDesc; // Save endpoint descriptor
                }

                return bRc;
            }
            finally
            {
                Marshal.FreeHGlobal(pBuffer);
            }
        }
        #endregion	Descriptor requests

        #region		Pipe commands

        /// <summary>
        /// Return pipe number of specified endpoint and direction
        /// </summary>
        public uint GetPipeNum(ENDPOINT_DIR_ENUM eDir, uint uEndPoint)
        {
            uint  i;

            if(uEndPoint == 0) // Endpoint 0 is the default control pipe and not on the endpoint list
            {
                // Returned instead of NO_PIPENUM so endpoint 0 is told apart from an endpoint not
                // found.
                return ushort.MaxValue; // Force exception
            }

            for(i=0; i < m_usbInterfaceDesc.bNumEndpoints; i++)
            {
                if(i >= MAX_PIPES)
                {
                    break;
                }

                USB_ENDPOINT_DESCRIPTOR sUsbEndpointDesc = m_aUsbEndpointDesc[i];

                // Low 4 bits of bEndpointAddress are the endpoint number and bit 7 is the
                // direction (set means IN); e.g. 0x82 is endpoint 2, direction 1.
                int nEndpointNum = (int)sUsbEndpointDesc.bEndpointAddress & 0x000F;
                int nEndpointDir = (((int)sUsbEndpointDesc.bEndpointAddress & 0x0080) == 0) ? 0 : 1;
                ENDPOINT_DIR_ENUM eEndpointDir = (ENDPOINT_DIR_ENUM) nEndpointDir;

                if(nEndpointNum == uEndPoint && eEndpointDir == eDir)
                {
                    // The pipe number is the endpoint's position in the interface descriptor
                    // order.
                    return i;
                }
            }

            return NO_PIPENUM; // No pipe num, invalid user or device error
        }
        #endregion	Pipe commands

        #region		Properties and internal access

        /// <summary>
        /// Return our unit id
        /// </summary>
        public uint UnitID  { get { return m_uUnitId; } }

        /// <summary>
        /// Access config record from within ZenlaVio driver
        /// </summary>
        unsafe public byte* GetParamBuffer()
        {
            // Points at the block the finalizer frees; it must not be kept past this object's
            // lifetime.
            return m_acParam;
        }
        #endregion	Properties and internal access
    }
}
