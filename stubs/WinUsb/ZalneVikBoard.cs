// Stand-in for the ZalneVik pressure controller board behind WinUsbDriver: answers the frames
// [length incl. 2-byte header][command id][payload] of the ZalneVik driver with frames of the same
// form, from what it keeps: the applied pressure (reached at once and read back), the flow sensor
// switch and its reading, the PID parameters and the speed last set. Its serial number is fixed.
using System.Text;

namespace Lanlefen
{
    /// <summary>A ZalneVik board running its application firmware.</summary>
    public class ZalneVikBoard : IUsbBoard
    {
        /// <summary>The device interface GUID the driver looks the board up by.</summary>
        public static readonly Guid DeviceInterfaceGuid = new Guid("58D07210-27C1-11DD-BD0B-0800200C9A66");

        private float pressure;
        private bool flowSensorOn;
        private byte[] pidParams = new byte[16];
        private byte[] speed = new byte[4];

        /// <summary>Sensor type reported by the sensor configuration (2 = the ±200 mbar sensor).</summary>
        public ushort SensorType { get; set; }

        public Guid Serial { get; set; } = new Guid("5A1E0F1C-0000-4000-8000-000000000001");

        /// <summary>Temperature of the liquid at the flow sensor (°C).</summary>
        public float FlowTemperature { get; set; } = 23f;

        public byte[] Answer(byte[] frame)
        {
            byte command = frame[1];
            var payload = frame.Skip(2).ToArray();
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
                    pressure = BitConverter.ToSingle(payload, 0);
                    return Reply(command, Array.Empty<byte>());
                case 0x47: // read pressure: reservoir, output, vacuum reservoir, output
                    return Reply(command, Floats(1200f, pressure, -850f, pressure));
                case 0x41: // set speed
                    speed = payload;
                    return Reply(command, Array.Empty<byte>());
                case 0x42: // speed
                    return Reply(command, speed);
                case 0x4B: // set PID: p, i pressure, p, i vacuum
                    pidParams = payload;
                    return Reply(command, Array.Empty<byte>());
                case 0x52: // PID
                    return Reply(command, pidParams);
                case 0x53: // flow sensor on/off: answers that it switched
                    flowSensorOn = payload[0] != 0;
                    return Reply(command, new byte[] { 1 });
                case 0x54: // flow sensor: differential pressure (Pa) over a restriction taking 1 % of the output pressure, temperature (°C); NaN when off
                    return Reply(command, flowSensorOn ? Floats(pressure, FlowTemperature) : Floats(float.NaN, float.NaN));
                case 0x55: // serial number, "D" format
                    return Reply(command, Encoding.ASCII.GetBytes(Serial.ToString("D")));
                default:
                    return null;
            }
        }

        private static byte[] Floats(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        private static byte[] Reply(byte command, byte[] payload) => new[] { (byte)(payload.Length + 2), command }.Concat(payload).ToArray();
    }
}
