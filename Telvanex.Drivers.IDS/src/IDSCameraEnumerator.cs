/*
 * Lists the IDS cameras that are free to use, each wrapped in an IDSVideoDriver. It asks the
 * native library for the camera count, then builds a byte buffer that starts with that count and
 * lets the library fill it. Each record is read at fixed offsets into a CameraInformation, and
 * cameras flagged as in use are skipped.
 */
using Telvanex.Shared;
using System;
using System.Collections.Generic;
using System.Text;

namespace Telvanex.Drivers
{
    public class IDSCameraEnumerator : IDeviceEnumerator<IVideoDriver>
    {
        public IList<IVideoDriver> DetectDevices()
        {
            // Without the IDS runtime there are no IDS cameras, and the other enumerators still list theirs.
            if (!IDSVideoDriver.IsVideoDriverInstalled)
            {
                return new IVideoDriver[0];
            }

            int cameraCount = 0;

            int status = uEye.NativeMethods.is_GetNumberOfCameras(ref cameraCount);
            if (status != uEye.IS_SUCCESS)
            {
                throw new Exception("Error in IDS driver (Status: " + status + ")");
            }

            IList<IVideoDriver> cameras = new List<IVideoDriver>(cameraCount);

            // No Cameras, abort
            if (cameraCount == 0)
            {
                return new IVideoDriver[0];
            }

            // More than two attached cameras makes the whole call fail, rather than listing just
            // the first two.
            if (cameraCount > 2)
            {
                throw new DriverException($"Too many cameras ({cameraCount}) connected", IDSVideoDriver.ExceptionDriverName);
            }

            // Layout is a 4-byte count followed by one fixed-size record per camera, so two
            // cameras need 4 + 2 × SizeOfCameraInfo bytes. The count is written first so the
            // native call knows how many records fit.
            byte[] rawCameraInfo = new byte[4 + cameraCount * uEye.SizeOfCameraInfo];
            BitConverter.GetBytes(cameraCount).CopyTo(rawCameraInfo, 0);
            status = uEye.NativeMethods.is_GetCameraList(rawCameraInfo);

            if (status != uEye.IS_SUCCESS)
            {
                throw new Exception("Error in IDS driver (Status: " + status + ")");
            }

            // The loop uses the count read back from the filled buffer, not cameraCount.
            int actCameraCount = BitConverter.ToInt32(rawCameraInfo, 0);

            for (int c = 0; c < actCameraCount; c++)
            {
                // Record fields are offset from byte 4. For example, camera 1's serial starts at
                // 20 + SizeOfCameraInfo and its model at 64 + SizeOfCameraInfo.
                int offs = c * uEye.SizeOfCameraInfo;
                CameraInformation info = new CameraInformation();
                info.CameraID = BitConverter.ToInt32(rawCameraInfo, 4 + offs);
                info.DeviceID = BitConverter.ToInt32(rawCameraInfo, 8 + offs);
                info.SensorID = BitConverter.ToInt32(rawCameraInfo, 12 + offs);
                info.InUse = Convert.ToBoolean(BitConverter.ToInt32(rawCameraInfo, 16 + offs));
                info.SerialNumber = Encoding.ASCII.GetString(rawCameraInfo, 20 + offs, 16).TrimEnd('\0');
                info.Status = BitConverter.ToInt32(rawCameraInfo, 13 * 4 + offs);
                info.Model = Encoding.ASCII.GetString(rawCameraInfo, 16 * 4 + offs, 32).TrimEnd('\0');
                if (!info.InUse)
                {
                    cameras.Add(new IDSVideoDriver(info));
                }
            }

            return cameras;
        }
    }
}
