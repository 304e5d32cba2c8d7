/*
 * Numeric command and parameter values for calls into the native uEye camera API, grouped as
 * nested enums inside the partial uEye class so each call can cast a named member to the integer
 * the API expects.
 */
namespace Telvanex.Drivers
{
    internal static partial class uEye
    {
        /// <summary>
        /// Command and parameter values of the native uEye API (values from the vendor's uEye.h).
        /// </summary>
        internal static class Defines
        {
            /// <summary>
            /// The value comes from the IS_USE_DEVICE_ID constant of the enclosing class rather
            /// than from a literal, so the two cannot drift apart.
            /// </summary>
            internal enum DeviceEnumeration { UseDeviceID = IS_USE_DEVICE_ID }

            internal enum DeviceInfoCmd : uint { GetDeviceInfo = IS_DEVICE_INFO_CMD_GET_DEVICE_INFO }

            /// <summary>
            /// The numbers have gaps, so each member carries its value explicitly; a new member
            /// without one would silently take the previous value plus one (19 after
            /// CommandSetLongExposureEnable).
            /// </summary>
            internal enum Exposure
            {
                CommandGetCaps = 1,
                CommandGetExposureRange_Min = 3,
                CommandGetExposureRange_Max = 4,
                CommandGetExposure = 7,
                CommandSet = 12,
                CommandGetExtendedExposureRange_BaseMin = 13,
                CommandGetExtendedExposureRange_StepMax = 14,
                CommandGetLongExposureEnable = 17,
                CommandSetLongExposureEnable = 18
            }

            /// <summary>
            /// 0x4 is a single bit, so it is meant to be tested with a bitwise AND against a
            /// capability word rather than compared for equality.
            /// </summary>
            internal enum ExposureCaps { LongExposureRange = 0x4 }

            internal enum ColorModes { RGB8Packed = 129 }

            internal enum DisplayMode { DIB = 1 }

            internal enum HardwareGain
            {
                GetMaster = 0x8000,
                GetRedPercentDefault = 0x8005,
                GetGreenPercentDefault = 0x8006,
                GetBluePercentDefault = 0x8007
            }

            internal enum PixelClock { GetNumber = 1, GetList = 2, Get = 5, Set = 6 }

            internal enum Gamma { Set = 1 }

            internal enum GainBoost { GetSupported = 0x2 }

            internal enum AutoParameter { SetEnableAutoGain = 0x8800, SetEnableAutoShutter = 0x8802 }

            internal enum SetTriggerMode { Off = 0 }

            internal enum CaptureStatusCmd { Reset = 1, Get = 2 }
        }

        /// <summary>Information ids of is_CameraStatus.</summary>
        internal enum UEYE_CAMERA_STATUS_ID { FifoOverrun = 0, CaptureError = 5 }

        /// <summary>Value of is_CameraStatus that reads the information instead of setting it.</summary>
        internal enum UEYE_CAMERA_STATUS : uint { Following = 0x8000 }
    }
}
