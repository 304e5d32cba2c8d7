using System;
using System.Runtime.InteropServices;
using System.Text;
using Telvanex.Drivers;


namespace Telvanex.Drivers
{
    internal static partial class uEye
    {
        internal struct SENSORINFO
        {
            internal ushort SensorID;						// e.g. IS_SENSOR_UI224X_C

            /// <summary>
            /// ByValTStr reserves a fixed inline buffer of SizeConst characters, counting the
            /// terminator. The managed string ends at the first null character, so at most 31
            /// characters arrive.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            internal string strSensorName;					// e.g. "UI224X-C"
            internal ushort nColorMode;						// e.g. IS_COLORMODE_BAYER

            internal Int32 nMaxWidth;						// width of sensor   (e.g.: 1280)
            internal Int32 nMaxHeight;						// height of sensor  (e.g.: 1024)
            /// <summary>
            /// Without a MarshalAs attribute, a bool field in a marshaled struct uses the 4-byte
            /// Win32 BOOL layout, not a single byte. Those four bytes are counted in the native
            /// size.
            /// </summary>
            internal bool bMasterGain;					// Sensor has hardware master gain
            internal bool bRGain;						// Sensor has hardware red gain
            internal bool bGGain;						// Sensor has hardware green gain
            internal bool bBGain;						// Sensor has hardware blue gain
            internal bool bGlobShutter;					// Sensor has a global shutter
            /// <summary>
            /// Printed raw in ToString. Divide by 100 for micrometres.
            /// </summary>
            internal ushort wPixelSize;						// e.g. 375 == 3.75µm

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            internal string reserved;						// currently unused
            public override string ToString()
            {
                var s = new StringBuilder();
                s.AppendLine("Sensor Name: " + strSensorName);
                s.AppendLine("Color Mode: " + nColorMode.ToString());
                s.AppendLine("Max Width: " + nMaxWidth.ToString());
                s.AppendLine("Max Height: " + nMaxHeight.ToString());
                s.AppendLine("Master Gain: " + bMasterGain.ToString());
                s.AppendLine("R Gain: " + bRGain.ToString());
                s.AppendLine("G Gain: " + bGGain.ToString());
                s.AppendLine("B Gain: " + bBGain.ToString());
                s.AppendLine("Global Shutter: " + bGlobShutter.ToString());
                s.AppendLine("Pixel Size: " + wPixelSize.ToString());

                return s.ToString();
            }
        }

        internal struct CAMINFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (12))]
            internal string SerNo;						// serial number of camera

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (20))]
            internal string id;					// camera ID (text)

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (10))]
            internal string Version;					// firmware version of camera

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (12))]
            internal string Date;

            internal byte Select;						// camera no for the DirectDrawLive Mode

            internal byte Type;						// camera type used (UEYE_CAMERA_TYPE_xxx)

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            internal string Reserverd;						// for future use
            public override string ToString()
            {
                var s = new StringBuilder();
                s.AppendLine("Serial Number: " + SerNo);
                s.AppendLine("ID: " + id);
                s.AppendLine("Version: " + Version);
                s.AppendLine("Date: " + Date);
                // Select is labelled CameraID in the output.
                s.AppendLine("CameraID: " + Select.ToString());
                s.AppendLine("Type: " + Type.ToString());

                return s.ToString();
            }
        }


        internal struct UEYE_ETH_DEVICE_INFO
        {
            /// <summary>
            /// Device heartbeat information.
            /// </summary>
            internal UEYE_ETH_DEVICE_INFO_HEARTBEAT infoDevHeartbeat;

            /// <summary>
            /// Device control information.
            /// </summary>
            internal UEYE_ETH_DEVICE_INFO_CONTROL infoDevControl;

            /// <summary>
            /// Ethernet adapter information.
            /// </summary>
            internal UEYE_ETH_ADAPTER_INFO infoAdapter;

            /// <summary>
            /// Driver information.
            /// </summary>
            internal UEYE_ETH_DRIVER_INFO infoDriver;
            /// <summary>
            /// Formats every nested block in turn. The nested MAC fields must already be filled by
            /// a native call, or the MAC formatting inside throws before any text is returned.
            /// </summary>
            public override string ToString()
            {
                var t = new StringBuilder();

                t.AppendLine("--- Heartbeat ---");
                t.AppendLine(infoDevHeartbeat.ToString());
                t.AppendLine("--- Control ---");
                t.AppendLine(infoDevControl.ToString());
                t.AppendLine("--- Adapter ---");
                t.AppendLine(infoAdapter.ToString());
                t.AppendLine("--- Driver ---");
                t.AppendLine(infoDriver.ToString());
                return t.ToString();
            }
        }
        /// <summary>
        /// Field order, sizes and the reserved_* padding must match the native layout byte for
        /// byte, because the whole struct is marshaled by value. Removing or resizing a reserved
        /// array shifts every later field, and values then read from the wrong offsets without any
        /// error.
        /// </summary>
        internal struct UEYE_ETH_DEVICE_INFO_HEARTBEAT
        {
            /// <summary>
            /// Device serial number in form "XXXXXXXXXX\0".
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            internal string abySerialNumber;

            /// <summary>
            /// Device type as defined in the device header file.
            /// </summary>
            internal byte byDeviceType;

            /// <summary>
            /// The camera ID of this device.
            /// </summary>
            internal byte byCameraID;

            /// <summary>
            /// The type of sensor of this device.
            /// </summary>
            internal ushort wSensorID;

            /// <summary>
            /// The storage size of memory addressable by Host in MB.
            /// </summary>
            internal ushort wSizeImgMem_MB;

            /// <summary>
            /// For DWORD alignment.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            internal byte[] reserved_1;

            /// <summary>
            /// Firmware version located in starter firmware.
            /// </summary>
            internal uint dwVerStarterFirmware;

            /// <summary>
            /// Firmware version of the runtime firmware.
            /// </summary>
            internal uint dwVerRuntimeFirmware;

            /// <summary>
            /// Current device status.
            /// </summary>
            internal uint dwStatus;

            /// <summary>
            /// For DWORD alignment.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal byte[] reserved_2;

            /// <summary>
            /// Temperature of sensor board in degree Celsius * 16. Convert value to degree Celsius with <see cref="TemperatureCelsius">TemperatureCelsius Property</see>.
            /// </summary>
            internal short wTemperature;

            /// <summary>
            /// Device linkspeed in MBit/s.
            /// </summary>
            internal ushort wLinkSpeed_Mb;

            /// <summary>
            /// Device MAC address (48 bits).
            /// </summary>
            internal UEYE_ETH_ADDR_MAC macDevice;

            /// <summary>
            /// For DWORD alignment.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            internal byte[] reserved_3;

            /// <summary>
            /// Persistent IP configuration.
            /// </summary>
            internal UEYE_ETH_IP_CONFIGURATION ipcfgPersistentIpCfg;

            /// <summary>
            /// Current IP configuration.
            /// </summary>
            internal UEYE_ETH_IP_CONFIGURATION ipcfgCurrentIpCfg;

            /// <summary>
            /// MAC address of the Host the device is paired with.
            /// </summary>
            internal UEYE_ETH_ADDR_MAC macPairedHost;

            /// <summary>
            /// For DWORD alignment.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            internal byte[] reserved_4;

            /// <summary>
            /// IPv4 address of current Host.
            /// </summary>
            internal UEYE_ETH_ADDR_IPV4 ipPairedHostIp;

            /// <summary>
            /// Range begin of IP auto configuration range in use. Reads as 0 if not enabled.
            /// </summary>
            internal UEYE_ETH_ADDR_IPV4 ipAutoCfgIpRangeBegin;

            /// <summary>
            /// Range end of IP auto configuration range in use. Reads as 0 if not enabled.
            /// </summary>
            internal UEYE_ETH_ADDR_IPV4 ipAutoCfgIpRangeEnd;

            /// <summary>
            /// User specific memory of 8 bytes. Can be set with the DEVICE_INFO_CMD_SET_USER_MEMORY command.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            internal byte[] abyUserSpace;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 84)]
            internal byte[] reserved_5;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] reserved_6;

            /// <summary>
            /// Temperature of sensor board in degrees celsius.
            /// </summary>
            internal double TemperatureCelsius
            {
                get
                {
                    // The high bits above the low four give whole degrees and the low nibble is
                    // added as tenths. For wTemperature = 0x01A5 (421), 421 >> 4 = 26 and 421 &
                    // 0x0F = 5, so this returns 26.5. The shift is on a signed short, so the sign
                    // of a negative raw value carries into the whole-degree part.
                    return (wTemperature >> 4) + (((wTemperature & 0x0F) / 10.0));
                }
            }

            public override string ToString()
            {
                var t = new StringBuilder();
                t.AppendLine($"Serial Number: {abySerialNumber}");
                t.AppendLine($"Device Type: 0x{byDeviceType:X2}");
                t.AppendLine($"Camera ID: {byCameraID}");
                t.AppendLine($"Sensor ID: {wSensorID}");
                t.AppendLine($"Image Memory Size: {wSizeImgMem_MB} MB");
                t.AppendLine($"Starter Firmware Version: {ToVersionString(dwVerStarterFirmware)}");
                t.AppendLine($"Runtime Firmware Version: {ToVersionString(dwVerRuntimeFirmware)}");
                t.AppendLine($"Status: 0x{dwStatus:X8}");
                t.AppendLine($"Temperature: {TemperatureCelsius:F1} °C");
                t.AppendLine($"Link Speed: {wLinkSpeed_Mb} Mbit/s");
                t.AppendLine($"MAC: {macDevice.ToString()}");
                t.AppendLine("Persistent IP configuration:");
                t.AppendLine(ipcfgPersistentIpCfg.ToString());
                t.AppendLine("Current IP configuration:");
                t.AppendLine(ipcfgCurrentIpCfg.ToString());
                t.AppendLine($"Host MAC: {macPairedHost.ToString()}");
                t.AppendLine($"Host IP: {ipPairedHostIp.ToString()}");
                t.AppendLine($"IP auto configuration range begin: {ipAutoCfgIpRangeBegin.ToString()}");
                t.AppendLine($"IP auto configuration range end: {ipAutoCfgIpRangeEnd.ToString()}");
                return t.ToString();
            }
        }

        /// <summary>
        /// UEYE_ETH_DEVICE_INFO_CONTROL structure.
        /// </summary>
        internal struct UEYE_ETH_DEVICE_INFO_CONTROL
        {
            /// <summary>
            /// Unique device ID.
            /// </summary>
            internal uint dwDeviceId;

            /// <summary>
            /// Current status of control authority.
            /// </summary>
            internal uint dwControlStatus;
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            internal byte[] reserved_1;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] reserved_2;
            public override string ToString()
            {
                var t = new StringBuilder();
                t.AppendLine($"Device ID: {dwDeviceId}");
                t.AppendLine($"Status: 0x{dwControlStatus:X8}");

                return t.ToString();
            }
        }
        internal struct UEYE_ETH_ADAPTER_INFO
        {
            /// <summary>
            /// Unique ID of the adapter as configured by OS.
            /// </summary>
            internal uint dwAdapterID;

            /// <summary>
            /// Adapter link speed in MBit/s.
            /// </summary>
            internal uint dwDeviceLinkspeed;

            /// <summary>
            /// Ethernet adapter's Ethernet configuration (see "Settings > Network > Ethernet > IPv4").
            /// </summary>
            internal UEYE_ETH_ETHERNET_CONFIGURATION ethcfg;

            /// <summary>
            /// State of DHCP - <c>true</c> == ON, <c>false</c> == OFF.
            /// </summary>
            internal bool bIsEnabledDHCP;						// IDS has changed it to BOOL

            /// <summary>
            /// Current IP auto configuration settings of the adapter.
            /// </summary>
            internal UEYE_ETH_AUTOCFG_IP_SETUP autoCfgIp;

            /// <summary>
            /// Indicates if the current IP range is longer than 1. If not, IP auto configuration is switched off by driver (bIsValidAutoCfgIpRange is <c>false</c>).
            /// </summary>
            internal bool bIsValidAutoCfgIpRange;					// IDS has changed it to BOOL

            /// <summary>
            /// Counter for the number of cameras the driver will try to connect (currently known + paired). 
            /// </summary>
            internal uint dwCntDevicesKnown;

            /// <summary>
            /// Counter for the number of cameras paired to driver.
            /// </summary>
            internal uint dwCntDevicesPaired;

            /// <summary>
            /// 16 bit wide bitfield indicating packet types the adapter will receive. Corresponds to OID_GEN_CURRENT_PACKET_FILTER of NDIS standard.
            /// </summary>
            internal ushort wPacketFilter;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 38)]
            internal byte[] reserved_3;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] reserved_4;
            public override string ToString()
            {
                var t = new StringBuilder();
                t.AppendLine($"Adapter ID: {dwAdapterID}");
                t.AppendLine($"Linkspeed: {dwDeviceLinkspeed} Mbit/s");
                t.AppendLine(ethcfg.ToString());
                t.AppendLine($"DHCP: {bIsEnabledDHCP}");
                t.AppendLine(autoCfgIp.ToString());
                t.AppendLine($"Valid IP auto configuration: {bIsValidAutoCfgIpRange}");
                t.AppendLine($"Devices known: {dwCntDevicesKnown}");
                t.AppendLine($"Devices paired: {dwCntDevicesPaired}");
                // X8 pads the 16-bit filter to eight hex digits, so the top four digits always
                // print as zero.
                t.AppendLine($"Package filter: 0x{wPacketFilter:X8}");
                
                return t.ToString();
            }
        }

        internal struct UEYE_ETH_DRIVER_INFO
        {
            /// <summary>
            /// Minimum driver version coded as 32 bit.
            /// </summary>
            internal uint dwMinVerStarterFirmware;

            /// <summary>
            /// Maximum driver version coded as 32 bit.
            /// </summary>
            internal uint dwMaxVerStarterFirmware;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            internal byte[] reserved_1;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] reserved_2;
            public override string ToString()
            {
                var t = new StringBuilder();
                t.AppendLine($"Min. driver version: {ToVersionString(dwMinVerStarterFirmware)}");
                t.AppendLine($"Max. driver version: {ToVersionString(dwMaxVerStarterFirmware)}");
                return t.ToString();
            }
        }
        internal struct UEYE_ETH_AUTOCFG_IP_SETUP
        {
            /// <summary>
            /// IPv4 begin of IP auto configuration range.
            /// </summary>
            internal UEYE_ETH_ADDR_IPV4 ipAutoCfgIpRangeBegin;

            /// <summary>
            /// IPv4 end of IP auto configuration range (may be invalid).
            /// </summary>
            internal UEYE_ETH_ADDR_IPV4 ipAutoCfgIpRangeEnd;

            /// <summary>
            /// Reserved for alignment.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal byte[] reserved;
            public override string ToString()
            {
                var t = new StringBuilder();
                t.AppendLine($"IP auto configuration range begin: {ipAutoCfgIpRangeBegin.ToString()}");
                t.AppendLine($"IP auto configuration range end: {ipAutoCfgIpRangeEnd.ToString()}");
                return t.ToString();
            }
        }
        internal struct UEYE_ETH_IP_CONFIGURATION
        {
            /// <summary>
            /// IPv4 address (address and netmask is invalid if 0).
            /// </summary>
            internal UEYE_ETH_ADDR_IPV4 ipAddress;

            /// <summary>
            /// IPv4 net mask.
            /// </summary>
            internal UEYE_ETH_ADDR_IPV4 ipSubnetMask;

            /// <summary>
            /// Reserved for alignment.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal byte[] reserved;
            public override string ToString()
            {
                var t = new StringBuilder();
                t.AppendLine($"IP: {ipAddress.ToString()}");
                t.AppendLine($"Subnet mask: {ipSubnetMask.ToString()}");
                return t.ToString();
            }
        }
        /// <summary>
        /// IPv4 address structure.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct UEYE_ETH_ADDR_IPV4
        {
            /// <summary>
            /// 1st octet.
            /// </summary>
            [FieldOffset(0)]
            internal byte by1;

            /// <summary>
            /// 2nd octet.
            /// </summary>
            [FieldOffset(1)]
            internal byte by2;

            /// <summary>
            /// 3rd octet.
            /// </summary>
            [FieldOffset(2)]
            internal byte by3;

            /// <summary>
            /// 4th octet.
            /// </summary>
            [FieldOffset(3)]
            internal byte by4;

            /// <summary>
            /// Directly assign a DWORD, i.e. \c ipv4.dwAddr = inet_addr("127.0.0.1").
            /// </summary>
            [FieldOffset(0)]
            internal uint dwAddr;
            public override string ToString()
            {
                // Prints the octets in field order, so the text follows the byte layout in memory,
                // not the numeric value of dwAddr.
                return $"{by1}.{by2}.{by3}.{by4}";
            }
        }

        /// <summary>
        /// MAC (Media Access Control) address structure.
        /// </summary>
        internal struct UEYE_ETH_ADDR_MAC
        {
            /// <summary>
            /// The native MAC is exactly six bytes inline. Changing SizeConst moves every field
            /// that follows it in the enclosing structures.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal byte[] abyOctet;
            public override string ToString()
            {
                // BitConverter.ToString gives hyphen-separated upper-case hex pairs, e.g.
                // "00-1A-2B-3C-4D-5E". It throws ArgumentNullException when abyOctet is null,
                // which is the case for a default-constructed struct that was never filled by a
                // native call.
                return BitConverter.ToString(abyOctet);
            }
        }

        /// <summary>
        ///  UEYE_ETH_ETHERNET_CONFIGURATION structure.
        /// </summary>
        internal struct UEYE_ETH_ETHERNET_CONFIGURATION
        {
            /// <summary>
            /// IPv4 configuration in effect.
            /// </summary>
            internal UEYE_ETH_IP_CONFIGURATION ipcfg;

            /// <summary>
            /// MAC address of network adapter.
            /// </summary>
            internal UEYE_ETH_ADDR_MAC mac;

            public override string ToString()
            {
                var t = new StringBuilder();
                t.AppendLine($"IP: {ipcfg.ToString()}");
                t.AppendLine($"Mac: {mac.ToString()}");
                return t.ToString();
            }
        }

        #region NativeMethods
        internal static class NativeMethods
        {
            #region DLL Import
            /// <summary>
            /// The one library name shared by every import and by IsDllInstalled.
            /// </summary>
            public const string dllName = "ueye_api_64.dll";
            
            [DllImportAttribute("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
            private static extern IntPtr LoadLibrary(string lpFileName);

            /// <summary>
            /// Gets information about the sensor of the uEye camera.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_GetSensorInfo(Int32 hCam, ref SENSORINFO pSensorInfo);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_GetNumberOfCameras(ref Int32 count);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_GetCameraList(ref UEYE_CAMERA_LIST pucl);

            /// <summary>
            /// Raw-buffer overload of is_GetCameraList. The buffer has to be big enough for the
            /// list header plus one entry of SizeOfCameraInfo bytes per camera.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_GetCameraList(byte[] list);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_GetCameraInfo(Int32 hCam, ref CAMINFO pInfo);

            /// <summary>
            /// ppcErr comes back as a native pointer, not a managed string, so the text has to be
            /// read with Marshal.PtrToStringAnsi.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            internal static extern Int32 is_GetError(Int32 hCam, ref Int32 pErr, ref IntPtr ppcErr);


            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_FreezeVideo(Int32 hCam, Int32 wait);
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetImageMem(Int32 hCam, IntPtr pcImg, Int32 id);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_ExitCamera(Int32 hCam);


            /// <summary>
            /// On success, phCam is overwritten with the handle that every other call in this class
            /// takes as hCam.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_InitCamera(ref Int32 phCam, IntPtr hwnd);


            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_ClearSequence(Int32 hCam);


            /// <summary>
            /// Returns the buffer pointer and its id through out parameters. Both are needed later
            /// by is_SetImageMem, is_AddToSequence and the sequence-buffer lock calls.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_AllocImageMem(Int32 hCam, Int32 width, Int32 height, Int32 bits, out IntPtr ppcImg, out Int32 pid);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_AddToSequence(Int32 hCam, IntPtr pMem, Int32 nId);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetExternalTrigger(Int32 hCam, Int32 nTriggerMode);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetDisplayMode(Int32 hCam, Int32 mode);

            /// <summary>
            /// nNum and pcMem identify the buffer to lock. is_UnlockSeqBuf takes the same pair to
            /// release it.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_LockSeqBuf(Int32 hCam, Int32 nNum, IntPtr pcMem);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_UnlockSeqBuf(Int32 hCam, Int32 nNum, IntPtr pcMem);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetColorMode(Int32 hCam, Int32 ColorMode);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetAutoParameter(Int32 hCam, Int32 param, ref Double pval1, ref Double pval2);
            /// <summary>
            /// Binds to the same native is_PixelClock export under another managed name. C# cannot
            /// overload two methods that differ only by ref versus out, so the setter needs its own
            /// name.
            /// </summary>
            [DllImport(dllName, EntryPoint = "is_PixelClock", CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_PixelClockSet(Int32 hCam, UInt32 nCommand, ref UInt32 pParam, UInt32 nSizeOfParam = 4);

            /// <summary>
            /// The default nSizeOfParam of 4 equals sizeof(UInt32) and must stay in step with the
            /// type of pParam.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_PixelClock(Int32 hCam, UInt32 nCommand, out UInt32 pParam, UInt32 nSizeOfParam = 4);

            /// <summary>
            /// For the array form, nSizeOfParam is a byte count, i.e. element count * 4, not the
            /// number of elements.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_PixelClock(Int32 hCam, UInt32 nCommand, UInt32[] pParam, UInt32 nSizeOfParam);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetHardwareGain(Int32 hCam, Int32 nMaster, Int32 nRed, Int32 nGreen, Int32 nBlue);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_ResetToDefault(Int32 hCam);

            /// <summary>
            /// The double and int overloads call the same export. cbSizeOfParam must be 8 for the
            /// double form and 4 for the int form to match what is passed.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_Exposure(Int32 hCam, Int32 nCommand, ref Double pParam, Int32 cbSizeOfParam);
            /// <summary>
            /// Same native call as the overload above; only the parameter width differs.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_Exposure(Int32 hCam, Int32 nCommand, ref Int32 pParam, Int32 cbSizeOfParam);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetRopEffect(Int32 hCam, Int32 effect, Int32 param, Int32 reserved);
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetGainBoost(Int32 hCam, Int32 mode);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_GetFrameTimeRange(Int32 hCam, ref Double min, ref Double max, ref Double intervall);
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_SetFrameRate(Int32 hCam, Double FPS, out Double newFPS);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_Gamma(Int32 hCam, UInt32 nCommand, ref Int32 nGamma, Int32 cbSizeOfParam);


            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_GetFramesPerSecond(Int32 hCam, out Double dblFPS);

            /// <summary>
            /// This call returns UInt32, not Int32 like the others, so its result is not compared
            /// with IS_SUCCESS in the same way.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern UInt32 is_CameraStatus(Int32 hCam, Int32 nInfo, UInt32 ulValue);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_CaptureStatus(Int32 hCam, UInt32 nCommand, ref UEYE_CAPTURE_STATUS_INFO pParam, UInt32 nSizeOfParam);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_DeviceFeature(Int32 hCam, UInt32 nCommand, out double pParam, UInt32 cbSizeOfParam);

            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_DeviceFeature(Int32 hCam, UInt32 nCommand, out UInt32 pParam, UInt32 cbSizeOfParam);

            /// <summary>
            /// cbSizeOfParam should be Marshal.SizeOf(typeof(UEYE_ETH_DEVICE_INFO)), so the native
            /// side writes into a block of the size the marshaler expects.
            /// </summary>
            [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
            internal static extern Int32 is_DeviceInfo(Int32 hCam, UInt32 nCommand, ref UEYE_ETH_DEVICE_INFO pParam, UInt32 cbSizeOfParam);


            #endregion

            #region Properties

            internal static bool IsDllInstalled
            {
                get
                {
                    // Calls LoadLibrary again on every read. It returns true if the loader can
                    // find and load the library by that name.
                    return LoadLibrary(NativeMethods.dllName) != IntPtr.Zero;                
                }
            }
            #endregion
        }
        #endregion  //NativeMethods
        internal struct AUTO_BRIGHT_STATUS
        {
            internal int curValue;
            internal int curError;
            internal int curController;
            internal int curCtrlStatus;
        }
        internal struct AUTO_WB_CHANNEL_STATUS
        {
            internal int curValue;
            internal int curError;
            internal int curCtrlStatus;
        }
        internal struct AUTO_WB_STATUS
        {
            internal int curController;
            internal AUTO_WB_CHANNEL_STATUS RedChannel;
            internal AUTO_WB_CHANNEL_STATUS GreenChannel;
            internal AUTO_WB_CHANNEL_STATUS BlueChannel;
        }
        internal struct UEYE_AUTO_INFO
        {
            internal int AutoAbility;
            internal AUTO_BRIGHT_STATUS sBrightCtrlStatus;
            internal AUTO_WB_STATUS sWBCtrlStatus;
            internal string reserved;
        }
        /// <summary>
        /// Sequential layout with inline strings and arrays. SerialNumber and ModelName take 16
        /// characters each and FullModelName takes 32, all counting the terminator, so longer
        /// native text is cut at SizeConst - 1.
        /// </summary>
        private struct UEYE_CAMERA_INFO
        {
            internal Int32 dwCameraID;
            internal Int32 dwDeviceID;
            internal Int32 dwSensorID;
            internal Int32 dwInUse;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            internal string SerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            internal string ModelName;
            internal Int32 dwStatus;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I4, SizeConst = 2)]
            internal Int32[] dwReserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            internal string FullModelName;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I4, SizeConst = 5)]
            internal Int32[] dwReserved2;
        }

        /// <summary>
        /// Only the count is read from managed code. The IntPtr field pads the struct to its native
        /// size.
        /// </summary>
        internal struct UEYE_CAMERA_LIST
        {
            internal Int64 dwCount;
            private IntPtr unused;
        }



        /// <summary>
        /// Computed once when the class is initialised, from the marshaled layout of
        /// UEYE_CAMERA_INFO. Any change to that struct's fields changes this size and every buffer
        /// sized from it.
        /// </summary>
        internal static int SizeOfCameraInfo = Marshal.SizeOf(typeof(UEYE_CAMERA_INFO));
        internal struct UEYE_CAPTURE_STATUS_INFO
        {
            internal Int32 dwCapStatusCnt_Total;

            /// <summary>
            /// U1 makes each char a single byte natively, so this is a 60-byte block even though
            /// managed chars are two bytes wide.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 60)]
            internal char[] reserved;

            /// <summary>
            /// Fixed 256-entry counter table marshaled inline after the reserved block. Its
            /// position depends on the 60-byte size above.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I4, SizeConst = 256)]
            internal Int32[] adwCapStatusCnt_Detail;
        }
        /// <summary>
        /// Success value returned by the Int32-returning native calls above.
        /// </summary>
        public const int IS_SUCCESS = 0;
        public const int IS_NO_SUCCESS = -1;
        public const int IS_USE_DEVICE_ID = 0x8000;

        /// <summary>
        /// Command value passed to is_DeviceInfo to fill a UEYE_ETH_DEVICE_INFO.
        /// </summary>
        public const UInt32 IS_DEVICE_INFO_CMD_GET_DEVICE_INFO = 0x02010001;
        /// <summary>
        /// Shared by the ToString methods of the nested Ethernet structs to print packed firmware
        /// and driver versions.
        /// </summary>
        private static string ToVersionString(uint version)
        {
            // Splits a packed 32-bit version into the top byte, the next byte and the low 16 bits,
            // in that order. For 0x04030102 this gives "4.3.258", because the low word 0x0102 is
            // printed as one decimal number, not as two bytes.
            return $"{(version >> 24) & 0xFF}.{(version >> 16) & 0xFF}.{(version & 0xFFFF)}";
        }
    }
}
