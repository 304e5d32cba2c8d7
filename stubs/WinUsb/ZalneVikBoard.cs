// Stand-in for the ZalneVik pressure controller board behind WinUsbDriver: answers the frames
// [length incl. 2-byte header][command id][payload] of the ZalneVik driver with frames of the same
// form. The applied pressure is reached at once and read back.

namespace Lanlefen
{
    /// <summary>A ZalneVik board running its application firmware.</summary>
    public class ZalneVikBoard : IUsbBoard
    {
        private float pressure;

        /// <summary>Sensor type reported by the sensor configuration (2 = the ±200 mbar sensor).</summary>
        public ushort SensorType { get; set; }

        public byte[] Answer(byte[] frame)
        {
            byte command = frame[1];
            switch (command)
            {
                case 0x00: // status: application running
                    return Reply(command, new byte[] { 0x20 });
                case 0x49: // revision: hardware 1, firmware 0x18
                    return Reply(command, BitConverter.GetBytes((ushort)1).Concat(BitConverter.GetBytes((ushort)0x18)).ToArray());
                case 0x51: // sensor configuration
                    return Reply(command, BitConverter.GetBytes(SensorType));
                case 0x44: // bounds: pressure reservoir low/high, vacuum reservoir low/high (mbar)
                    return Reply(command, Floats(0f, 1500f, -900f, 0f));
                case 0x45: // apply pressure (float mbar)
                    pressure = BitConverter.ToSingle(frame, 2);
                    return Reply(command, Array.Empty<byte>());
                case 0x47: // read pressure: reservoir, output, vacuum reservoir, output
                    return Reply(command, Floats(1200f, pressure, -850f, pressure));
                default:
                    return null;
            }
        }

        private static byte[] Floats(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        private static byte[] Reply(byte command, byte[] payload) => new[] { (byte)(payload.Length + 2), command }.Concat(payload).ToArray();
    }
}
