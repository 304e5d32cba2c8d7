// Stand-in for the DS457 barcode imager (Telvanex.Drivers.DS457's DS457 talks to it over a serial port): it answers the driver's commands
// on the imager's SSI framing and sends the barcodes it is given as a scan.
using System.Text;

namespace DeviceServer
{
    /// <summary>
    /// The DS457 imager on its SSI framing: [length][opcode][source][status][data][checksum].
    /// </summary>
    public sealed class DS457Peer
    {
        private readonly SerialLine line;

        public DS457Peer(SerialLine line)
        {
            this.line = line;
            line.Serve(received => received[0] + 2, Answer);
        }

        public List<byte> Opcodes { get; } = new();

        /// <summary>The parameters are refused (tests).</summary>
        public bool NakParameters { get; set; }

        /// <summary>
        /// A barcode read: its bytes as the imager sends decoded data.
        /// </summary>
        public void Scan(byte[] barcode) => line.Write(barcode);

        private void Answer(byte[] frame)
        {
            byte opcode = frame[1];
            Opcodes.Add(opcode);
            switch (opcode)
            {
                case 0xa3: // revision
                    Reply(0xa4, Encoding.ASCII.GetBytes("DS457 R1"));
                    break;
                case 0xd3: // capabilities
                    Reply(0xd4, 0x01, 0x02, 0x03, 0x04, 0xc6, 0xeb);
                    break;
                case 0xc6 when NakParameters: // parameters refused: denied
                    Reply(0xd1, 0x06);
                    break;
                case 0xc6: // parameters, sleep: ACK
                case 0xeb:
                    Reply(0xd0);
                    break;
            }
        }

        private void Reply(byte opcode, params byte[] data)
        {
            var message = new List<byte> { (byte)(data.Length + 4), opcode, 0, 0 };
            message.AddRange(data);
            var checksum = (ushort)(0x10000 - message.Sum(b => b));
            message.Add((byte)(checksum >> 8));
            message.Add((byte)checksum);
            line.Write(message.ToArray());
        }
    }
}
