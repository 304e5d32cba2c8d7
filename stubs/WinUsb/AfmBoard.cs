// Stand-in for the main controller board (USB VID_1CBE&PID_0003) behind WinUsbDriver. It answers the
// frames CmdDispatcher sends, [size:int16][cmdId:int16][payload], with [size:int16][cmdId:int16][error:int32][payload],
// enough for the firmware updater's jobs: version info, writing files (firmware image, CRC reference), reboot.
// Other commands are acknowledged without error or payload.
using System.Text;
using Telvanex.PPI;

namespace Lanlefen
{
    public class AfmBoard : IUsbBoard
    {
        /// <summary>The device interface GUID the driver looks the board up by.</summary>
        public static readonly Guid DeviceInterfaceGuid = new Guid("6E45736A-2B1B-4078-B772-B3AF2B6FDE1C");

        private readonly List<byte> fileBuffer = new List<byte>();

        /// <summary>Text GetErrInfo answers (the updater shows it as the version info).</summary>
        public string ErrInfo { get; set; } = "AFM controller stand-in, firmware 0.0";

        /// <summary>Files committed by FileLoad, by name.</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public bool ResetRequested { get; private set; }

        /// <summary>Commands the board refuses, with the error it answers them with (a faulty board).</summary>
        public Dictionary<PrinterCommand, PrinterError> Errors { get; } = new Dictionary<PrinterCommand, PrinterError>();

        /// <summary>Every request received, in order.</summary>
        public List<(PrinterCommand Command, byte[] Payload)> Requests { get; } = new List<(PrinterCommand, byte[])>();

        public byte[] Answer(byte[] frame)
        {
            var command = (PrinterCommand)BitConverter.ToInt16(frame, 2);
            var payload = frame.Skip(4).ToArray();
            Requests.Add((command, payload));
            var reply = Array.Empty<byte>();
            // A refused command does nothing and answers only its error.
            if (!Errors.TryGetValue(command, out var error))
            {
                switch (command)
                {
                    case PrinterCommand.GetErrInfo:
                        reply = Encoding.ASCII.GetBytes(ErrInfo);
                        break;
                    case PrinterCommand.GetData when payload.Length == 0:
                        // The status of its sample ring (256 samples), which holds none yet.
                        reply = Encoding.ASCII.GetBytes("latest:0 size:256");
                        break;
                    case PrinterCommand.FileWriteStart:
                        fileBuffer.Clear();
                        break;
                    case PrinterCommand.FileWriteLine:
                        fileBuffer.AddRange(payload);
                        break;
                    case PrinterCommand.FileLoad:
                        Files[Encoding.ASCII.GetString(payload)] = fileBuffer.ToArray();
                        break;
                    case PrinterCommand.BoardReset:
                        ResetRequested = true;
                        break;
                }
            }
            return BitConverter.GetBytes((short)(8 + reply.Length))
                .Concat(BitConverter.GetBytes((short)command))
                .Concat(BitConverter.GetBytes((int)error))
                .Concat(reply)
                .ToArray();
        }
    }
}
