/*
 * Holds one IDS camera's identifiers, in-use flag, serial number and model, as read from the
 * native camera list buffer.
 */
namespace Telvanex.Drivers
{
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
