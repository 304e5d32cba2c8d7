// Stand-in for the Hikrobot camera SDK class MyCamera (MvCamCtrl.NET): the members HikrobotVideoDriver
// (016) calls, with the device info struct it is created from. No camera is attached: every device call
// answers MV_E_NODATA. The device enumeration members 005 calls are in MyCamera.Enumeration.cs.
using System.Runtime.InteropServices;

namespace MvCamCtrl.NET
{
    public partial class MyCamera
    {
        public const int MV_OK = 0;
        /// <summary>The answer of every device call here: there is no camera.</summary>
        public const int MV_E_NODATA = unchecked((int)0x80000007);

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

        public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDevInfo) => MV_E_NODATA;
        public int MV_CC_DestroyDevice_NET() => MV_E_NODATA;
        public int MV_CC_OpenDevice_NET() => MV_E_NODATA;
        public int MV_CC_CloseDevice_NET() => MV_E_NODATA;
        public int MV_CC_StartGrabbing_NET() => MV_E_NODATA;
        public int MV_CC_StopGrabbing_NET() => MV_E_NODATA;
        public int MV_CC_GetIntValue_NET(string strKey, ref MVCC_INTVALUE pstValue) => MV_E_NODATA;
        public int MV_CC_GetFloatValue_NET(string strKey, ref MVCC_FLOATVALUE pstValue) => MV_E_NODATA;
        public int MV_CC_SetFloatValue_NET(string strKey, float fValue) => MV_E_NODATA;
        public int MV_CC_GetEnumValue_NET(string strKey, ref MVCC_ENUMVALUE pstValue) => MV_E_NODATA;
        public int MV_CC_SetEnumValue_NET(string strKey, uint nValue) => MV_E_NODATA;
        public int MV_CC_GetImageBuffer_NET(ref MV_FRAME_OUT pFrame, int nMsec) => MV_E_NODATA;
        public int MV_CC_FreeImageBuffer_NET(ref MV_FRAME_OUT pFrame) => MV_E_NODATA;
    }
}
