/*
 * Stands in for the board behind IAfmController, keeping every value a caller sets in fields so
 * the matching getter reads it back, while most other commands are accepted and ignored or answer
 * with fixed values. Stage moves pass through CheckRange before the position is stored, and
 * ReadPosData, AcsGetLastApproachZ and each queued sample read that stored position back.
 * WriteScript stores a script under the lowest free id and records it as the last one, which the
 * parameterless RunScript then runs. RunScript turns the script's JSON actions into samples on a
 * concurrent queue, and GetData drains that queue in one call.
 */
#nullable disable
using Telvanex.BotInterfaces;
using Telvanex.PPI;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Units;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Telvanex.Drivers
{
    /// <summary>
    /// The backend BotDriver uses when BotDriver.UseSimulatedBackend is set. It keeps the stage, the
    /// aligner motors, the head memory, the settings and the scripts in memory and answers as the board
    /// does. Stage positions are in the unit the callers pass (Telvanex uses millimetres); moves end at once,
    /// and a target outside the axis range fails with AxisMoveOutOfRange. A script run queues, for each
    /// action, samples tagged with the script and action id; the last one ends the action with trigger
    /// id 1 (its first trigger fired), or 0 for an action without triggers. A sample with script id 0
    /// then marks the end of the script. Without a running script GetData returns idle samples.
    /// </summary>
    public class SimulatedController : IAfmController
    {
        /// <summary>
        /// Samples RunScript queues per action, which must be at least 1 so each action gets its
        /// ending sample; with 3, a two-action script queues 3 * 2 + 1 = 7 samples, counting the
        /// end-of-script one.
        /// </summary>
        private const int SamplesPerAction = 3;
        /// <summary>
        /// Number of idle samples GetData returns when the queue is empty, so a poll never gets an
        /// empty list.
        /// </summary>
        private const int IdleSamplesPerRead = 12;

        /// <summary>
        /// Current X, Y and Z at indexes 0, 1 and 2; they start at 0, which lies inside every axis
        /// range.
        /// </summary>
        private readonly float[] stagePos = new float[3];
        /// <summary>
        /// Upper limits per axis in the callers' unit; ReadAxisRange and CheckRange both take 0 as
        /// the lower limit of all three.
        /// </summary>
        private readonly float[] stageMax = { 150, 150, 50 };
        /// <summary>
        /// Set by InitAxis and never cleared; an axis id outside 0..2 throws
        /// IndexOutOfRangeException here and in the other per-axis arrays.
        /// </summary>
        private readonly bool[] axisInitialized = new bool[3];
        /// <summary>
        /// Aligner motor positions; every axis id other than 0 and 1 shares slot 2.
        /// </summary>
        private readonly float[] motorPos = new float[3];
        /// <summary>
        /// Script text by id 1 to 15; the dictionary is also the lock object for WriteScript,
        /// DeleteScript and RunScript.
        /// </summary>
        private readonly Dictionary<byte, string> scripts = new Dictionary<byte, string>();
        /// <summary>
        /// A ConcurrentQueue, so enqueueing in RunScript and dequeuing in GetData need no lock of
        /// their own.
        /// </summary>
        private readonly ConcurrentQueue<ScriptData> samples = new ConcurrentQueue<ScriptData>();
        /// <summary>
        /// Head EEPROM content; ReadHeadEeprom slices its bytes and WriteHeadEeprom replaces it
        /// whole.
        /// </summary>
        private AfmController.HeadCfg headCfg = new AfmController.HeadCfg { Header = "SIMHEAD ", FormatVersion = 4, Type = "SIM ", Serial = 1 };
        private byte mode = (byte)PrinterAfmStateRequestResponse.Idle;
        /// <summary>
        /// Id of the latest WriteScript; it stays 0 until one succeeds and is set back to 0 when no
        /// id is free, and RunScript() then finds no script under 0 and throws
        /// KeyNotFoundException.
        /// </summary>
        private byte lastScriptId;
        private bool digitalIn, printListOn;
        /// <summary>
        /// Running total of positions ever added; GetPrintListProgress reports it both as added and
        /// as processed.
        /// </summary>
        private int printListAdded;
        private float thresholdHi, thresholdLo, advThreshold, advMinThreshold, advMaxThreshold, triggerEstimate;
        private byte detectionWindow, idleDetectionWindow, afterZMotionWindow;
        private double retract;

        public SimulatedController(Action<Exception> asynchErrorHandler)
        {
        }

        public void Connect() { }
        public void Disconnect() { }
        public bool AreApplicationCommandsSupported() => true;
        public string GetErrInfo() => "Simulated AFM controller";
        public string GetFwVersion() => "simulated";
        public string GetAcsVersion() => "simulated";
        public string ReadCpuClockInfo() => "simulated";
        public string ReadEeprom() => "Board Name: simulated" + Environment.NewLine;
        public void Reboot() { }
        /// <summary>
        /// Delegates to an AfmController built with a null handler, so the checksum comes from the
        /// same code as the board driver's.
        /// </summary>
        public uint Crc32(byte[] message) => new AfmController(null).Crc32(message);

        public void EnterIdle() => mode = (byte)PrinterAfmStateRequestResponse.Idle;
        public void EnterScripting() => mode = (byte)PrinterAfmStateRequestResponse.Scripting;
        public void EnterRawSampling() => mode = 3;
        public void EnterScriptingDebug() => mode = 4;
        public bool IsInIdle() => mode == (byte)PrinterAfmStateRequestResponse.Idle;
        public bool IsInScripting() => mode == (byte)PrinterAfmStateRequestResponse.Scripting;
        public int ReadFreq(AfmController.SamplingFrequencies f) => f == AfmController.SamplingFrequencies.RawInternal ? 300000 : 1000;

        public void BeginRawSampling() { }
        public bool EndRawSampling() => true;
        public void ResetRaw() { }
        public List<uint> GetRawData() => new List<uint>();

        #region Stage
        public void InitAxis(int axisId) => axisInitialized[axisId] = true;
        /// <summary>
        /// Ignores fromCache and answers from the array, so the result is never null.
        /// </summary>
        public bool? IsAxisInitialized(int axisId, bool fromCache = false) => axisInitialized[axisId];
        public bool IsAxisMoving(int axisId) => false;
        public void SetMoveAsCompleted(int axisId) { }
        public void StopAxis(int axisId) { }
        public void SetAxisMode(int axisId, bool enable) { }
        public void BacklashCompensation(bool enable) { }
        public string GetAxisSerialNumber(int axisId) => "SIM-" + axisId;
        public string GetStageIOStats() => "";

        public void ReadAxisRange(int axisId, out float min, out float max)
        {
            min = 0;
            max = stageMax[axisId];
        }

        public void BeginMove(int axisId, float pos, float speed)
        {
            // Checked before storing, so a rejected target leaves the axis where it was; with Z
            // max 50, BeginMove(2, 60, s) throws and Z keeps its value.
            CheckRange(axisId, pos);
            stagePos[axisId] = pos;
        }

        public void BeginMoveXY(double x, double y, double speed)
        {
            // Both axes are checked before either is written, so a bad Y also leaves X unchanged.
            CheckRange(0, x);
            CheckRange(1, y);
            stagePos[0] = (float)x;
            stagePos[1] = (float)y;
        }

        /// <summary>
        /// Accepts the closed range 0..max: 150 on X passes, 150.01 fails, as does any negative
        /// value.
        /// </summary>
        private void CheckRange(int axisId, double pos)
        {
            if (pos < 0 || pos > stageMax[axisId])
            {
                var error = (int)PrinterError.AxisMoveOutOfRange;
                // The exception carries the AxisMoveOutOfRange code and names the begin-move
                // command, whether it came from BeginMove or BeginMoveXY.
                throw new BotException($"Device returned error ({error},{PrinterError.AxisMoveOutOfRange}) for {(short)PrinterCommand.CtrlsaBeginMove}", error);
            }
        }

        public void ReadPosData(out float x, out float y, out float z)
        {
            x = stagePos[0];
            y = stagePos[1];
            z = stagePos[2];
        }

        public void PrintListControl(bool enable) => printListOn = enable;

        public int TryAddToPrintList(IEnumerable<Pos3D> positions)
        {
            // Enumerates the positions once to count them; nothing is stored, only the total
            // grows.
            var count = positions.Count();
            printListAdded += count;
            return count;
        }

        public void GetPrintListProgress(out bool isRunning, out int added, out int processed)
        {
            isRunning = printListOn;
            added = printListAdded;
            // Processed equals added, so progress is always reported as complete.
            processed = printListAdded;
        }
        #endregion

        #region Head, aligners, sensors
        /// <summary>
        /// Axes 0 and 1 have their own slots; any other value, negatives included, maps to slot 2,
        /// so the index never leaves the array.
        /// </summary>
        public void SetMotorPos(int axis, float target) => motorPos[axis == 0 || axis == 1 ? axis : 2] = target;
        public float GetMotorPos(int axis) => motorPos[axis == 0 || axis == 1 ? axis : 2];
        public string GetMotorVersion(int axis) => "simulated";
        public void CalibrateMotor(int axis, int config) { }
        public void ManualInit(byte deviceId) { }
        public void DevicePresenceCheck(byte deviceMask) { }
        public void LaserCtrl(bool on, bool unsafeOn = false) { }
        public void LedCtrl(float illumination) { }
        public void GripperCtrl(bool open) { }
        public void GripperAutoGrip(float fwdForce, float bwdForce) { }
        public void GripperAutoRelease() { }
        public Tuple<bool, ushort> IsProbePresent() => Tuple.Create(true, (ushort)0);
        public void LaserAlignerSetCtrlMode(int axisId, bool enablePid) { }
        public void MirrorSetCtrlMode(bool enablePid) { }
        public IEnumerable<Tuple<float, float, float>> LaserSweep(int axisId, float start, float end) => new List<Tuple<float, float, float>>();
        public IEnumerable<Tuple<float, float, float>> MirrorSweep(byte sweepMode, byte alignMode) => new List<Tuple<float, float, float>>();
        /// <summary>
        /// offset and count are chars used as numbers; Skip and Take stop at the end, so a range
        /// past the last byte returns fewer bytes or none.
        /// </summary>
        public byte[] ReadHeadEeprom(char offset, char count) => headCfg.ToBytes().Skip(offset).Take(count).ToArray();
        /// <summary>
        /// Stores the given object; reads return it until the next write.
        /// </summary>
        public void WriteHeadEeprom(AfmController.HeadCfg cfg) => headCfg = cfg;

        public bool ReadHeadEepromReturnConfig(out AfmController.HeadCfg cfg)
        {
            cfg = headCfg;
            return true;
        }

        public void ReadAdcValues(out int adc0, out int adc1) { adc0 = 0; adc1 = 0; }
        public float ReadAnalogIn() => 0;
        public bool ReadDigitalIn() => digitalIn;
        public void SetDigitalIn(bool enable) => digitalIn = enable;
        public void ReadPwrSensor(out float temperature, out float current) { temperature = 25; current = 0.5f; }
        public void ReadRHSensor(out float temperature, out float humidity) { temperature = 25; humidity = 40; }
        public void PrintingChamberTemperatureSensorInit() { }
        public byte GetPrintingChamberTemperatureSensorVersion() => 1;
        public float GetPrintingChamberTemperatureSensorRead() => 25;
        public void SetNetworkConfig(uint ip, uint netmask, uint xyzIP) { }
        public void SetUserSignal(uint signalId) { }
        public void ClearUserSignal(uint signalId) { }
        #endregion

        #region Thresholds, motion controller, logs
        /// <summary>
        /// Each setter below stores its value unchanged for the matching getter, without any
        /// validation.
        /// </summary>
        public void SetThresholdHi(float tresholdHi) => thresholdHi = tresholdHi;
        public float GetThresholdHi() => thresholdHi;
        public void SetThresholdLo(float tresholdLo) => thresholdLo = tresholdLo;
        public float GetThresholdLo() => thresholdLo;
        public void SetAdvancedThreshold(float advancedThreshold) => advThreshold = advancedThreshold;
        public float GetAdvancedThreshold() => advThreshold;
        public void SetAdvancedMinThreshold(float advancedThreshold) => advMinThreshold = advancedThreshold;
        public float GetAdvancedMinThreshold() => advMinThreshold;
        public void SetAdvancedMaxThreshold(float advancedThreshold) => advMaxThreshold = advancedThreshold;
        public float GetAdvancedMaxThreshold() => advMaxThreshold;
        /// <summary>
        /// The ushort is widened to float when GetAdvancedTriggerEstimate returns it.
        /// </summary>
        public void SetAdvancedTriggerEstimate(ushort advancedThreshold) => triggerEstimate = advancedThreshold;
        public float GetAdvancedTriggerEstimate() => triggerEstimate;
        public void SetDetectionWindowStandard(byte defaultWindow) => detectionWindow = defaultWindow;
        public byte GetDetectionWindowStandard() => detectionWindow;
        public void SetDetectionWindowStandardIdle(byte defaultWindow) => idleDetectionWindow = defaultWindow;
        public byte GetDetectionWindowStandardIdle() => idleDetectionWindow;
        public void SetAfterZMotionDetectionWindow(byte waitAfterZMotionWindow) => afterZMotionWindow = waitAfterZMotionWindow;
        public byte GetAfterZMotionDetectionWindow() => afterZMotionWindow;
        public void SetBuffer5Mode(Buffer5Mode buffer5Mode) { }
        public AcsBufferState AcsGetStateBuffer5() => AcsBufferState.WaitingForInput;
        public void AcsSetRetract(double valueMillimeter) => retract = valueMillimeter;
        /// <summary>
        /// Invariant culture keeps a point as the decimal separator whatever the system locale, so
        /// 0.5 gives "0.5".
        /// </summary>
        public string AcsGetRetract() => retract.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Reports the current Z, as no approach is simulated.
        /// </summary>
        public double AcsGetLastApproachZ() => stagePos[2];
        public void AcsBeginPoPSetup() { }
        public void AcsEndPoPSetup() { }
        public void AcsAddPoPWaypoint(double xPos, double yPos, double zPos) { }
        public void DbgLogReset() { }
        public void DbgLogGetStats(out int dataSize, out int bufferSize) { dataSize = 0; bufferSize = 0; }
        public string DbgLogReadBlock() => "";
        #endregion

        #region Files and scripts
        /// <summary>
        /// File contents are discarded.
        /// </summary>
        public void WriteFile(string fileName, byte[] content) { }
        public void WriteFile(string fileName, Stream r) { }

        /// <summary>
        /// The lock covers both choosing and storing the id, so two concurrent writes cannot take
        /// the same one.
        /// </summary>
        public void WriteScript(string script, out char newId)
        {
            lock (scripts)
            {
                // Script ids have 4 bits in a sample's state, and 0 means no script.
                lastScriptId = Enumerable.Range(1, 15).Select(i => (byte)i).FirstOrDefault(i => !scripts.ContainsKey(i));
                // FirstOrDefault gives 0 once ids 1..15 are all taken.
                if (lastScriptId == 0)
                {
                    throw new BotException("No free script space");
                }
                scripts[lastScriptId] = script;
                newId = (char)lastScriptId;
            }
        }

        /// <summary>
        /// Removing an unknown id does nothing; a freed id is taken again by the next WriteScript
        /// when it is the lowest free one.
        /// </summary>
        public void DeleteScript(byte id) { lock (scripts) scripts.Remove(id); }

        /// <summary>
        /// Runs the script stored by the latest WriteScript.
        /// </summary>
        public void RunScript() => RunScript(lastScriptId);

        public void RunScript(byte id)
        {
            string script;
            // Only the lookup is locked; an unknown id throws KeyNotFoundException before anything
            // is queued.
            lock (scripts) script = scripts[id];
            // The parsed root must be a list of action objects; any other shape fails the cast
            // with InvalidCastException.
            var actions = (List<object>)JsonHelper.ParseString(script)[""];
            // Action numbers are 1-based, so the first action is tagged 1.
            for (int a = 1; a <= actions.Count; a++)
            {
                var action = (Dictionary<string, object>)actions[a - 1];
                // 1 for a non-empty triggers list, otherwise 0; a missing key and an empty list
                // both give 0.
                int trigger = action.TryGetValue("triggers", out var triggers) && ((List<object>)triggers).Count > 0 ? 1 : 0;
                for (int i = 1; i <= SamplesPerAction; i++)
                {
                    // Until its last sample the action waits; the last one gives the trigger and
                    // a reason that ends the action.
                    int reason = i < SamplesPerAction ? 1 << ScriptData.REASON_WAIT_BIT : trigger << 8 | 0x01;
                    // Packs the script id from bit 20, the action number from bit 14 and the
                    // reason below it; script 2, action 3, last sample with a trigger gives 2<<20
                    // | 3<<14 | 1<<8 | 1 = 0x20C101. ZPos is the Z at the moment RunScript ran.
                    samples.Enqueue(new ScriptData { State = id << 20 | a << 14 | reason, ZPos = stagePos[2] });
                }
            }
            // Queued after every action's samples, so the end marker always comes last for this
            // run.
            samples.Enqueue(new ScriptData { ZPos = stagePos[2] });
        }

        public void UpdateLatestPos() { }

        /// <summary>
        /// Drains everything queued so far in one call; samples enqueued while it drains may be
        /// included.
        /// </summary>
        public List<ScriptData> GetData()
        {
            var result = new List<ScriptData>();
            while (samples.TryDequeue(out var sample))
            {
                result.Add(sample);
            }
            if (result.Count == 0)
            {
                // An empty queue yields 12 entries equal to one idle sample carrying the current Z
                // and state 0.
                result.AddRange(Enumerable.Repeat(new ScriptData { ZPos = stagePos[2] }, IdleSamplesPerRead));
            }
            return result;
        }
        #endregion
    }
}
