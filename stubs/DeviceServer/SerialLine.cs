// Stand-in for the serial cable to a device: the device's end of a pseudo-terminal (Linux), whose other end (the slave,
// /dev/pts/N) a driver opens as its serial port, or a serial port given by name (e.g. one end of a virtual null-modem pair).
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DeviceServer
{
    /// <summary>
    /// The device's end of the line: it answers each frame the driver writes and writes what the device sends.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        private readonly Stream stream;
        private volatile bool disposed;

        private SerialLine(Stream stream, string name)
        {
            this.stream = stream;
            Name = name;
        }

        /// <summary>The port a driver opens: the slave of the pseudo-terminal, or the port given.</summary>
        public string Name { get; }

        /// <summary>
        /// Opens a pseudo-terminal; throws where there is none (only on Linux).
        /// </summary>
        public static SerialLine OpenPty()
        {
            if (!OperatingSystem.IsLinux())
            {
                throw new PlatformNotSupportedException("Pseudo-terminals are only used on Linux");
            }

            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            var name = new byte[128];
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0 || ptsname_r(fd, name, name.Length) != 0)
            {
                throw new IOException("No pseudo-terminal available");
            }

            return new SerialLine(new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0), Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)));
        }

        /// <summary>
        /// Opens the serial port of that name, the device's end of a cable (or null-modem pair) to the driver's port.
        /// </summary>
        public static SerialLine OpenPort(string portName, int baudRate)
        {
            var port = new SerialPort(portName, baudRate);
            port.Open();
            return new SerialLine(port.BaseStream, portName);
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
                while (!disposed)
                {
                    try
                    {
                        int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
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
                        // The driver closed its port (a pseudo-terminal then reads as an error until a driver opens it
                        // again), or the line was closed.
                    }
                    received.Clear();
                    Thread.Sleep(100);
                }
            })
            { IsBackground = true };
            thread.Start();
        }

        public void Write(byte[] data)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            disposed = true;
            stream.Dispose();
        }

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
}
