// Stand-in for the device enumeration of the Hikrobot camera SDK (MyCamera, MvCamCtrl.NET), as
// HikrobotCameraEnumerator (Telvanex.Drivers.Hikrobot) calls it. A program finds one GigE camera attached, at 169.254.100.111 (an address
// the enumerator keeps); a test may add its own cameras to Devices or remove them.
using System.Runtime.InteropServices;

namespace MvCamCtrl.NET
{
    public partial class MyCamera
    {
        public const uint MV_GIGE_DEVICE = 0x00000001;
        public const uint MV_USB_DEVICE = 0x00000004;
        public const uint MV_ACCESS_Exclusive = 1;

        /// <summary>The cameras "attached" to this stand-in: from the start, one GigE camera at 169.254.100.111.</summary>
        public static readonly List<MV_CC_DEVICE_INFO> Devices = new List<MV_CC_DEVICE_INFO> { GigECamera(0x00111C02646F, 0xA9FE646F) };

        private static readonly List<IntPtr> enumerated = new List<IntPtr>();

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO_LIST
        {
            public uint nDeviceNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public IntPtr[] pDeviceInfo;
        }

        /// <summary>The start of the GigE part of a device info, up to the current IP address.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MV_GIGE_DEVICE_INFO
        {
            public uint nIpCfgOption;
            public uint nIpCfgCurrent;
            public uint nCurrentIp;
        }

        /// <summary>
        /// Lists the attached cameras of the given transport layers as native device infos, which
        /// stay valid until the next enumeration.
        /// </summary>
        public static int MV_CC_EnumDevices_NET(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
        {
            lock (enumerated)
            {
                enumerated.ForEach(Marshal.FreeHGlobal);
                enumerated.Clear();
                stDevList.pDeviceInfo = new IntPtr[256];
                foreach (MV_CC_DEVICE_INFO device in Devices.Where(d => (d.nTLayerType & nTLayerType) != 0).Take(256))
                {
                    IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf<MV_CC_DEVICE_INFO>());
                    Marshal.StructureToPtr(device, p, false);
                    stDevList.pDeviceInfo[enumerated.Count] = p;
                    enumerated.Add(p);
                }

                stDevList.nDeviceNum = (uint)enumerated.Count;
                return MV_OK;
            }
        }

        /// <summary>Nothing else holds the stand-in's cameras, so each can be opened in any mode.</summary>
        public static bool MV_CC_IsDeviceAccessible_NET(ref MV_CC_DEVICE_INFO stDevInfo, uint nAccessMode) => true;

        /// <summary>A GigE camera's device info: its MAC address and its current IP address (first octet in the high byte).</summary>
        private static MV_CC_DEVICE_INFO GigECamera(ulong mac, uint ip)
        {
            var gigE = new byte[540];
            BitConverter.GetBytes(ip).CopyTo(gigE, Marshal.OffsetOf<MV_GIGE_DEVICE_INFO>(nameof(MV_GIGE_DEVICE_INFO.nCurrentIp)).ToInt32());
            return new MV_CC_DEVICE_INFO
            {
                nMacAddrHigh = (uint)(mac >> 32), nMacAddrLow = (uint)mac, nTLayerType = MV_GIGE_DEVICE, nReserved = new uint[4],
                SpecialInfo = { stGigEInfo = gigE },
            };
        }

        public static object ByteToStruct(byte[] bytes, Type type)
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
