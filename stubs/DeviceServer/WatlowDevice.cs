// Stand-in for the Watlow temperature controller (Telvanex.Drivers.WatlowTemperatureController's WatlowTemperatureControllerDriver talks Modbus TCP to it): a
// Modbus-TCP server on 127.0.0.1 that keeps the registers the driver writes and reads.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DeviceServer
{
    /// <summary>A Watlow controller's Modbus-TCP server (function codes 3 and 16) on 127.0.0.1.</summary>
    public sealed class WatlowDevice : IDisposable
    {
        public readonly ushort[] Registers = new ushort[65536];
        private readonly TcpListener listener;

        /// <summary>Port 0: a free one.</summary>
        public WatlowDevice(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        /// <summary>The Modbus TCP port, for WatlowTemperatureControllerDriver.Port.</summary>
        public int Port { get; }

        /// <summary>Each connection is served on its own (a driver connects again after a disconnect).</summary>
        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient connection)
        {
            using TcpClient client = connection;
            NetworkStream stream = client.GetStream();
            byte[] header = new byte[7];
            while (stream.ReadAtLeast(header, 7, false) == 7)
            {
                byte[] pdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
                stream.ReadExactly(pdu);
                int start = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
                int count = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
                byte[] reply;
                if (pdu[0] == 3)
                {
                    reply = new byte[2 + count * 2];
                    reply[1] = (byte)(count * 2);
                    for (int i = 0; i < count; i++)
                    {
                        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + i * 2), Registers[start + i]);
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        Registers[start + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
                    }
                    // The controller reports the closed-loop set point written at 2160 at 202, and the chamber
                    // reaches it: the temperature at 240 follows. The control mode written at 1880 is the active one at 1882.
                    Array.Copy(Registers, 2160, Registers, 202, 2);
                    Array.Copy(Registers, 1880, Registers, 1882, 2);
                    Array.Copy(Registers, 2160, Registers, 240, 2);
                    reply = pdu[..5];
                }
                reply[0] = pdu[0];
                BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)(reply.Length + 1));
                stream.Write([.. header, .. reply]);
            }
        }

        public void Dispose() => listener.Stop();
    }
}
