// Stand-in for the EasyModbus library: a Modbus-TCP client (function codes 3 and 16) with only the
// members the Watlow temperature controller driver calls.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace EasyModbus
{
    /// <summary>Modbus-TCP client talking to one server (unit id 1).</summary>
    public class ModbusClient
    {
        /// <summary>Which of two registers holds the low 16 bits of a 32-bit value.</summary>
        public enum RegisterOrder { LowHigh = 0, HighLow = 1 }

        private readonly string ipAddress;
        private readonly int port;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private ushort transactionId;

        public ModbusClient(string ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        public void Connect()
        {
            tcpClient = new TcpClient();
            tcpClient.Connect(ipAddress, port);
            tcpClient.ReceiveTimeout = 1000;
            tcpClient.SendTimeout = 1000;
            stream = tcpClient.GetStream();
        }

        public void Disconnect()
        {
            stream?.Dispose();
            tcpClient?.Dispose();
            stream = null;
            tcpClient = null;
        }

        /// <summary>Reads <paramref name="quantity"/> holding registers (function code 3), each 0..65535.</summary>
        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            byte[] pdu = new byte[5];
            pdu[0] = 3;
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), (ushort)startingAddress);
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)quantity);
            byte[] reply = Exchange(pdu);
            if (reply.Length < 2 || reply[1] != quantity * 2 || reply.Length < 2 + quantity * 2)
            {
                throw new IOException("Malformed Modbus reply");
            }

            int[] registers = new int[quantity];
            for (int i = 0; i < quantity; i++)
            {
                // Each register is read unsigned, so 0xFFFF gives 65535. EasyModbus reads each
                // register as a signed 16-bit value, so the same register gives -1 there.
                registers[i] = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2 + i * 2));
            }

            return registers;
        }

        /// <summary>Reads two holding registers and combines them into one IEEE-754 float in the given order.</summary>
        public float ReadHoldingRegisters32BValueNotConvertedByMe(int startingAddress, RegisterOrder registerOrder)
        {
            int[] registers = ReadHoldingRegisters(startingAddress, 2);
            int low = registerOrder == RegisterOrder.LowHigh ? registers[0] : registers[1];
            int high = registerOrder == RegisterOrder.LowHigh ? registers[1] : registers[0];
            return BitConverter.Int32BitsToSingle((high << 16) | (low & 0xFFFF));
        }

        /// <summary>Writes 16-bit registers from <paramref name="startingAddress"/> on (function code 16).</summary>
        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            byte[] pdu = new byte[6 + values.Length * 2];
            pdu[0] = 16;
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), (ushort)startingAddress);
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)values.Length);
            pdu[5] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
            {
                BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(6 + i * 2), (ushort)values[i]);
            }

            Exchange(pdu);
        }

        /// <summary>Sends one request with its MBAP header and returns the reply's PDU.</summary>
        private byte[] Exchange(byte[] pdu)
        {
            if (stream == null)
            {
                throw new InvalidOperationException("Not connected");
            }

            ushort id = ++transactionId;
            byte[] frame = new byte[7 + pdu.Length];
            BinaryPrimitives.WriteUInt16BigEndian(frame, id);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
            frame[6] = 1;
            pdu.CopyTo(frame, 7);
            stream.Write(frame);

            byte[] header = new byte[7];
            stream.ReadExactly(header);
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            if (BinaryPrimitives.ReadUInt16BigEndian(header) != id || length < 2)
            {
                throw new IOException("Malformed Modbus reply");
            }

            byte[] reply = new byte[length - 1];
            stream.ReadExactly(reply);
            // A Modbus exception reply (the request's function code with its high bit set) becomes
            // an IOException that carries the exception code. EasyModbus throws its own exception
            // types instead, such as StartingAddressInvalidException or QuantityInvalidException,
            // for the codes it knows.
            if (reply[0] == (pdu[0] | 0x80))
            {
                throw new IOException($"Modbus exception code {reply[1]}");
            }

            if (reply[0] != pdu[0])
            {
                throw new IOException("Malformed Modbus reply");
            }

            return reply;
        }
    }
}
