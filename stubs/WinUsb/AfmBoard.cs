// Stand-in for the main controller board (USB VID_1CBE&PID_0003) behind WinUsbDriver. It answers the
// frames CmdDispatcher sends, [size:int16][cmdId:int16][payload], with [size:int16][cmdId:int16][error:int32][payload],
// with the payload AfmController reads, from the state it keeps:
// - the three stage axes (X, Y, Z): initialised by the init command (X and Y homing to 0, Z to the top of its range,
//   where it also starts), ranges 0..150, 0..150, 0..50 in the callers' unit, moves that run at the given speed
//   (busy until the target is reached, stoppable);
// - the AFM mode (idle/scripting), the script slots (emptied on entering scripting) and a ring of samples that runs at the scripting rate,
//   each carrying the deflection of the ADC values below at its Z
//   (a run script gives, per action, samples tagged with its script and action id, then a script-id-0 sample);
// - the print list: points added (up to its free space), processed once the list runs, moving the stage to each;
// - the motion controller's retract handshake; the probe, released by the auto release and present once the gripper closes;
// - the ADC values (the laser's photodiode halves): both inside the laser-signal check's range with the probe free,
//   the deflection (ADC1 - ADC0) / (ADC1 + ADC0) rising as Z goes below the contact height;
// - the head memory (ReadFlash/WriteFlash), holding a valid head configuration block (HeadCfg's layout, version 4);
// - the three aligner motors' positions (LaserX, LaserY, Mirror) and versions; a mirror sweep over the mirror's range,
//   records (score, position, photodiode) peaking at the kept mirror optimum, leaving the mirror at the end of the sweep;
// - the humidity sensor (temperature, humidity) and the I/O counters (frames received and answered);
// - the updater's jobs: version info, writing files (firmware image, CRC reference), reboot.
// Other commands are acknowledged without error or payload. Its identity texts are fixed.
using System.Diagnostics;
using System.Text;
using Telvanex.BotInterfaces;
using Telvanex.PPI;

namespace Lanlefen
{
    public class AfmBoard : IUsbBoard
    {
        /// <summary>The device interface GUID the driver looks the board up by.</summary>
        public static readonly Guid DeviceInterfaceGuid = new Guid("6E45736A-2B1B-4078-B772-B3AF2B6FDE1C");

        private const int InterfaceVersion = 5;
        private const int ScriptingFrequency = 1000;
        private const int RawFrequency = 300000;
        private const int RingSize = 256;
        private const int SamplesPerAction = 3;
        private const int PrintListSize = 64;
        private const int HeadMemorySize = 256;
        private const float MirrorRange = 2000;
        private const float MirrorSweepStep = 50;
        /// <summary>ADC counts the deflection moves per µm the stage goes below the contact height.</summary>
        private const double CountsPerMicrometer = 2000;

        private readonly List<byte> fileBuffer = new List<byte>();
        private readonly Axis[] axes = { new Axis(150, 0), new Axis(150, 0), new Axis(50, 50) };
        private readonly float[] motors = new float[3];
        private readonly byte[] headMemory = HeadConfiguration();
        private readonly Dictionary<byte, string> scripts = new Dictionary<byte, string>();
        private readonly Queue<int> scriptStates = new Queue<int>();
        private readonly (int State, float Deflection, double Z)[] ring = new (int, float, double)[RingSize];
        private readonly Queue<double[]> printList = new Queue<double[]>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double sampledUntil;
        private int writeIndex;
        private byte mode = (byte)PrinterAfmStateRequestResponse.Idle;
        private bool printListRunning, retractSet;
        private int printListAdded, printListProcessed;
        private int framesReceived, framesAnswered;

        /// <summary>Text GetErrInfo answers (the updater shows it as the version info).</summary>
        public string ErrInfo { get; set; } = "AFM controller stand-in, firmware 0.0";

        /// <summary>Files committed by FileLoad, by name.</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public bool ResetRequested { get; private set; }

        public bool ProbePresent { get; set; } = true;

        /// <summary>What the two ADC channels (the laser's photodiode) read with the probe free.</summary>
        public int Adc0 { get; set; } = 640000;
        public int Adc1 { get; set; } = 640000;

        /// <summary>Stage Z (callers' unit, mm) below which the probe touches the surface and bends.</summary>
        public double ContactZ { get; set; } = 10;

        /// <summary>Mirror position [µm] where the beam's reflection is best.</summary>
        public float MirrorOptimum { get; set; } = 1150;

        /// <summary>Versions GetMotorVersion answers, by motor (LaserX, LaserY, Mirror).</summary>
        public string[] MotorVersions { get; } = { "Squiggle 1.4", "Squiggle 1.4", "Squiggle 1.4" };

        /// <summary>What the humidity sensor reads: °C and % relative humidity.</summary>
        public float Temperature { get; set; } = 23.5f;
        public float Humidity { get; set; } = 41f;

        /// <summary>Commands the board refuses, with the error it answers them with (a faulty board).</summary>
        public Dictionary<PrinterCommand, PrinterError> Errors { get; } = new Dictionary<PrinterCommand, PrinterError>();

        public byte[] Answer(byte[] frame)
        {
            lock (axes)
            {
                var command = (PrinterCommand)BitConverter.ToInt16(frame, 2);
                var payload = frame.Skip(4).ToArray();
                var reply = Array.Empty<byte>();
                framesReceived++;
                // A refused command does nothing and answers only its error.
                if (!Errors.TryGetValue(command, out var error))
                {
                    (reply, error) = Execute(command, payload);
                }
                framesAnswered++;
                return BitConverter.GetBytes((short)(8 + reply.Length))
                    .Concat(BitConverter.GetBytes((short)command))
                    .Concat(BitConverter.GetBytes((int)error))
                    .Concat(reply)
                    .ToArray();
            }
        }

        private (byte[], PrinterError) Execute(PrinterCommand command, byte[] payload)
        {
            double now = clock.Elapsed.TotalSeconds;
            switch (command)
            {
                case PrinterCommand.GetErrInfo:
                    return (Encoding.ASCII.GetBytes(ErrInfo), 0);
                case PrinterCommand.GetFwVersion:
                case PrinterCommand.GetAcsVersion:
                    return (Encoding.ASCII.GetBytes("0.0"), 0);
                case PrinterCommand.RequestInterfaceVersion:
                    return (BitConverter.GetBytes((short)InterfaceVersion).Concat(new byte[10]).ToArray(), 0);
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

                case PrinterCommand.AfmStateControl:
                    // Scripting is entered with empty script slots, so the first script stored takes slot 1.
                    if (payload[0] != mode && (payload[0] == 2 || payload[0] == 4))
                    {
                        scripts.Clear();
                    }
                    mode = payload[0];
                    break;
                case PrinterCommand.AfmStateRequest:
                    return (new[] { mode }, 0);
                case PrinterCommand.ReadSamplingFrequency:
                    return (BitConverter.GetBytes(payload[0] == 3 ? RawFrequency : ScriptingFrequency), 0);

                case PrinterCommand.CtrlsaInitStage:
                    axes[payload[0]].Home();
                    break;
                case PrinterCommand.CtrlsaGetInitStatus:
                    return (new[] { (byte)(axes[payload[0]].Initialized ? 1 : 0) }, 0);
                case PrinterCommand.CtrlsaReadAxisRange:
                    return (BitConverter.GetBytes(0f).Concat(BitConverter.GetBytes(axes[payload[0]].Max)).ToArray(), 0);
                case PrinterCommand.CtrlsaBeginMove:
                    if (!axes[payload[0]].Holds(BitConverter.ToSingle(payload, 1)))
                    {
                        return (Array.Empty<byte>(), PrinterError.AxisMoveOutOfRange);
                    }
                    axes[payload[0]].MoveTo(now, BitConverter.ToSingle(payload, 1), BitConverter.ToSingle(payload, 5));
                    break;
                case PrinterCommand.CtrlsaBeginMoveXY:
                    double x = BitConverter.ToDouble(payload, 0), y = BitConverter.ToDouble(payload, 8), speed = BitConverter.ToDouble(payload, 16);
                    if (!axes[0].Holds(x) || !axes[1].Holds(y))
                    {
                        return (Array.Empty<byte>(), PrinterError.AxisMoveOutOfRange);
                    }
                    axes[0].MoveTo(now, x, speed);
                    axes[1].MoveTo(now, y, speed);
                    break;
                case PrinterCommand.CtrlsaIsBusy:
                    return (new[] { (byte)(axes[payload[0]].IsMoving(now) ? 1 : 0) }, 0);
                case PrinterCommand.CtrlsaStop:
                    axes[payload[0]].Stop(now);
                    break;
                case PrinterCommand.CtrlsaReadPosData:
                    return (axes.SelectMany(a => BitConverter.GetBytes((float)a.Position(now))).ToArray(), 0);
                case PrinterCommand.ReadADCs:
                    (int adc0, int adc1) = Adcs(axes[2].Position(now));
                    return (BitConverter.GetBytes(adc0).Concat(BitConverter.GetBytes(adc1)).ToArray(), 0);
                case PrinterCommand.IsProbePresent:
                    return (new[] { (byte)(ProbePresent ? 1 : 0), (byte)0, (byte)0 }, 0);
                case PrinterCommand.GripperAutoGrip when payload.Length == 1:
                    ProbePresent = false;
                    break;
                case PrinterCommand.GripperCtrl when payload[0] == 1:
                    ProbePresent = true;
                    break;

                case PrinterCommand.ReadFlash:
                    return (headMemory.Skip(BitConverter.ToUInt16(payload, 1)).Take(BitConverter.ToUInt16(payload, 3)).ToArray(), 0);
                case PrinterCommand.WriteFlash:
                    int at = BitConverter.ToUInt16(payload, 1);
                    Array.Copy(payload, 5, headMemory, at, Math.Min(BitConverter.ToUInt16(payload, 3), HeadMemorySize - at));
                    break;
                case PrinterCommand.SetMotorPostion:
                    motors[payload[0]] = BitConverter.ToSingle(payload, 1);
                    break;
                case PrinterCommand.SetMotor2Postion:
                    motors[2] = BitConverter.ToSingle(payload, 0);
                    break;
                case PrinterCommand.GetMotorPostion:
                    return (BitConverter.GetBytes(motors[payload[0]]), 0);
                case PrinterCommand.GetMotor2Position:
                    return (BitConverter.GetBytes(motors[2]), 0);
                case PrinterCommand.GetMotorVersion:
                    return (Encoding.ASCII.GetBytes(MotorVersions[payload[0]]), 0);
                case PrinterCommand.MirrorSweep:
                    return (SweepMirror(), 0);
                case PrinterCommand.ReadRHSensors:
                    return (BitConverter.GetBytes(Temperature).Concat(BitConverter.GetBytes(Humidity)).ToArray(), 0);
                case PrinterCommand.ReadIoCounters:
                    return (Encoding.ASCII.GetBytes($"frames received: {framesReceived}, answered: {framesAnswered}"), 0);

                case PrinterCommand.FreeScriptSpace:
                    var free = Enumerable.Range(1, 15).Select(i => (byte)i).FirstOrDefault(i => !scripts.ContainsKey(i));
                    return free == 0 ? (Array.Empty<byte>(), (PrinterError)1) : (new[] { free }, 0);
                case PrinterCommand.AddScript:
                    scripts[payload[0]] = Encoding.ASCII.GetString(payload, 1, payload.Length - 1);
                    break;
                case PrinterCommand.DeleteScript:
                    scripts.Remove(payload[0]);
                    break;
                case PrinterCommand.RunScriptCommand:
                    if (!scripts.TryGetValue(payload[0], out var script))
                    {
                        return (Array.Empty<byte>(), (PrinterError)1);
                    }
                    Run(payload[0], script);
                    break;
                case PrinterCommand.GetData when payload.Length == 0:
                    return (Encoding.ASCII.GetBytes($"latest:{writeIndex} size:{RingSize}"), 0);
                case PrinterCommand.GetData:
                    Sample(now);
                    return (ReadRing(BitConverter.ToInt16(payload, 0), BitConverter.ToInt32(payload, 2)), 0);

                case PrinterCommand.PrintListControl:
                    // Starting the list begins a new count; stopping it drops the points not yet processed.
                    printListRunning = payload[0] == 1;
                    if (printListRunning)
                    {
                        printListAdded = printListProcessed = 0;
                    }
                    printList.Clear();
                    retractSet = false;
                    break;
                case PrinterCommand.PrintListAddPoints:
                    int accepted = Math.Min(payload.Length / 24, PrintListSize - printList.Count);
                    for (int i = 0; i < accepted; i++)
                    {
                        printList.Enqueue(new[] { 0, 8, 16 }.Select(o => BitConverter.ToDouble(payload, i * 24 + o)).ToArray());
                    }
                    printListAdded += accepted;
                    return (new[] { (byte)accepted }, 0);
                case PrinterCommand.PrintListGetProgress:
                    ProcessPrintList(now);
                    return (new[] { (byte)(printListRunning ? 1 : 0) }.Concat(BitConverter.GetBytes(printListAdded)).Concat(BitConverter.GetBytes(printListProcessed)).ToArray(), 0);
                case PrinterCommand.CtrlbAcsGetStateBuffer5:
                    // While the print list runs, the motion controller waits for the retract height.
                    return (new[] { (byte)(printListRunning && !retractSet ? AcsBufferState.WaitingForInput : 0) }, 0);
                case PrinterCommand.CtrlsaRetractSet:
                    retractSet = true;
                    break;
                case PrinterCommand.CtrlbAcsGetApproachZ:
                    return (BitConverter.GetBytes((float)axes[2].Position(now)), 0);
            }
            return (Array.Empty<byte>(), 0);
        }

        /// <summary>
        /// Sweeps the mirror from 0 to its range in steps: per step a record of score, position [µm] and photodiode
        /// value (the order MirrorSweep reads), the photodiode following the reflection around the mirror optimum.
        /// </summary>
        private byte[] SweepMirror()
        {
            var records = new List<byte>();
            for (float position = 0; position <= MirrorRange; position += MirrorSweepStep)
            {
                float score = (float)Math.Exp(-Math.Pow((position - MirrorOptimum) / 200, 2));
                records.AddRange(new[] { score, position, (Adc0 + Adc1) * score }.SelectMany(BitConverter.GetBytes));
                motors[2] = position;
            }
            return records.ToArray();
        }

        /// <summary>
        /// A version 4 head configuration block (HeadCfg's layout) at the start of the head memory: header, format
        /// version, type, serial, the squiggle ranges and centres [µm], the SLD consumption and the current sensor's resistance.
        /// </summary>
        private static byte[] HeadConfiguration() =>
            Encoding.ASCII.GetBytes("TVXHEAD ").Concat(BitConverter.GetBytes(4)).Concat(Encoding.ASCII.GetBytes("STD "))
                .Concat(BitConverter.GetBytes(1001L)).Concat(new[] { 2000f, 2000f, 480f, 520f, 40f, 0.1f }.SelectMany(BitConverter.GetBytes))
                .Concat(new byte[HeadMemorySize - 48]).ToArray();

        /// <summary>
        /// Queues the samples of a run of the script: each top-level action of its JSON list gives
        /// SamplesPerAction samples, the last of which ends it (trigger 1 if it has triggers, else 0).
        /// </summary>
        private void Run(byte id, string script)
        {
            int depth = 0, action = 0;
            for (int i = 0; i < script.Length; i++)
            {
                depth += script[i] == '{' || script[i] == '[' ? 1 : script[i] == '}' || script[i] == ']' ? -1 : 0;
                if (script[i] == '{' && depth == 2)
                {
                    action++;
                    int end = i, d = 0;
                    do { d += script[end] == '{' ? 1 : script[end] == '}' ? -1 : 0; end++; } while (d > 0);
                    int trigger = script.Substring(i, end - i).Contains("triggers:[{") ? 1 : 0;
                    for (int s = 1; s <= SamplesPerAction; s++)
                    {
                        int reason = s < SamplesPerAction ? 1 << ScriptData.REASON_WAIT_BIT : trigger << 8 | 0x01;
                        scriptStates.Enqueue(id << 20 | action << 14 | reason);
                    }
                }
            }
            scriptStates.Enqueue(0);
        }

        /// <summary>The photodiode halves at stage height <paramref name="z"/>: pressed below the contact height, the beam moves from channel 0 to channel 1.</summary>
        private (int Adc0, int Adc1) Adcs(double z)
        {
            int bend = (int)Math.Clamp((ContactZ - z) * 1000 * CountsPerMicrometer, 0, Adc0);
            return (Adc0 - bend, Adc1 + bend);
        }

        /// <summary>Writes the samples due since the last call (at the scripting rate) into the ring, script samples first.</summary>
        private void Sample(double now)
        {
            int due = (int)Math.Min(RingSize - 1, (now - sampledUntil) * ScriptingFrequency);
            sampledUntil = due == RingSize - 1 ? now : sampledUntil + (double)due / ScriptingFrequency;
            due = Math.Min(RingSize - 1, Math.Max(due, scriptStates.Count));
            // Each sample carries the deflection of the ADC readings at its Z, (ADC1 - ADC0) / (ADC1 + ADC0) as Telvanex's ADCValues.
            double z = axes[2].Position(now);
            (int adc0, int adc1) = Adcs(z);
            for (int i = 0; i < due; i++)
            {
                ring[writeIndex] = (scriptStates.Count > 0 ? scriptStates.Dequeue() : 0, (float)(adc1 - adc0) / (adc1 + adc0), z);
                writeIndex = (writeIndex + 1) % RingSize;
            }
        }

        /// <summary>Records from <paramref name="from"/> up to the newest or the end of the ring, at most <paramref name="max"/>.</summary>
        private byte[] ReadRing(int max, int from)
        {
            if (from < 0 || from >= RingSize)
            {
                return Array.Empty<byte>();
            }
            int count = Math.Min(max, (writeIndex >= from ? writeIndex : RingSize) - from);
            return Enumerable.Range(from, count).SelectMany(i => BitConverter.GetBytes(ring[i].State)
                .Concat(BitConverter.GetBytes(ring[i].Deflection)).Concat(BitConverter.GetBytes(ring[i].Z))).ToArray();
        }

        /// <summary>A running list takes its points in order, each once the stage has reached the one before.</summary>
        private void ProcessPrintList(double now)
        {
            while (printListRunning && printList.Count > 0 && axes.All(a => !a.IsMoving(now)))
            {
                var point = printList.Dequeue();
                for (int a = 0; a < 3; a++)
                {
                    axes[a].MoveTo(now, point[a], 0);
                }
                printListProcessed++;
            }
        }

        /// <summary>One stage axis: a move runs from where the axis was to the target at the given speed.</summary>
        private class Axis
        {
            private readonly double home;
            private double from, to, speed, start;

            /// <summary>The axis starts at its home position.</summary>
            public Axis(float max, float home)
            {
                Max = max;
                this.home = from = to = home;
            }

            public float Max { get; }

            public bool Initialized { get; private set; }

            public bool Holds(double pos) => pos >= 0 && pos <= Max;

            public void Home()
            {
                from = to = home;
                Initialized = true;
            }

            public void MoveTo(double now, double target, double speed)
            {
                from = Position(now);
                to = target;
                this.speed = speed;
                start = now;
            }

            public void Stop(double now) => MoveTo(now, Position(now), 0);

            public bool IsMoving(double now) => Position(now) != to;

            public double Position(double now)
            {
                double travelled = speed * (now - start);
                return speed <= 0 || travelled >= Math.Abs(to - from) ? to : from + Math.Sign(to - from) * travelled;
            }
        }
    }
}
