/*
 * Holds the tuning values of a 3D print driver, with defaults, allowed ranges and an XML form.
 * Reading goes through Deserialize, which lets XmlSerializer create an instance and call ReadXml.
 * ReadXml overwrites only the properties whose elements appear and rejects values outside the
 * static ranges. Writing goes through the WriteXml overload that takes a DriverSettingsType.
 * Before any XML holding either time-out action element is read,
 * SetStaticDisplayNamesOfTimeOutActions must be called, because those values are checked against
 * static lists it stores.
 */
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telvanex.Settings
{
    /// <summary>
    /// Per instance, state is only the auto-properties below. The ranges and display-name lists are
    /// static and shared by every instance.
    /// </summary>
    public class Printer3DSettingsV1 : IDriverSettings, IXmlSerializable
    {
        /// <summary>
        /// Allows zero, so WaitTimeBeforeApproach may be 0 s. The upper limit is 1 h.
        /// </summary>
        public static readonly Range<Time> WaitTimeRange = new Range<Time>(Time.FromSeconds(0), Time.FromHours(1));
        /// <summary>
        /// Shared by TimeOutDuration, TipBreathingTimeOutDuration and both tip-breathing hold
        /// times. Each must lie between 1 s and 1 h.
        /// </summary>
        public static readonly Range<Time> TimeOutRange = new Range<Time>(Time.FromSeconds(1), Time.FromHours(1));
        public static readonly Range<TimeSpan> PressureHoldTimeSpanRange = new Range<TimeSpan>(TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10));

        /// <summary>
        /// SafetyRetractDistance must lie between 10 µm and 500 µm. Its default of 20 µm is inside.
        /// </summary>
        public static readonly Range<Length> SafetyRetractDistanceRange = new Range<Length>(Length.FromMicrometer(10), Length.FromMicrometer(500));
        /// <summary>
        /// Starts at Length.Zero, so a print retract distance of zero can be read.
        /// </summary>
        public static readonly Range<Length> PrintRetractDistanceRange = new Range<Length>(Length.Zero, Length.FromMillimeter(2));
        public static readonly Range<Length> InitialRetractHeightRange = new Range<Length>(Length.FromMicrometer(0.1), Length.FromMicrometer(1000));
        /// <summary>
        /// One range serves all five detection thresholds and ApproachDetectionThreshold.
        /// </summary>
        public static readonly Range<Deflection> DeflectionRange = new Range<Deflection>(new Deflection(0.000001, false), new Deflection(0.1, false));
        /// <summary>
        /// Compared after byte.Parse, so only 0 to 250 of the byte's 0 to 255 pass.
        /// </summary>
        public static readonly Range<byte> MuteAfterStageMotionRange = new Range<byte>(0, 250);
        /// <summary>
        /// The lower bound is 4, so a stored window of "3" parses as a byte but still fails the
        /// range check.
        /// </summary>
        public static readonly Range<byte> DetectionWindowRange = new Range<byte>(4, 200);
        public static readonly Range<Velocity> ApproachSpeedRange = new Range<Velocity>(Velocity.FromDistance(Length.FromMicrometer(0.1)), Velocity.FromDistance(Length.FromMicrometer(50)));
        public static readonly Range<Length> VoxelRetractHeightRange = new Range<Length>(Length.FromMicrometer(0.05), Length.FromMicrometer(10));
        /// <summary>
        /// TriggerEstimate is a ushort, so "70000" fails in ushort.Parse with an overflow before
        /// this range is consulted.
        /// </summary>
        public static readonly Range<ushort> TriggerEstimateRange = new Range<ushort>(1, 10000);

        /// <summary>
        /// Both limits are below zero, so a negative-pressure value of 0 or any positive value is
        /// rejected.
        /// </summary>
        public static readonly Range<Pressure> NegativePressureRange = new Range<Pressure>(Pressure.FromMillibar(-10000), Pressure.FromMillibar(-0.1));
        public static readonly Range<Pressure> PositivePressureRange = new Range<Pressure>(Pressure.FromMillibar(0.1), Pressure.FromMillibar(10000));
        /// <summary>
        /// Shared by the three tip-breathing count limits. A zero count fails the check.
        /// </summary>
        public static readonly Range<uint> TipBreathingCountRange = new Range<uint>(1, 10000);

        /// <summary>
        /// Set only through SetStaticDisplayNamesOfTimeOutActions. ReadXml calls Contains on it for
        /// TimeOutAction, so reading that element while it is null throws a NullReferenceException.
        /// </summary>
        public static IList<string> TimeOutActionsDisplayNames;
        public static IList<string> TipBreathingTimeOutActionsDisplayNames;

        /// <summary>
        /// ReadXml and WriteXml use these strings as XML element names. Changing one means files
        /// written with the old name are silently skipped on read.
        /// </summary>
        private const string RootTag = "Printer3DSettingsV1";
        private const string DetectionWindowStandardTag = "DetectionWindowStandard";
        private const string DetectionWindowStandardIdleTag = "DetectionWindowStandardIdle";
        private const string InitialApproachSpeedTag = "InitialApproachSpeed";
        private const string ApproachDetectionThresholdTag = "ApproachDetectionThreshold";
        private const string InitialRetractHeightTag = "InitialRetractHeight";
        private const string RecordLogFilesTag = "RecordLogFiles";
        private const string PrintRetractDistanceTag = "PrintRetractDistance";
        private const string SafetyRetractDistanceTag = "SafetyRetractDistance";
        private const string WaitTimeBeforeApproachTag = "WaitTimeBeforeApproach";
        private const string TimeOutDurationTag = "TimeOutDuration";
        private const string TimeOutActionTag = "TimeOutAction";
        private const string VoxelRetractHeightTag = "VoxelRetractHeight";
        private const string ThresholdStandardTag = "DetectionThresholdStandard";
        private const string ThresholdStandardIdleTag = "DetectionThresholdStandardIdle";
        private const string ThresholdSensitiveTag = "DetectionThresholdSensitive";
        private const string ThresholdSensitiveMaxTag = "DetectionThresholdSensitiveMax";
        private const string ThresholdSensitiveMinTag = "DetectionThresholdSensitiveMin";
        private const string TriggerEstimateTag = "TriggerEstimate";
        private const string MuteAfterStageMotionTag = "MuteAfterStageMotion";
        /// <summary>
        /// The element name is "TipBreathingTimeoutAction" and carries the
        /// TipBreathingTimeoutAction string, whatever the constant is called.
        /// </summary>
        private const string EnableTipBreathingTag = "TipBreathingTimeoutAction";
        private const string TipBreathingTimeoutTag = "TipBreathingTimeOutDuration";
        private const string NegativePressureTag = "TipBreathingNegativePressure";
        private const string NegativePressureHoldTimeTag = "TipBreathingNegativePressureHoldTime";
        private const string PositivePressureTag = "TipBreathingPositivePressure";
        private const string PositivePressureHoldTimeTag = "TipBreathingPositivePressureHoldTime";
        private const string MaxConsecutiveTipBreathingTag = "TipBreathingMaxConsecutive";
        private const string MaxPerProbeTipBreathingTag = "TipBreathingMaxPerProbe";
        private const string MaxPerPrintListTipBreathingTag = "TipBreathingMaxPerPrintList";
        

        /// <summary>
        /// Always reports true; no state is consulted.
        /// </summary>
        public bool GlobalConfigChanged { get => true; }
        /// <summary>
        /// Returns a new empty array on each access.
        /// </summary>
        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[]
        {
        };

        /// <summary>
        /// Defaults set by the initializers stay in place for any element that is missing from the
        /// XML being read.
        /// </summary>
        public Deflection ThresholdStandard { get; set; } = new Deflection(0.0015, false);
        public Deflection ThresholdStandardIdle { get; set; } = new Deflection(0.0007, false);
        public Deflection ThresholdSensitive { get; set; } = new Deflection(0.000020, false);
        public Deflection ThresholdSensitiveMax { get; set; } = new Deflection(0.000022, false);
        public Deflection ThresholdSensitiveMin { get; set; } = new Deflection(0.000018, false);

        /// <summary>
        /// The default of 300 lies inside TriggerEstimateRange (1 to 10000).
        /// </summary>
        public ushort TriggerEstimate { get; set; } = 300;
        public byte MuteAfterStageMotion { get; set; } = 45;
        public byte DetectionWindowStandard { get; set; } = 10;
        public byte DetectionWindowStandardIdle { get; set; } = 10;

        /// <summary>
        /// The defaults of -300 mbar and 300 mbar fall inside NegativePressureRange and
        /// PositivePressureRange.
        /// </summary>
        public Pressure TipBreathingNegativePressure { get; set; } = Pressure.FromMillibar(-300);
        public Pressure TipBreathingPositivePressure { get; set; } = Pressure.FromMillibar(300);
        public Time TipBreathingNegativePressureHoldTime { get; set; } = Time.FromSeconds(7);
        public Time TipBreathingPositivePressureHoldTime { get; set; } = Time.FromSeconds(10);
        public uint TipBreathingMaxConsecutive { get; set; } = 5;
        public uint TipBreathingMaxPerProbe { get; set; } = 15;
        public uint TipBreathingMaxPerPrintList { get; set; } = 30;

        /// <summary>
        /// The default of 10 µm lies inside ApproachSpeedRange, which is built from 0.1 µm and 50
        /// µm.
        /// </summary>
        public Velocity InitialApproachSpeed { get; set; } = Velocity.FromDistance(Length.FromMicrometer(10));
        public Deflection ApproachDetectionThreshold { get; set; } = new Deflection(0.02, false);
        public Length InitialRetractHeight { get; set; } = Length.FromMicrometer(3);
        public bool RecordLogFiles { get; set; } = true;
        public Length PrintRetractDistance { get; set; } = Length.FromMicrometer(100);
        public Length SafetyRetractDistance { get; set; } = Length.FromMicrometer(20);
        public Time WaitTimeBeforeApproach { get; set; } = Time.FromSeconds(10);
        public Time TimeOutDuration { get; set; } = Time.FromMinutes(1);
        public Time TipBreathingTimeOutDuration { get; set; } = Time.FromSeconds(15);
        /// <summary>
        /// Reading accepts this value back only if it appears in TimeOutActionsDisplayNames.
        /// Writing copies it as is.
        /// </summary>
        public string TimeOutAction { get; set; } = "Cancel and continue";
        /// <summary>
        /// On read, it must be one of TipBreathingTimeOutActionsDisplayNames. The default is "No".
        /// </summary>
        public string TipBreathingTimeoutAction { get; set; } = "No";
        public Length VoxelRetractHeight { get; set; } = Length.FromMicrometer(1);

        /// <summary>
        /// Throws ArgumentNullException for a null node. Otherwise it returns a new instance whose
        /// properties start at their defaults, with ReadXml applying whatever the node supplies.
        /// </summary>
        public static Printer3DSettingsV1 Deserialize(XmlNode node)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));

            using XmlNodeReader reader = new XmlNodeReader(node);
            // The reader is moved onto the node's content before the serializer sees it, so
            // ReadXml can find the root element name on reader.Name.
            reader.EnforceRead(String.Empty);

            // XmlSerializer sees that the type implements IXmlSerializable, so it constructs an
            // instance and delegates to ReadXml rather than mapping properties itself.
            XmlSerializer serializer = new XmlSerializer(typeof(Printer3DSettingsV1));
            return (Printer3DSettingsV1)serializer.Deserialize(reader);
        }

        /// <summary>
        /// Stores the caller's list references as is, with no copy. Later changes to those lists
        /// alter what ReadXml accepts for the two time-out action elements.
        /// </summary>
        public static void SetStaticDisplayNamesOfTimeOutActions(IList<string> timeOutActions, IList<string> tipBreathingTimeOutActions){
            TimeOutActionsDisplayNames = timeOutActions;
            TipBreathingTimeOutActionsDisplayNames = tipBreathingTimeOutActions;
        }

        /// <summary>
        /// IXmlSerializable allows null here. No schema is offered.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the reader on the root start tag, then a flat list of child elements, each
        /// holding a single text value. The switch matches children by name, so their order does
        /// not matter and later duplicates overwrite earlier ones. Names that are not listed fall
        /// through the switch without effect. On normal return the reader sits on the root end tag,
        /// not past it.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Any other current element name is rejected at once, before anything is consumed.
            if (reader.Name != RootTag)
                throw new System.Runtime.Serialization.SerializationException($"Unexpected start tag '{reader.Name}' during deserialization of Printer3DSettingsV1");

            // A self-closing root keeps every default.
            if (reader.IsEmptyElement) 
                return;

            // Moves off the root start tag. The following check handles an open and close root
            // with no children, which also keeps every default.
            if (!reader.Read()) 
                throw new System.Runtime.Serialization.SerializationException("Could not consume start tag of settings block");
            if (reader.NodeType == XmlNodeType.EndElement)
                return;
            // Each pass consumes one child element: start tag, text, end tag. For example, with
            // <TriggerEstimate>300</TriggerEstimate> as the only child, name becomes
            // TriggerEstimate, Read lands on the text "300", the end tag is read, and a further
            // Read reaches the root end tag, which ends the loop.
            do
            {
                var name = reader.Name;

                // Moves from the child's start tag to its text node, so reader.Value below holds
                // the element's content.
                if (!reader.Read())
                    throw new System.Runtime.Serialization.SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

                switch (name)
                {
                    case ThresholdStandardTag:
                        // The property is assigned before the range check. When the exception is
                        // thrown, this instance already holds the rejected value.
                        ThresholdStandard = Deflection.FromUnitString(reader.Value);
                        if (!DeflectionRange.IsWithinRange(ThresholdStandard))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{ThresholdStandardTag} of {ThresholdStandard} is outside valid range of {DeflectionRange}.");
                        }
                        break;

                    case ThresholdStandardIdleTag:
                        ThresholdStandardIdle = Deflection.FromUnitString(reader.Value);
                        if (!DeflectionRange.IsWithinRange(ThresholdStandardIdle))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{ThresholdStandardIdleTag} of {ThresholdStandardIdle} is outside valid range of {DeflectionRange}.");
                        }
                        break;

                    case ThresholdSensitiveTag:
                        ThresholdSensitive = Deflection.FromUnitString(reader.Value);
                        if (!DeflectionRange.IsWithinRange(ThresholdSensitive))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{ThresholdSensitiveTag} of {ThresholdSensitive} is outside valid range of {DeflectionRange}.");
                        }
                        break;

                    case ThresholdSensitiveMaxTag:
                        ThresholdSensitiveMax = Deflection.FromUnitString(reader.Value);
                        if (!DeflectionRange.IsWithinRange(ThresholdSensitiveMax))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{ThresholdSensitiveMaxTag} of {ThresholdSensitiveMax} is outside valid range of {DeflectionRange}.");
                        }
                        break;

                    case ThresholdSensitiveMinTag:
                        ThresholdSensitiveMin = Deflection.FromUnitString(reader.Value);
                        if (!DeflectionRange.IsWithinRange(ThresholdSensitiveMin))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{ThresholdSensitiveMinTag} of {ThresholdSensitiveMin} is outside valid range of {DeflectionRange}.");
                        }
                        break;

                    case TriggerEstimateTag:
                        // An empty or non-numeric text makes ushort.Parse throw its own format
                        // exception, not a SerializationException.
                        TriggerEstimate = ushort.Parse(reader.Value);
                        if(!TriggerEstimateRange.IsWithinRange(TriggerEstimate))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{TriggerEstimateTag} of {TriggerEstimate} is outside valid range of {TriggerEstimateRange}.");
                        }
                        break;

                    case DetectionWindowStandardTag:
                        // For example, "300" overflows byte.Parse, and "3" parses but fails
                        // DetectionWindowRange.
                        DetectionWindowStandard = byte.Parse(reader.Value);
                        if (!DetectionWindowRange.IsWithinRange(DetectionWindowStandard))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{DetectionWindowStandardTag} of {DetectionWindowStandard} is outside valid range of {DetectionWindowRange}.");
                        }
                        break;

                    case DetectionWindowStandardIdleTag:
                        DetectionWindowStandardIdle = byte.Parse(reader.Value);
                        if (!DetectionWindowRange.IsWithinRange(DetectionWindowStandardIdle))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{DetectionWindowStandardIdleTag} of {DetectionWindowStandardIdle} is outside valid range of {DetectionWindowRange}.");
                        }
                        break;

                    case MuteAfterStageMotionTag:
                        MuteAfterStageMotion = byte.Parse(reader.Value);
                        if (!MuteAfterStageMotionRange.IsWithinRange(MuteAfterStageMotion))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{MuteAfterStageMotionTag} of {MuteAfterStageMotion} is outside valid range of {MuteAfterStageMotionRange}.");
                        }
                        break;

                    case InitialApproachSpeedTag:
                        InitialApproachSpeed = Velocity.FromUnitString(reader.Value);
                        if (!ApproachSpeedRange.IsWithinRange(InitialApproachSpeed))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{InitialApproachSpeedTag} of {InitialApproachSpeed} is outside valid range of {ApproachSpeedRange}.");
                        }
                        break;

                    case ApproachDetectionThresholdTag:
                        ApproachDetectionThreshold = Deflection.FromUnitString(reader.Value);
                        if (!DeflectionRange.IsWithinRange(ApproachDetectionThreshold))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{ApproachDetectionThresholdTag} of {ApproachDetectionThreshold} is outside valid range of {DeflectionRange}.");
                        }
                        break;

                    case InitialRetractHeightTag:
                        InitialRetractHeight = Length.FromUnitString(reader.Value);
                        if (!InitialRetractHeightRange.IsWithinRange(InitialRetractHeight))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{InitialRetractHeightTag} of {InitialRetractHeight} is outside valid range of {InitialRetractHeightRange}.");
                        }
                        break;

                    case RecordLogFilesTag:
                        // bool.Parse ignores case, so both "true" and the "True" written by
                        // WriteXml read back.
                        RecordLogFiles = bool.Parse(reader.Value);
                        break;

                    case PrintRetractDistanceTag:
                        PrintRetractDistance = Length.FromUnitString(reader.Value);
                        if (!PrintRetractDistanceRange.IsWithinRange(PrintRetractDistance))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{PrintRetractDistanceTag} of {PrintRetractDistance} is outside valid range of {PrintRetractDistanceRange}.");
                        }
                        break;

                    case SafetyRetractDistanceTag:
                        SafetyRetractDistance = Length.FromUnitString(reader.Value);
                        if (!SafetyRetractDistanceRange.IsWithinRange(SafetyRetractDistance))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{SafetyRetractDistanceTag} of {SafetyRetractDistance} is outside valid range of {SafetyRetractDistanceRange}.");
                        }
                        break;

                    case WaitTimeBeforeApproachTag:
                        WaitTimeBeforeApproach = Time.FromUnitString(reader.Value);
                        if (!WaitTimeRange.IsWithinRange(WaitTimeBeforeApproach))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{WaitTimeBeforeApproachTag} of {WaitTimeBeforeApproach} is outside valid range of {WaitTimeRange}.");
                        }
                        break;

                    case TimeOutDurationTag:
                        TimeOutDuration = Time.FromUnitString(reader.Value);
                        if (!TimeOutRange.IsWithinRange(TimeOutDuration))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{TimeOutDurationTag} of {TimeOutDuration} is outside valid range of {TimeOutRange}.");
                        }
                        break;

                    case TimeOutActionTag:
                        TimeOutAction = reader.Value;
                        // The check is plain list membership, so the text must match a display
                        // name exactly.
                        if (!TimeOutActionsDisplayNames.Contains(TimeOutAction))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{TimeOutActionTag} of {TimeOutAction} is outside valid range of {TimeOutActionsDisplayNames}.");
                        }
                        break;

                    case VoxelRetractHeightTag:
                        VoxelRetractHeight = Length.FromUnitString(reader.Value);
                        if (!VoxelRetractHeightRange.IsWithinRange(VoxelRetractHeight))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{VoxelRetractHeightTag} of {VoxelRetractHeight} is outside valid range of {VoxelRetractHeightRange}.");
                        }
                        break;
                    // Checked against the second static list, which must also be set before this
                    // element is read.
                    case EnableTipBreathingTag:
                        TipBreathingTimeoutAction = reader.Value;
                        if (!TipBreathingTimeOutActionsDisplayNames.Contains(TipBreathingTimeoutAction))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{EnableTipBreathingTag} of {TipBreathingTimeoutAction} is outside valid range of {TipBreathingTimeOutActionsDisplayNames}.");
                        }
                        break;
                    case TipBreathingTimeoutTag:
                        TipBreathingTimeOutDuration = Time.FromUnitString(reader.Value);
                        if (!TimeOutRange.IsWithinRange(TipBreathingTimeOutDuration))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{TipBreathingTimeoutTag} of {TipBreathingTimeOutDuration} is outside valid range of {TimeOutRange}.");
                        }
                        break;
                    case NegativePressureTag:
                        TipBreathingNegativePressure = Pressure.FromUnitString(reader.Value);
                        if (!NegativePressureRange.IsWithinRange(TipBreathingNegativePressure))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{NegativePressureTag} of {TipBreathingNegativePressure} is outside valid range of {NegativePressureRange}.");
                        }
                        break;
                    case PositivePressureTag:
                        TipBreathingPositivePressure = Pressure.FromUnitString(reader.Value);
                        if (!PositivePressureRange.IsWithinRange(TipBreathingPositivePressure))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{PositivePressureTag} of {TipBreathingPositivePressure} is outside valid range of {PositivePressureRange}.");
                        }
                        break;
                    case NegativePressureHoldTimeTag:
                        // Both hold times are Time values validated against TimeOutRange, giving 1
                        // s to 1 h.
                        TipBreathingNegativePressureHoldTime = Time.FromUnitString(reader.Value);
                        if (!TimeOutRange.IsWithinRange(TipBreathingNegativePressureHoldTime))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{NegativePressureHoldTimeTag} of {TipBreathingNegativePressureHoldTime} is outside valid range of {TimeOutRange}.");
                        }
                        break;
                    case PositivePressureHoldTimeTag:
                        TipBreathingPositivePressureHoldTime = Time.FromUnitString(reader.Value);
                        if (!TimeOutRange.IsWithinRange(TipBreathingPositivePressureHoldTime))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{PositivePressureHoldTimeTag} of {TipBreathingPositivePressureHoldTime} is outside valid range of {TimeOutRange}.");
                        }
                        break;
                    case MaxPerProbeTipBreathingTag:
                        TipBreathingMaxPerProbe = uint.Parse(reader.Value);
                        if (!TipBreathingCountRange.IsWithinRange(TipBreathingMaxPerProbe))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{MaxPerProbeTipBreathingTag} of {TipBreathingMaxPerProbe} is outside valid range of {TipBreathingCountRange}.");
                        }
                        break;
                    case MaxConsecutiveTipBreathingTag:
                        TipBreathingMaxConsecutive = uint.Parse(reader.Value);
                        if (!TipBreathingCountRange.IsWithinRange(TipBreathingMaxConsecutive))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{MaxConsecutiveTipBreathingTag} of {TipBreathingMaxConsecutive} is outside valid range of {TipBreathingCountRange}.");
                        }
                        break;
                    case MaxPerPrintListTipBreathingTag:
                        TipBreathingMaxPerPrintList = uint.Parse(reader.Value);
                        if (!TipBreathingCountRange.IsWithinRange(TipBreathingMaxPerPrintList))
                        {
                            throw new System.Runtime.Serialization.SerializationException($@"{MaxPerPrintListTipBreathingTag} of {TipBreathingMaxPerPrintList} is outside valid range of {TipBreathingCountRange}.");
                        }
                        break;
                }

                // Moves from the text node to the child's end tag. If that is an end element, one
                // more Read steps to the next sibling or to the root end tag the loop condition
                // tests.
                if (!reader.Read())
                    throw new System.Runtime.Serialization.SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                // Consume end tag of block
                if (reader.NodeType == XmlNodeType.EndElement && !reader.Read())
                    throw new System.Runtime.Serialization.SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
            }
            while (reader.Name != RootTag || reader.NodeType != XmlNodeType.EndElement);
        }

        /// <summary>
        /// Emits nothing. Settings are written through the overload that takes a
        /// DriverSettingsType.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
        }

        /// <summary>
        /// Writes the root element and one child per property, in the same tag names that ReadXml
        /// matches.
        /// </summary>
        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            // Only Local writes anything. Every other DriverSettingsType leaves the writer
            // untouched.
            if (type == DriverSettingsType.Local)
            {
                writer.WriteStartElement(RootTag);
                writer.WriteElementString(ThresholdStandardTag, ThresholdStandard.ToUnitString());
                writer.WriteElementString(ThresholdStandardIdleTag, ThresholdStandardIdle.ToUnitString());
                writer.WriteElementString(ThresholdSensitiveTag, ThresholdSensitive.ToUnitString());
                // Min is written before Max. ReadXml matches by name, so this order is not needed
                // for reading back.
                writer.WriteElementString(ThresholdSensitiveMinTag, ThresholdSensitiveMin.ToUnitString());
                writer.WriteElementString(ThresholdSensitiveMaxTag, ThresholdSensitiveMax.ToUnitString());
                writer.WriteElementString(DetectionWindowStandardTag, DetectionWindowStandard.ToString());
                writer.WriteElementString(DetectionWindowStandardIdleTag, DetectionWindowStandardIdle.ToString());
                writer.WriteElementString(TriggerEstimateTag, TriggerEstimate.ToString());
                writer.WriteElementString(MuteAfterStageMotionTag, MuteAfterStageMotion.ToString());
                writer.WriteElementString(InitialApproachSpeedTag, InitialApproachSpeed.ToUnitString());
                writer.WriteElementString(ApproachDetectionThresholdTag, ApproachDetectionThreshold.ToUnitString());
                writer.WriteElementString(InitialRetractHeightTag, InitialRetractHeight.ToUnitString());
                writer.WriteElementString(RecordLogFilesTag, RecordLogFiles.ToString());
                writer.WriteElementString(PrintRetractDistanceTag, PrintRetractDistance.ToUnitString());
                writer.WriteElementString(SafetyRetractDistanceTag, SafetyRetractDistance.ToUnitString());
                writer.WriteElementString(WaitTimeBeforeApproachTag, WaitTimeBeforeApproach.ToUnitString());
                writer.WriteElementString(TimeOutDurationTag, TimeOutDuration.ToUnitString());
                writer.WriteElementString(TimeOutActionTag, TimeOutAction);
                writer.WriteElementString(VoxelRetractHeightTag, VoxelRetractHeight.ToUnitString());
                writer.WriteElementString(EnableTipBreathingTag, TipBreathingTimeoutAction.ToString());
                writer.WriteElementString(TipBreathingTimeoutTag, TipBreathingTimeOutDuration.ToUnitString());
                // Both pressures are written explicitly in millibar, whatever unit they were
                // created in.
                writer.WriteElementString(NegativePressureTag, TipBreathingNegativePressure.ToUnitString(Pressure.PressureUnits.Millibar));
                writer.WriteElementString(PositivePressureTag, TipBreathingPositivePressure.ToUnitString(Pressure.PressureUnits.Millibar));
                writer.WriteElementString(NegativePressureHoldTimeTag, TipBreathingNegativePressureHoldTime.ToUnitString());
                writer.WriteElementString(PositivePressureHoldTimeTag, TipBreathingPositivePressureHoldTime.ToUnitString());
                writer.WriteElementString(MaxConsecutiveTipBreathingTag, TipBreathingMaxConsecutive.ToString());
                writer.WriteElementString(MaxPerProbeTipBreathingTag, TipBreathingMaxPerProbe.ToString());
                writer.WriteElementString(MaxPerPrintListTipBreathingTag, TipBreathingMaxPerPrintList.ToString());
                // Closes the root element opened above. ReadXml stops at this end tag.
                writer.WriteEndElement();
            }
        }
    }
}
