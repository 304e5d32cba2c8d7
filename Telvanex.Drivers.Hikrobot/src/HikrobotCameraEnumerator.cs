/*
 * Finds Hikrobot cameras through the MvCamCtrl SDK and turns the ones the program expects into
 * video drivers. DetectDevices calls DeviceListAcq to enumerate GigE and USB devices, copies each
 * unmanaged device entry into a managed struct, and keeps only GigE cameras that can be opened
 * exclusively. It rebuilds each kept camera's current IPv4 address as a dotted string and wraps
 * the camera in HikrobotVideoDriver only if that string matches one of two fixed addresses.
 */
using MvCamCtrl.NET;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Telvanex.Drivers
{
    public class HikrobotCameraEnumerator : Telvanex.Shared.IDeviceEnumerator<Telvanex.Shared.IVideoDriver>
    {
        /// <summary>
        /// Only cameras currently at one of these two addresses are turned into drivers.
        /// </summary>
        string StaticCameraIp1 = "169.254.100.111";
        string StaticCameraIp2 = "169.254.100.110";
        public static MyCamera.MV_CC_DEVICE_INFO_LIST DeviceListAcq()
        {
            // ch:创建设备列表 | en:Create Device List
            MyCamera.MV_CC_DEVICE_INFO_LIST stDevList = new MyCamera.MV_CC_DEVICE_INFO_LIST();
            GC.Collect();
            // ch:枚举设备 | en:Enum device
            uint nLayerType = MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE;
            MyCamera.MV_CC_EnumDevices_NET(nLayerType, ref stDevList);

            return stDevList;
        }

        public System.Collections.Generic.IList<Telvanex.Shared.IVideoDriver> DetectDevices()
        {
            MyCamera.MV_CC_DEVICE_INFO_LIST stDevList = DeviceListAcq();
            List<Telvanex.Shared.IVideoDriver> drivers = new List<Telvanex.Shared.IVideoDriver>((int)stDevList.nDeviceNum);
            for (int i = 0; i < stDevList.nDeviceNum; i++)
            {
                // Each pDeviceInfo entry points to unmanaged memory, which PtrToStructure copies
                // into a managed struct.
                MyCamera.MV_CC_DEVICE_INFO stDevInfo = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(stDevList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                if (MyCamera.MV_CC_IsDeviceAccessible_NET(ref stDevInfo, MyCamera.MV_ACCESS_Exclusive) && stDevInfo.nTLayerType == MyCamera.MV_GIGE_DEVICE)
                {
                    var info = (MyCamera.MV_GIGE_DEVICE_INFO)MyCamera.ByteToStruct(stDevInfo.SpecialInfo.stGigEInfo, typeof(MyCamera.MV_GIGE_DEVICE_INFO));


                    // The first octet sits in the high byte, so 0xA9FE646F yields 169.254.100.111.
                    uint ip_part1 = (info.nCurrentIp & 0xff000000) >> 24;
                    uint ip_part2 = (info.nCurrentIp & 0x00ff0000) >> 16;
                    uint ip_part3 = (info.nCurrentIp & 0x0000ff00) >> 8;
                    uint ip_part4 = info.nCurrentIp & 0x000000ff;

                    var ip = ip_part1.ToString() + "." + ip_part2.ToString() + "." + ip_part3.ToString() + "." + ip_part4.ToString();

                    // Plain string comparison works because ToString never adds leading zeros to
                    // an octet.
                    if (ip == StaticCameraIp1 || ip == StaticCameraIp2){
                        drivers.Add(new Shared.HikrobotVideoDriver(stDevInfo));
                    }
                }
            }

            // With no match, callers get a fixed-size empty array instead of the list.
            if (drivers.Count == 0)
            {
                return new Shared.IVideoDriver[0];
            }

            return drivers;
        }


        internal class CameraInformation
        {
            public int CameraID { get; set; }

            public int DeviceID { get; set; }

            public bool InUse { get; set; }

            public string Model { get; set; }

            public int SensorID { get; internal set; }

            public string SerialNumber { get; set; }

            public int Status { get; internal set; }
        }

    }
}
