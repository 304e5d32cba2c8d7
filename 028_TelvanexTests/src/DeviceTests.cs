using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Lanlefen;
using Microsoft.Win32.SafeHandles;
using NUnit.Framework;
using Telvanex.Drivers;
using Telvanex.Drivers.ZalneVik;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    /// <summary>
    /// The serial drivers (tunable lens, DS457) against a peer on a pseudo-terminal, and the
    /// ZalneVik pressure controller through the USB stand-in board.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    public class DeviceTests
    {
        /// <summary>Plugs in a fresh board again, as a program finds it.</summary>
        [TearDown]
        public void TearDown()
        {
            UsbBoards.Attach(ZalneVikBoard.DeviceInterfaceGuid, new ZalneVikBoard());
        }

        [Test]
        public void LensCurrentModeAndCurrentTest()
        {
            using var pty = Pty.OpenOrIgnore();
            var peer = new LensPeer(pty);
            using var lens = new LensAsMicroscopeDriver(pty.SlaveName, dtrEnable: false);

            lens.Connect();

            Assert.That(peer.Commands, Does.Contain("MwDA"));
            Assert.That(lens.Id, Is.EqualTo("LD000042"));
            // Max 256 mA, so one raw step is 0.0625 mA: limits -2048/+2048, current 320.
            Assert.That(lens.CurrentRange.Min.ToMilliAmp(), Is.EqualTo(-128));
            Assert.That(lens.CurrentRange.Max.ToMilliAmp(), Is.EqualTo(128));
            Assert.That(lens.ActualCurrent.ToMilliAmp(), Is.EqualTo(20));

            // The first activation starts at 0 mA; a set current is remembered over
            // deactivation, which drives the lens to 0 mA, and re-applied on activation.
            lens.Activate();
            Assert.That(peer.Raw, Is.EqualTo(0));
            lens.SetCurrent(Current.FromMilliAmp(50));
            Assert.That(SpinWait.SpinUntil(() => lens.ActualCurrent.ToMilliAmp() == 50 && peer.Raw == 800, 3000), Is.True);
            lens.Deactivate();
            Assert.That(peer.Raw, Is.EqualTo(0));
            lens.Activate();
            Assert.That(peer.Raw, Is.EqualTo(800));
            Assert.That(lens.ActualCurrent.ToMilliAmp(), Is.EqualTo(50));
        }

        [Test]
        public void LensConnectFailsOnDeviceErrorTest()
        {
            using var pty = Pty.OpenOrIgnore();
            var peer = new LensPeer(pty) { FailOn = "CrUA" };
            using var lens = new LensAsMicroscopeDriver(pty.SlaveName, dtrEnable: false);

            Assert.That(() => lens.Connect(), Throws.InstanceOf<DriverException>());
            Assert.That(lens.IsConnected, Is.False);
        }

        [Test]
        public void LensSettingsKeepTheirCalibrationThroughApplyAndReadBackTest()
        {
            using var lens = new LensAsMicroscopeDriver("unused");
            var stored = new XmlDocument();
            stored.LoadXml("<LensAsMicroscopeSettingsV1 DriverId=\"\"><MagnifyingLens Name=\"Optotune lens\" Magnification=\"10\" ActualMagnification=\"9.8\" /></LensAsMicroscopeSettingsV1>");

            lens.ApplySettings(stored.DocumentElement, _ => { });
            var settings = (LensAsMicroscopeSettingsV1)lens.ReadActiveSettings();
            var written = new StringBuilder();
            using (var writer = XmlWriter.Create(written, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                settings.WriteXml(writer, DriverSettingsType.Global);
            }

            Assert.That(written.ToString(), Does.Contain("Magnification=\"10\" ActualMagnification=\"9.8\""));
            // A calibration measured on the settings' lens is the one the magnification is read from.
            settings.SetActualLensMagnification(settings.TargetLens.AllowedValues.Single(), 9.5);
            Assert.That(lens.GetActiveLens().ActualMagnification, Is.EqualTo(9.5));
        }

        [Test]
        public void ZalneVikApplyAndReadPressureTest()
        {
            using var driver = new ZalneVikDriver();

            driver.Connect();
            driver.ApplyPressure(Pressure.FromMillibar(250));
            driver.LoadCurrentPressure(out var pressure, out var reservoir, out var vacuum);

            Assert.That(pressure.ToMillibar(), Is.EqualTo(250));
            Assert.That(reservoir.ToMillibar(), Is.EqualTo(1200));
            Assert.That(vacuum.ToMillibar(), Is.EqualTo(-850));
            Assert.That(driver.Features.HasFlag(PressureControllerFeatures.FlowSensor), Is.True);
        }

        [Test]
        public void DS457OpenAndBarcodeTest()
        {
            using var pty = Pty.OpenOrIgnore();
            var peer = new DS457Peer(pty);
            using var reader = new DS457(pty.SlaveName);

            Assert.That(peer.Opcodes, Is.EqualTo(new byte[] { 0xa3, 0xd3, 0xc6, 0xeb }));

            var barcode = Encoding.ASCII.GetBytes("CL<1<0042");
            using var cancel = new ManualResetEvent(false);
            var read = Task.Run(() => reader.AwaitBarcode(cancel));
            Thread.Sleep(300);
            pty.Write(barcode);
            Assert.That(read.Wait(5000), Is.True);
            Assert.That(read.Result, Is.EqualTo(barcode));

            // A set cancel event ends the wait without a barcode.
            cancel.Set();
            Assert.That(reader.AwaitBarcode(cancel), Is.Null);
        }

        [Test]
        public void DS457OpenFailsOnNakTest()
        {
            using var pty = Pty.OpenOrIgnore();
            var peer = new DS457Peer(pty) { NakParameters = true };

            Assert.That(() => new DS457(pty.SlaveName), Throws.InstanceOf<DS457ProtocolException>().With.Message.Contains("Denied"));
        }

        /// <summary>
        /// A pseudo-terminal: the driver opens the slave as its serial port, the test is the device
        /// on the master side.
        /// </summary>
        private sealed class Pty : IDisposable
        {
            private readonly FileStream master;

            private Pty(int fd, string slaveName)
            {
                master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0);
                SlaveName = slaveName;
            }

            public string SlaveName { get; }

            public static Pty OpenOrIgnore()
            {
                if (!OperatingSystem.IsLinux())
                {
                    Assert.Ignore("Pseudo-terminals are only used on Linux");
                }

                int fd = posix_openpt(O_RDWR | O_NOCTTY);
                var name = new byte[128];
                if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0 || ptsname_r(fd, name, name.Length) != 0)
                {
                    Assert.Ignore("No pseudo-terminal available");
                }

                return new Pty(fd, Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)));
            }

            /// <summary>
            /// Answers each frame the driver writes on a background thread; frameLength gives the
            /// length of the frame at the start of the bytes received so far (0: need more).
            /// </summary>
            public void Serve(Func<List<byte>, int> frameLength, Action<byte[]> answer)
            {
                var thread = new Thread(() =>
                {
                    var received = new List<byte>();
                    var buffer = new byte[256];
                    try
                    {
                        int n;
                        while ((n = master.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            received.AddRange(buffer.Take(n));
                            int length;
                            while (received.Count > 0 && (length = frameLength(received)) > 0 && received.Count >= length)
                            {
                                answer(received.Take(length).ToArray());
                                received.RemoveRange(0, length);
                            }
                        }
                    }
                    catch (Exception e) when (e is IOException or ObjectDisposedException)
                    {
                        // The slave side or the master was closed.
                    }
                })
                { IsBackground = true };
                thread.Start();
            }

            public void Write(byte[] data)
            {
                master.Write(data, 0, data.Length);
                master.Flush();
            }

            public void Dispose() => master.Dispose();

            private const int O_RDWR = 2;
            private const int O_NOCTTY = 0x100;

            [DllImport("libc", SetLastError = true)]
            private static extern int posix_openpt(int flags);

            [DllImport("libc", SetLastError = true)]
            private static extern int grantpt(int fd);

            [DllImport("libc", SetLastError = true)]
            private static extern int unlockpt(int fd);

            [DllImport("libc", SetLastError = true)]
            private static extern int ptsname_r(int fd, byte[] buffer, nint length);
        }

        /// <summary>
        /// The lens driver board: max output current 256 mA, limits ±2048, current 320 (raw).
        /// </summary>
        private sealed class LensPeer
        {
            private static readonly Dictionary<string, int> FrameLengths = new()
            {
                ["Start"] = 5, ["X"] = 3, ["CrMA"] = 8, ["MwDA"] = 6, ["CrLA"] = 8, ["CrUA"] = 8, ["Ar"] = 6, ["Aw"] = 6,
            };

            private readonly Pty pty;

            public LensPeer(Pty pty)
            {
                this.pty = pty;
                pty.Serve(
                    received => FrameLengths.FirstOrDefault(f => received.Count >= f.Key.Length && Encoding.ASCII.GetString(received.Take(f.Key.Length).ToArray()) == f.Key).Value,
                    Answer);
            }

            public List<string> Commands { get; } = new();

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
                        pty.Write(Encoding.ASCII.GetBytes("Ready\r\n"));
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
                pty.Write(CRC.IBM16.AddCrc(Encoding.ASCII.GetBytes(id).Concat(payload).ToArray()).Concat(new byte[] { 0x0d, 0x0a }).ToArray());
            }
        }

        /// <summary>
        /// The DS457 imager on its SSI framing: [length][opcode][source][status][data][checksum].
        /// </summary>
        private sealed class DS457Peer
        {
            private readonly Pty pty;

            public DS457Peer(Pty pty)
            {
                this.pty = pty;
                pty.Serve(received => received[0] + 2, Answer);
            }

            public List<byte> Opcodes { get; } = new();

            public bool NakParameters { get; set; }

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
                pty.Write(message.ToArray());
            }
        }
    }
}
