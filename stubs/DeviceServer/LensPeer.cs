// Stand-in for the tunable lens's driver board (Telvanex.Drivers.LensAsMicroscope's LensAsMicroscopeDriver talks to it over a serial port): it keeps
// the output current the driver sets and answers the driver's commands from it.
using System.Buffers.Binary;
using System.Text;

namespace DeviceServer
{
    /// <summary>
    /// The lens driver board: max output current 256 mA, limits ±2048, current 320 (raw).
    /// </summary>
    public sealed class LensPeer
    {
        private static readonly Dictionary<string, int> FrameLengths = new()
        {
            ["Start"] = 5, ["X"] = 3, ["CrMA"] = 8, ["MwDA"] = 6, ["CrLA"] = 8, ["CrUA"] = 8, ["Ar"] = 6, ["Aw"] = 6,
        };

        private readonly SerialLine line;

        public LensPeer(SerialLine line)
        {
            this.line = line;
            line.Serve(
                received => FrameLengths.FirstOrDefault(f => received.Count >= f.Key.Length && Encoding.ASCII.GetString(received.Take(f.Key.Length).ToArray()) == f.Key).Value,
                Answer);
        }

        public List<string> Commands { get; } = new();

        /// <summary>A command answered with a device error instead (tests).</summary>
        public string? FailOn { get; set; }

        public short Raw { get; private set; } = 320;

        private void Answer(byte[] frame)
        {
            var id = FrameLengths.Keys.First(k => Encoding.ASCII.GetString(frame).StartsWith(k));
            Commands.Add(id);
            if (id == FailOn)
            {
                Reply("E", 0b0010);
                return;
            }

            switch (id)
            {
                case "Start":
                    line.Write(Encoding.ASCII.GetBytes("Ready\r\n"));
                    break;
                case "X":
                    Reply("X", Encoding.ASCII.GetBytes("LD000042"));
                    break;
                case "CrMA":
                    Reply("CMA", Int16(25600));
                    break;
                case "MwDA":
                    Reply("MDA");
                    break;
                case "CrLA":
                    Reply("CLA", Int16(-2048));
                    break;
                case "CrUA":
                    Reply("CUA", Int16(2048));
                    break;
                case "Ar":
                    Reply("A", Int16(Raw));
                    break;
                case "Aw":
                    Raw = BinaryPrimitives.ReadInt16BigEndian(frame.AsSpan(2));
                    break;
            }
        }

        private static byte[] Int16(short value)
        {
            var bytes = new byte[2];
            BinaryPrimitives.WriteInt16BigEndian(bytes, value);
            return bytes;
        }

        private void Reply(string id, params byte[] payload)
        {
            line.Write(AddCrc(Encoding.ASCII.GetBytes(id).Concat(payload).ToArray()).Concat(new byte[] { 0x0d, 0x0a }).ToArray());
        }

        /// <summary>
        /// The board's CRC-16 (IBM: reflected polynomial 0x8005, start 0, no final XOR), low byte first.
        /// </summary>
        private static byte[] AddCrc(byte[] data)
        {
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return data.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }
    }
}
