// Stand-in for the devices the main program (Telvanex) reaches over a serial port or the network, all four at once: the
// tunable lens and the DS457 barcode imager each on a pseudo-terminal it opens (Linux) or on the serial port given, the
// Watlow temperature controller (Modbus TCP) and the SollaNo pressure controller (HTTP) on 127.0.0.1 ports.
// Start: dotnet run --project stubs/DeviceServer [-- lens=<port> barcode=<port> watlow=<tcp port> sollano=<tcp port>]
// (defaults: pseudo-terminals, 502 (the Modbus port the driver uses), 5081). A line typed in the console is scanned by the DS457. Ctrl+C stops it.
namespace DeviceServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0].ToLowerInvariant(), a => a.Length > 1 ? a[1] : "");
            string? Option(string name) => options.TryGetValue(name, out var value) ? value : null;

            var lensLine = Start("Tunable lens (LensPort in instrument_layout.txt)", () => Open(Option("lens"), 115200), line => line.Name);
            if (lensLine != null)
            {
                new LensPeer(lensLine);
            }
            var barcodeLine = Start("DS457 barcode imager (BarcodeReaderPort in instrument_layout.txt)", () => Open(Option("barcode"), 9600), line => line.Name);
            var imager = barcodeLine == null ? null : new DS457Peer(barcodeLine);
            var watlow = Start("Watlow temperature controller (DeviceIPAddress 127.0.0.1 in the chamber settings)",
                () => new WatlowDevice(int.Parse(Option("watlow") ?? "502")), device => "127.0.0.1 port " + device.Port);
            if (watlow != null)
            {
                // Room temperature until a set point is written: 25 °C, low word first.
                int bits = BitConverter.SingleToInt32Bits(25f);
                watlow.Registers[240] = (ushort)bits;
                watlow.Registers[241] = (ushort)(bits >> 16);
            }
            Start("SollaNo pressure controller (SollaNo_ServerUri)", () => new SollaNoDevice(int.Parse(Option("sollano") ?? "5081")), device => device.Url);

            Console.WriteLine(imager == null ? "Ctrl+C stops it." : "Type a barcode and Enter to scan it with the DS457. Ctrl+C stops it.");
            string? text;
            while ((text = Console.ReadLine()) != null)
            {
                if (imager != null && text.Length > 0)
                {
                    try { imager.Scan(System.Text.Encoding.ASCII.GetBytes(text)); }
                    catch (Exception e) { Console.WriteLine("Not scanned: " + e.Message); }
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>The serial port given, or a pseudo-terminal.</summary>
        private static SerialLine Open(string? port, int baudRate) => port == null ? SerialLine.OpenPty() : SerialLine.OpenPort(port, baudRate);

        /// <summary>Starts one device and prints where it is; a device that cannot start is named with the reason.</summary>
        private static T? Start<T>(string device, Func<T> start, Func<T, string> where) where T : class
        {
            try
            {
                var started = start();
                Console.WriteLine($"{device}: {where(started)}");
                return started;
            }
            catch (Exception e)
            {
                Console.WriteLine($"{device}: not started ({e.Message})");
                return null;
            }
        }
    }
}
