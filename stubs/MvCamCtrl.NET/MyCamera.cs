// Stand-in for the Hikrobot camera SDK class MyCamera (MvCamCtrl.NET): the members HikrobotVideoDriver
// (Telvanex.Shared) calls, with the device info struct it is created from. A handle is created for a camera listed
// in Devices (by MAC address); each camera keeps its feature values (width, height, pixel format,
// exposure, gain and their auto modes), which can be set and read back, and while it grabs, each frame is
// a blank (black) BGR8 image of its width and height. The device enumeration members Telvanex.Drivers.Hikrobot calls are in
// MyCamera.Enumeration.cs.
using System.Runtime.InteropServices;

namespace MvCamCtrl.NET
{
    public partial class MyCamera
    {
        public const int MV_OK = 0;
        public const int MV_E_HANDLE = unchecked((int)0x80000000);
        /// <summary>A call the camera's state does not allow yet (not open, not grabbing, or grabbing).</summary>
        public const int MV_E_CALLORDER = unchecked((int)0x80000003);
        public const int MV_E_PARAMETER = unchecked((int)0x80000004);
        /// <summary>No such camera, or no frame.</summary>
        public const int MV_E_NODATA = unchecked((int)0x80000007);

        /// <summary>Feature values of each listed camera, by MAC address; kept while the program runs.</summary>
        private static readonly Dictionary<ulong, Dictionary<string, float>> cameraValues = new Dictionary<ulong, Dictionary<string, float>>();

        /// <summary>Ranges of the float features.</summary>
        private static readonly Dictionary<string, (float Min, float Max)> ranges = new Dictionary<string, (float, float)>
        {
            ["ExposureTime"] = (15f, 1000000f),
            ["Gain"] = (0f, 20f),
        };

        private Dictionary<string, float> values;
        private bool isOpen, isGrabbing;

        public enum MvGvspPixelType : uint
        {
            PixelType_Gvsp_BGR8_Packed = 0x02180015
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO
        {
            public uint nMacAddrHigh;
            public uint nMacAddrLow;
            public uint nTLayerType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public uint[] nReserved;
            public SPECIAL_INFO SpecialInfo;

            [StructLayout(LayoutKind.Sequential)]
            public struct SPECIAL_INFO
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)]
                public byte[] stGigEInfo;
            }
        }

        public struct MVCC_INTVALUE
        {
            public uint nCurValue;
        }

        public struct MVCC_FLOATVALUE
        {
            public float fCurValue;
            public float fMax;
            public float fMin;
        }

        public struct MVCC_ENUMVALUE
        {
            public uint nCurValue;
        }

        public struct MV_FRAME_OUT_INFO_EX
        {
            public ushort nWidth;
            public ushort nHeight;
            public uint nFrameLen;
        }

        public struct MV_FRAME_OUT
        {
            public IntPtr pBufAddr;
            public MV_FRAME_OUT_INFO_EX stFrameInfo;
        }

        public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDevInfo)
        {
            ulong mac = (ulong)stDevInfo.nMacAddrHigh << 32 | stDevInfo.nMacAddrLow;
            if (!Devices.Any(d => ((ulong)d.nMacAddrHigh << 32 | d.nMacAddrLow) == mac))
            {
                return MV_E_NODATA;
            }
            lock (cameraValues)
            {
                if (!cameraValues.TryGetValue(mac, out values))
                {
                    values = cameraValues[mac] = new Dictionary<string, float>
                    {
                        ["Width"] = 1280, ["Height"] = 1024, ["PixelFormat"] = (uint)MvGvspPixelType.PixelType_Gvsp_BGR8_Packed,
                        ["ExposureTime"] = 10000, ["Gain"] = 0, ["ExposureAuto"] = 0, ["GainAuto"] = 0,
                    };
                }
            }
            return MV_OK;
        }

        public int MV_CC_DestroyDevice_NET()
        {
            if (values == null)
            {
                return MV_E_HANDLE;
            }
            MV_CC_CloseDevice_NET();
            values = null;
            return MV_OK;
        }

        public int MV_CC_OpenDevice_NET()
        {
            if (values == null)
            {
                return MV_E_HANDLE;
            }
            isOpen = true;
            return MV_OK;
        }

        public int MV_CC_CloseDevice_NET()
        {
            if (!isOpen)
            {
                return MV_E_CALLORDER;
            }
            isGrabbing = isOpen = false;
            return MV_OK;
        }

        public int MV_CC_StartGrabbing_NET() => Opened(() => isGrabbing = true);

        public int MV_CC_StopGrabbing_NET() => Opened(() => isGrabbing = false);

        public int MV_CC_GetIntValue_NET(string strKey, ref MVCC_INTVALUE pstValue)
        {
            var value = new MVCC_INTVALUE();
            int result = Opened(() => value.nCurValue = (uint)values[strKey]);
            pstValue = value;
            return result;
        }

        /// <summary>Width and height take effect on the frames grabbed from then on.</summary>
        public int MV_CC_SetIntValue_NET(string strKey, uint nValue) => isGrabbing ? MV_E_CALLORDER : Set(strKey, nValue);

        public int MV_CC_GetFloatValue_NET(string strKey, ref MVCC_FLOATVALUE pstValue)
        {
            var value = new MVCC_FLOATVALUE();
            int result = Opened(() => value = new MVCC_FLOATVALUE { fCurValue = values[strKey], fMin = ranges[strKey].Min, fMax = ranges[strKey].Max });
            pstValue = value;
            return result;
        }

        public int MV_CC_SetFloatValue_NET(string strKey, float fValue) =>
            ranges.TryGetValue(strKey, out var range) && (fValue < range.Min || fValue > range.Max) ? MV_E_PARAMETER : Set(strKey, fValue);

        public int MV_CC_GetEnumValue_NET(string strKey, ref MVCC_ENUMVALUE pstValue)
        {
            var value = new MVCC_ENUMVALUE();
            int result = Opened(() => value.nCurValue = (uint)values[strKey]);
            pstValue = value;
            return result;
        }

        public int MV_CC_SetEnumValue_NET(string strKey, uint nValue) => Set(strKey, nValue);

        /// <summary>A blank BGR8 frame of the camera's width and height, in native memory until it is freed.</summary>
        public int MV_CC_GetImageBuffer_NET(ref MV_FRAME_OUT pFrame, int nMsec)
        {
            if (!isGrabbing)
            {
                return MV_E_CALLORDER;
            }
            var info = new MV_FRAME_OUT_INFO_EX { nWidth = (ushort)values["Width"], nHeight = (ushort)values["Height"] };
            info.nFrameLen = (uint)(info.nWidth * info.nHeight * 3);
            pFrame = new MV_FRAME_OUT { pBufAddr = Marshal.AllocHGlobal((int)info.nFrameLen), stFrameInfo = info };
            Marshal.Copy(new byte[info.nFrameLen], 0, pFrame.pBufAddr, (int)info.nFrameLen);
            return MV_OK;
        }

        public int MV_CC_FreeImageBuffer_NET(ref MV_FRAME_OUT pFrame)
        {
            if (pFrame.pBufAddr == IntPtr.Zero)
            {
                return MV_E_PARAMETER;
            }
            Marshal.FreeHGlobal(pFrame.pBufAddr);
            pFrame.pBufAddr = IntPtr.Zero;
            return MV_OK;
        }

        private int Set(string key, float value) => Opened(() => values[key] = values.ContainsKey(key) ? value : throw new KeyNotFoundException());

        /// <summary>Runs a feature access on an open camera; an unknown feature answers MV_E_PARAMETER.</summary>
        private int Opened(Action access)
        {
            if (!isOpen)
            {
                return MV_E_HANDLE;
            }
            lock (cameraValues)
            {
                try
                {
                    access();
                }
                catch (KeyNotFoundException)
                {
                    return MV_E_PARAMETER;
                }
            }
            return MV_OK;
        }
    }
}
