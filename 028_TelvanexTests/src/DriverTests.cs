using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MvCamCtrl.NET;
using NUnit.Framework;
using Telvanex.Drivers;
using Telvanex.Drivers.SollaNo;
using Telvanex.Drivers.WatlowTemperatureController;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    [TestFixture]
    public class SollaNoTests
    {
        /// <summary>The SollaNo controller's HTTP API, as far as the driver's jobs use it, on 127.0.0.1.</summary>
        private sealed class SollaNoDevice : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public string Mode = "idle";
            public float Target;
            public uint CurState;
            public bool RangeFails;
            public int TargetWrites;

            public SollaNoDevice()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                SollaNoDriver.ApiServerUrl = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(SollaNoDriver.ApiServerUrl);
                listener.Start();
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string? reply = Answer(context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath, body);
                    context.Response.StatusCode = reply == null ? 500 : 200;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply ?? ""));
                    context.Response.Close();
                }
            }

            private string? Answer(string request, string body)
            {
                switch (request)
                {
                    case "GET /api/config/version": return "{\"hw\":1,\"v\":3,\"m\":1,\"fw\":\"1.0\"}";
                    case "GET /api/mode": return $"{{\"mode\":\"{Mode}\"}}";
                    case "POST /api/mode": Mode = JsonDocument.Parse(body).RootElement.GetProperty("mode").GetString()!; return "{}";
                    case "POST /api/config/flow": return "{}";
                    case "GET /api/config/range": return RangeFails ? null : "{\"min\":-800,\"max\":1000}";
                    case "GET /api/config/reservoir": return "{\"rpmin\":0,\"rpmax\":1200,\"rvmin\":-900,\"rvmax\":-100}";
                    case "POST /api/pressure/target":
                        TargetWrites++;
                        Target = JsonDocument.Parse(body).RootElement.GetProperty("targetPressure").GetSingle();
                        return "{}";
                    case "GET /api/pressure":
                        return string.Create(CultureInfo.InvariantCulture,
                            $"{{\"curState\":{CurState},\"data\":[{{\"state\":0,\"tp\":{Target},\"fp\":{Target},\"flow\":3}}],\"count\":1,\"lastId\":0,\"lag\":0}}");
                    case "GET /api/pressure/reservoir": return "{\"rp\":1100,\"rv\":-850}";
                    case "GET /api/lasterror": return "{\"type\":1,\"msg\":\"wet\",\"code\":0}";
                    default: return null;
                }
            }

            public void Dispose() => listener.Close();
        }

        [Test]
        public void ConnectSetTargetAndReadPressure()
        {
            using var device = new SollaNoDevice();
            using (var driver = new SollaNoDriver())
            {
                driver.Connect();
                Assert.That(driver.Range.Max.ToMillibar(), Is.EqualTo(1000));
                Assert.That((driver.VacuumReservoirRange.Min, driver.VacuumReservoirRange.Max), Is.EqualTo((-900f, -100f)));

                driver.ApplyPressure(Pressure.FromMillibar(250));
                Assert.That(device.Target, Is.EqualTo(250));

                driver.LoadCurrentPressure(out var pressure, out var pressureReservoir, out var vacuumReservoir);
                Assert.That(pressure.ToMillibar(), Is.EqualTo(250));
                Assert.That(pressureReservoir.ToMillibar(), Is.EqualTo(1100));
                Assert.That(vacuumReservoir.ToMillibar(), Is.EqualTo(-850));
            }

            Assert.That(device.Mode, Is.EqualTo("idle"));
        }

        [Test]
        public void ErrorsReachTheCaller()
        {
            using var device = new SollaNoDevice();
            device.RangeFails = true;
            using (var failing = new SollaNoDriver())
            {
                Assert.That(() => failing.Connect(), Throws.Exception);
            }

            device.RangeFails = false;
            using var driver = new SollaNoDriver();
            driver.Connect();
            Assert.That(() => driver.ApplyPressure(Pressure.FromMillibar(1001)), Throws.Exception);
            Assert.That(device.TargetWrites, Is.Zero);

            // A device error is counted; the tenth in a row ends the driver with a FatalException.
            device.CurState = 1;
            for (int i = 0; i < 9; i++)
            {
                driver.LoadCurrentPressure(out _, out _, out _);
            }
            Assert.That(() => driver.LoadCurrentPressure(out _, out _, out _), Throws.TypeOf<FatalException>());
        }
    }

    [TestFixture]
    public class WatlowTests
    {
        /// <summary>A Watlow controller's Modbus-TCP server (function codes 3 and 16) on 127.0.0.1.</summary>
        private sealed class WatlowDevice : IDisposable
        {
            public readonly ushort[] Registers = new ushort[65536];
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

            public WatlowDevice()
            {
                listener.Start();
                WatlowTemperatureControllerDriver.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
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
                        // The controller reports the closed-loop set point written at 2160 at 202.
                        Array.Copy(Registers, 2160, Registers, 202, 2);
                        reply = pdu[..5];
                    }
                    reply[0] = pdu[0];
                    BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)(reply.Length + 1));
                    stream.Write([.. header, .. reply]);
                }
            }

            public void Dispose() => listener.Stop();
        }

        [Test]
        public void ReadTemperatureAndWriteSetpoint()
        {
            using var device = new WatlowDevice();
            // 37.5 °C is 0x42160000: low word first.
            device.Registers[240] = 0x0000;
            device.Registers[241] = 0x4216;

            using var driver = new WatlowTemperatureControllerDriver();
            driver.Connect("127.0.0.1");
            Assert.That(driver.GetTemperature(), Is.EqualTo(37.5f));

            driver.SetTemperatureSetpoint(42.3f);
            int bits = BitConverter.SingleToInt32Bits(42.3f);
            Assert.That((device.Registers[2160], device.Registers[2161]), Is.EqualTo(((ushort)bits, (ushort)(bits >> 16))));
            Assert.That(driver.GetTemperatureSetpoint(), Is.EqualTo(42.3f));
        }
    }

    [TestFixture]
    public class HikrobotTests
    {
        private static MyCamera.MV_CC_DEVICE_INFO Camera(uint layer, uint ip)
        {
            var gigE = new byte[540];
            BitConverter.GetBytes(ip).CopyTo(gigE, 8);
            return new MyCamera.MV_CC_DEVICE_INFO { nTLayerType = layer, nMacAddrLow = ip, nReserved = new uint[4], SpecialInfo = { stGigEInfo = gigE } };
        }

        [Test]
        public void KeepsOnlyCamerasAtTheStaticAddresses()
        {
            var attached = MyCamera.Devices.ToArray();
            MyCamera.Devices.Clear();
            MyCamera.Devices.AddRange([
                Camera(MyCamera.MV_GIGE_DEVICE, 0xA9FE646F),   // 169.254.100.111
                Camera(MyCamera.MV_GIGE_DEVICE, 0xA9FE6470),   // 169.254.100.112
                Camera(MyCamera.MV_USB_DEVICE, 0xA9FE646E),
                Camera(MyCamera.MV_GIGE_DEVICE, 0xA9FE646E)]); // 169.254.100.110
            try
            {
                var found = new HikrobotCameraEnumerator().DetectDevices().Select(d => d.Id);
                Assert.That(found, Is.EqualTo(new[] { "0000A9FE646F", "0000A9FE646E" }));
            }
            finally
            {
                MyCamera.Devices.Clear();
                MyCamera.Devices.AddRange(attached);
            }
        }
    }
}
