/*
 * Holds the tunable values of a mapping approach: deflection thresholds, detection windows,
 * trigger and mute counts, approach speed, retract distances, map height and timing. Each value
 * has a default, and every one except RecordLogFiles also has a static valid range. Deserialize
 * hands an XmlNode to XmlSerializer, which builds an instance with the property defaults and then
 * calls ReadXml. ReadXml walks the child elements by tag name, parses each text value and throws
 * SerializationException when a value falls outside its range. WriteXml with a settings type
 * writes the same tags back, but only for the Global type, and the one-argument WriteXml writes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Settings;

public class MappingSettingsV1 : IDriverSettings, IXmlSerializable
{
    #region Tags

    /// <summary>
    /// Element names shared by ReadXml and WriteXml. Renaming one changes the stored format, and a
    /// file still using the old name would have that element passed over by ReadXml, so the
    /// property keeps its default.
    /// </summary>
    const string RootTag = "MappingSettingsV1";
    const string DetectionWindowStandardTag = "DetectionWindowStandard";
    const string DetectionWindowStandardIdleTag = "DetectionWindowStandardIdle";
    const string InitialApproachSpeedTag = "InitialApproachSpeed";
    const string ApproachDetectionThresholdTag = "ApproachDetectionThreshold";
    const string InitialRetractHeightTag = "InitialRetractHeight";
    const string RecordLogFilesTag = "RecordLogFiles";
    const string PrintRetractDistanceTag = "PrintRetractDistance";
    const string SafetyRetractDistanceTag = "SafetyRetractDistance";
    const string WaitTimeBeforeApproachTag = "WaitTimeBeforeApproach";
    const string TimeOutDurationTag = "TimeOutDuration";
    const string VoxelRetractHeightTag = "VoxelRetractHeight";
    const string MapHeightTag = "MapHeight";

    const string ThresholdStandardTag = "DetectionThresholdStandard";
    const string ThresholdStandardIdleTag = "DetectionThresholdStandardIdle";
    const string ThresholdSensitiveTag = "DetectionThresholdSensitive";
    const string ThresholdSensitiveMinTag = "DetectionThresholdSensitiveMin";
    const string ThresholdSensitiveMaxTag = "DetectionThresholdSensitiveMax";
    const string TriggerEstimateTag = "TriggerEstimate";
    const string MuteAfterStageMotionTag = "MuteAfterStageMotion";

    #endregion

    #region public members

    /// <summary>
    /// Reports true for every instance, including ones produced by Deserialize, because it is not
    /// backed by any state.
    /// </summary>
    public bool GlobalConfigChanged => true;

    public IEnumerable<QuantifiedValue> List
    {
        // No quantified values are exposed through this list; it is always empty.
        get { return Array.Empty<QuantifiedValue>(); }
    }

    /// <summary>
    /// De-serializes the given xmlNode and returns the MappingSettingsV1 instance.
    /// </summary>
    /// <param name="node">XmlNode from existing settings XmlDoc</param>
    /// <returns>De-serialized MappingSettingsV1 instance</returns>
    public static MappingSettingsV1 Deserialize(XmlNode node)
    {
        // A null node is rejected before any reader is created.
        if (node == null)
            throw new ArgumentNullException("node");

        using (XmlNodeReader xmlNodeReader = new XmlNodeReader(node))
        {
            // Advances the fresh reader onto the node itself, so the serializer starts at the
            // MappingSettingsV1 element that ReadXml checks for.
            xmlNodeReader.EnforceRead();
            // Because the type implements IXmlSerializable, the serializer creates the instance
            // through the parameterless constructor, so every property starts at its initializer
            // default, and then hands the reader to ReadXml; any tag missing from the XML keeps
            // its default.
            var serializer = new XmlSerializer(typeof(MappingSettingsV1));
            return (MappingSettingsV1)serializer.Deserialize(xmlNodeReader);
        }
    }

    #endregion

    #region IXmlSerializable Members

    public XmlSchema GetSchema()
    {
        // No schema is supplied; reading and writing are done entirely by the hand-written ReadXml
        // and WriteXml.
        return null;
    }

    /// <summary>
    /// Read the MappingSettingsV1 from the XmlReader.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
        // Wrapper struct contains the name MappingSettingsV1
        if (reader.Name != RootTag)
            throw new SerializationException(
                "Unexpected start tag '" + reader.Name + "' during deserialization of MappingSettingsV1");

        // empty element (<Settings/>), there is nothing to do here.
        if (reader.IsEmptyElement)
            return;

        // collect xml elements nested in wrapper struct
        if (!reader.Read())
            throw new SerializationException("Could not consume start tag of settings block");

        // For <MappingSettingsV1></MappingSettingsV1> the first Read lands on the end tag, so
        // there are no children and every property keeps its default.
        if (reader.NodeType == XmlNodeType.EndElement)
            return; // empty wrapper

        // Each pass expects the reader on a child start tag and handles one element of the form
        // <Tag>text</Tag>. It leaves the reader on the next child's start tag or on the wrapper's
        // end tag, which ends the loop without consuming that end tag.
        do
        {
            // The tag name is captured before moving on, because after the next Read the reader
            // sits on the text node and reader.Name no longer gives the element name.
            string name = reader.Name;

            // string settings, single settings allow sets value in xml block
            if (!reader.Read())
                throw new SerializationException(
                    "Unexpected end of stream detected when trying to consume wrapper start tag");

            // Tags not listed here match no case and are passed over by the reads below, so an
            // unknown element holding a single text value is ignored. Each value is assigned
            // before its range check, so the property already holds a rejected value when the
            // exception is raised.
            switch (name)
            {
                #region Thresholds

                case ThresholdStandardTag:
                    ThresholdStandard = Deflection.FromUnitString(reader.Value);
                    // Every deflection threshold is validated against the one shared
                    // DeflectionRange (1e-6 to 0.1); the standard, idle, sensitive, min and max
                    // values are not compared with one another.
                    if (!DeflectionRange.IsWithinRange(ThresholdStandard))
                        throw new SerializationException(
                            $"{ThresholdStandardTag} of {ThresholdStandard} is outside valid range of {DeflectionRange}.");
                    break;

                case ThresholdStandardIdleTag:
                    ThresholdStandardIdle = Deflection.FromUnitString(reader.Value);
                    if (!DeflectionRange.IsWithinRange(ThresholdStandardIdle))
                        throw new SerializationException(
                            $"{ThresholdStandardIdleTag} of {ThresholdStandardIdle} is outside valid range of {DeflectionRange}.");
                    break;

                case ThresholdSensitiveTag:
                    ThresholdSensitive = Deflection.FromUnitString(reader.Value);
                    if (!DeflectionRange.IsWithinRange(ThresholdSensitive))
                        throw new SerializationException(
                            $"{ThresholdSensitiveTag} of {ThresholdSensitive} is outside valid range of {DeflectionRange}.");
                    break;

                case ThresholdSensitiveMaxTag:
                    ThresholdSensitiveMax = Deflection.FromUnitString(reader.Value);
                    if (!DeflectionRange.IsWithinRange(ThresholdSensitiveMax))
                        throw new SerializationException(
                            $"{ThresholdSensitiveMaxTag} of {ThresholdSensitiveMax} is outside valid range of {DeflectionRange}.");
                    break;

                case ThresholdSensitiveMinTag:
                    ThresholdSensitiveMin = Deflection.FromUnitString(reader.Value);
                    if (!DeflectionRange.IsWithinRange(ThresholdSensitiveMin))
                        throw new SerializationException(
                            $"{ThresholdSensitiveMinTag} of {ThresholdSensitiveMin} is outside valid range of {DeflectionRange}.");
                    break;

                #endregion

                #region Detection variables

                case TriggerEstimateTag:
                    // ushort.Parse itself throws FormatException or OverflowException for text
                    // that is not a whole number from 0 to 65535. A value such as 20000 parses,
                    // but it exceeds TriggerEstimateRange (1 to 10000) and fails here instead.
                    TriggerEstimate = ushort.Parse(reader.Value);
                    if (!TriggerEstimateRange.IsWithinRange(TriggerEstimate))
                        throw new SerializationException(
                            $"{TriggerEstimateTag} of {TriggerEstimate} is outside valid range of {TriggerEstimateRange}.");
                    break;

                case DetectionWindowStandardTag:
                    // Worked case: "0" parses to 0 and fails DetectionWindowRange (1 to 250) with
                    // a SerializationException, while "300" is beyond byte's 255 and already
                    // throws OverflowException in byte.Parse.
                    DetectionWindowStandard = byte.Parse(reader.Value);
                    if (!DetectionWindowRange.IsWithinRange(DetectionWindowStandard))
                        throw new SerializationException(
                            $"{DetectionWindowStandardTag} of {DetectionWindowStandard} is outside valid range of {DetectionWindowRange}.");
                    break;

                case DetectionWindowStandardIdleTag:
                    DetectionWindowStandardIdle = byte.Parse(reader.Value);
                    if (!DetectionWindowRange.IsWithinRange(DetectionWindowStandardIdle))
                        throw new SerializationException(
                            $"{DetectionWindowStandardIdleTag} of {DetectionWindowStandardIdle} is outside valid range of {DetectionWindowRange}.");
                    break;

                case MuteAfterStageMotionTag:
                    // Zero is valid here, since MuteAfterStageMotionRange starts at 0, unlike the
                    // detection windows, which start at 1.
                    MuteAfterStageMotion = byte.Parse(reader.Value);
                    if (!MuteAfterStageMotionRange.IsWithinRange(MuteAfterStageMotion))
                        throw new SerializationException(
                            $"{MuteAfterStageMotionTag} of {MuteAfterStageMotion} is outside valid range of {MuteAfterStageMotionRange}.");
                    break;

                #endregion

                #region Velocity

                case InitialApproachSpeedTag:
                    // Velocity uses its own unit-string parser, and the result must lie between
                    // the speeds built from 1 and 50 micrometers in ApproachSpeedRange.
                    InitialApproachSpeed = Velocity.FromUnitString(reader.Value);
                    if (!ApproachSpeedRange.IsWithinRange(InitialApproachSpeed))
                        throw new SerializationException(
                            $"{InitialApproachSpeedTag} of {InitialApproachSpeed} is outside valid range of {ApproachSpeedRange}.");
                    break;

                case ApproachDetectionThresholdTag:
                    // Although grouped with velocity, this value is a Deflection and shares
                    // DeflectionRange with the detection thresholds.
                    ApproachDetectionThreshold = Deflection.FromUnitString(reader.Value);
                    if (!DeflectionRange.IsWithinRange(ApproachDetectionThreshold))
                        throw new SerializationException(
                            $"{ApproachDetectionThresholdTag} of {ApproachDetectionThreshold} is outside valid range of {DeflectionRange}.");
                    break;

                #endregion

                #region Length

                // Checked against InitialRetractHeightRange (3 to 100 micrometers); the default of
                // 3 micrometers sits at its lower end.
                case InitialRetractHeightTag:
                    InitialRetractHeight = Length.FromUnitString(reader.Value);
                    if (!InitialRetractHeightRange.IsWithinRange(InitialRetractHeight))
                        throw new SerializationException(
                            $"{InitialRetractHeightTag} of {InitialRetractHeight} is outside valid range of {InitialRetractHeightRange}.");
                    break;

                case RecordLogFilesTag:
                    // The only setting read without a range check; bool.Parse accepts "True" or
                    // "False" in any letter case and throws FormatException for anything else.
                    RecordLogFiles = bool.Parse(reader.Value);
                    break;

                case PrintRetractDistanceTag:
                    // PrintRetractDistanceRange allows zero up to 1 millimeter, the widest of the
                    // length ranges.
                    PrintRetractDistance = Length.FromUnitString(reader.Value);
                    if (!PrintRetractDistanceRange.IsWithinRange(PrintRetractDistance))
                        throw new SerializationException(
                            $"{PrintRetractDistanceTag} of {PrintRetractDistance} is outside valid range of {PrintRetractDistanceRange}.");
                    break;

                case SafetyRetractDistanceTag:
                    SafetyRetractDistance = Length.FromUnitString(reader.Value);
                    if (!SafetyRetractDistanceRange.IsWithinRange(SafetyRetractDistance))
                        throw new SerializationException(
                            $"{SafetyRetractDistanceTag} of {SafetyRetractDistance} is outside valid range of {SafetyRetractDistanceRange}.");
                    break;

                case VoxelRetractHeightTag:
                    // VoxelRetractHeightRange allows fractional micrometers, from 0.1 up to 100.
                    VoxelRetractHeight = Length.FromUnitString(reader.Value);
                    if (!VoxelRetractHeightRange.IsWithinRange(VoxelRetractHeight))
                        throw new SerializationException(
                            $"{VoxelRetractHeightTag} of {VoxelRetractHeight} is outside valid range of {VoxelRetractHeightRange}.");
                    break;

                case MapHeightTag:
                    // MapHeightRange runs from -100 to 0 micrometers, so a positive map height is
                    // rejected.
                    MapHeight = Length.FromUnitString(reader.Value);
                    if (!MapHeightRange.IsWithinRange(MapHeight))
                        throw new SerializationException(
                            $"{MapHeightTag} of {MapHeight} is outside valid range of {MapHeightRange}.");
                    break;

                #endregion

                #region Time

                case WaitTimeBeforeApproachTag:
                    // Zero is allowed here because WaitTimeRange starts at 0 seconds, whereas
                    // TimeOutDuration below must be at least one second.
                    WaitTimeBeforeApproach = Time.FromUnitString(reader.Value);
                    if (!WaitTimeRange.IsWithinRange(WaitTimeBeforeApproach))
                        throw new SerializationException(
                            $"{WaitTimeBeforeApproachTag} of {WaitTimeBeforeApproach} is outside valid range of {WaitTimeRange}.");
                    break;

                case TimeOutDurationTag:
                    // TimeOutRange spans one second to one hour.
                    TimeOutDuration = Time.FromUnitString(reader.Value);
                    if (!TimeOutRange.IsWithinRange(TimeOutDuration))
                        throw new SerializationException(
                            $"{TimeOutDurationTag} of {TimeOutDuration} is outside valid range of {TimeOutRange}.");
                    break;

                #endregion
            }

            // Moves from the text node onto the element's end tag.
            if (!reader.Read())
                throw new SerializationException(
                    "Unexpected end of stream detected when trying to consume wrapper end tag");

            // Steps past that end tag onto the next sibling's start tag or the wrapper's end tag,
            // which the loop condition then tests.
            if (reader.NodeType == XmlNodeType.EndElement)
                if (!reader.Read())
                    throw new SerializationException(
                        "Unexpected end of stream detected when trying to consume wrapper end tag");
        } while (!(reader.Name == RootTag && reader.NodeType == XmlNodeType.EndElement));
    }

    /// <summary>
    /// Only here to enforce implementation of IXmlSerializable. We need the Read/Write Xml methods declared in the IDriverSettings interface.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
    }

    /// Write the settings to the XmlWriter
    public void WriteXml(XmlWriter writer, DriverSettingsType type)
    {
        // Only the Global settings type produces output; for any other type nothing is written.
        if (type == DriverSettingsType.Global)
        {
            // The wrapper uses the same root tag that ReadXml requires, so written output can be
            // read back by Deserialize.
            writer.WriteStartElement(RootTag);
            // Unit-bearing values go out through ToUnitString, the counterpart of FromUnitString
            // in ReadXml. The element order here differs from the switch in ReadXml, which does
            // not matter because reading dispatches by name.
            writer.WriteElementString(ThresholdStandardTag, ThresholdStandard.ToUnitString());
            writer.WriteElementString(ThresholdStandardIdleTag, ThresholdStandardIdle.ToUnitString());
            writer.WriteElementString(ThresholdSensitiveTag, ThresholdSensitive.ToUnitString());
            writer.WriteElementString(ThresholdSensitiveMinTag, ThresholdSensitiveMin.ToUnitString());
            writer.WriteElementString(ThresholdSensitiveMaxTag, ThresholdSensitiveMax.ToUnitString());
            // Byte and ushort values are written as plain integer text for byte.Parse and
            // ushort.Parse to read back.
            writer.WriteElementString(DetectionWindowStandardTag, DetectionWindowStandard.ToString());
            writer.WriteElementString(DetectionWindowStandardIdleTag, DetectionWindowStandardIdle.ToString());
            writer.WriteElementString(TriggerEstimateTag, TriggerEstimate.ToString());
            writer.WriteElementString(MuteAfterStageMotionTag, MuteAfterStageMotion.ToString());
            writer.WriteElementString(InitialApproachSpeedTag, InitialApproachSpeed.ToUnitString());
            writer.WriteElementString(ApproachDetectionThresholdTag, ApproachDetectionThreshold.ToUnitString());
            writer.WriteElementString(InitialRetractHeightTag, InitialRetractHeight.ToUnitString());
            // bool.ToString yields "True" or "False", which bool.Parse reads back.
            writer.WriteElementString(RecordLogFilesTag, RecordLogFiles.ToString());
            writer.WriteElementString(PrintRetractDistanceTag, PrintRetractDistance.ToUnitString());
            writer.WriteElementString(SafetyRetractDistanceTag, SafetyRetractDistance.ToUnitString());
            writer.WriteElementString(WaitTimeBeforeApproachTag, WaitTimeBeforeApproach.ToUnitString());
            writer.WriteElementString(TimeOutDurationTag, TimeOutDuration.ToUnitString());
            writer.WriteElementString(VoxelRetractHeightTag, VoxelRetractHeight.ToUnitString());
            writer.WriteElementString(MapHeightTag, MapHeight.ToUnitString());
            // Closes the wrapper; every value is written each time, including ones still at their
            // defaults.
            writer.WriteEndElement();
        }
    }
    #endregion

    #region Value Ranges

    /// <summary>
    /// Valid approach wait time range
    /// </summary>
    /// <value>
    /// Zero second to one hour
    /// </value>
    public static readonly Range<Time> WaitTimeRange = new Range<Time>(Time.FromSeconds(0), Time.FromHours(1));

    /// <summary>
    /// Valid approach timeout range
    /// </summary>
    /// <value>
    /// One second to one hour
    /// </value>
    public static readonly Range<Time> TimeOutRange = new Range<Time>(Time.FromSeconds(1), Time.FromHours(1));

    /// <summary>
    /// Valid safety retract dist range
    /// </summary>
    /// <value>
    /// 20 to 100 micrometer
    /// </value>
    public static readonly Range<Length> SafetyRetractDistanceRange =
        new Range<Length>(Length.FromMicrometer(20), Length.FromMicrometer(100));

    /// <summary>
    /// Valid print retract dist range
    /// </summary>
    /// <value>
    /// zero to 1 millimeter
    /// </value>
    public static readonly Range<Length> PrintRetractDistanceRange =
        new Range<Length>(Length.Zero, Length.FromMillimeter(1));

    /// <summary>
    /// Valid initial retract height range
    /// </summary>
    /// <value>
    /// 3 to 100 micrometer
    /// </value>
    public static readonly Range<Length> InitialRetractHeightRange =
        new Range<Length>(Length.FromMicrometer(3), Length.FromMicrometer(100));

    /// <summary>
    /// Valid deflection range
    /// </summary>
    /// <value>
    /// 1e-6 to 0.1
    /// </value>
    public static readonly Range<Deflection> DeflectionRange =
        new Range<Deflection>(new Deflection(1e-06), new Deflection(0.1));

    /// <summary>
    /// Valid approach speed range
    /// </summary>
    /// <remarks>This range has been calibrated with optical approach</remarks>
    /// <value>
    /// 1 to 50 micrometer distance.
    /// </value>
    public static readonly Range<Velocity> ApproachSpeedRange = new Range<Velocity>(
        Velocity.FromDistance(Length.FromMicrometer(1)),
        Velocity.FromDistance(Length.FromMicrometer(50)));

    /// <summary>
    /// Valid voxel retract height range
    /// </summary>
    /// <value>
    /// 0.1 to 100 um.
    /// </value>
    public static readonly Range<Length> VoxelRetractHeightRange =
        new Range<Length>(Length.FromMicrometer(0.1), Length.FromMicrometer(100));

    /// <summary>
    /// Valid map height range
    /// </summary>
    /// <value>
    /// zero to -100 um.
    /// </value>
    public static readonly Range<Length> MapHeightRange =
        new Range<Length>(Length.FromMicrometer(-100), Length.FromMicrometer(0));

    /// <summary>
    /// Valid approach mute range range
    /// </summary>
    /// <value>
    ///  0 to 200
    /// </value>
    public static readonly Range<byte> MuteAfterStageMotionRange = new(0, 200);

    /// <summary>
    /// Valid approach window range
    /// </summary>
    /// <value>
    /// 1 to 250
    /// </value>
    public static readonly Range<byte> DetectionWindowRange = new(1, 250);

    /// <summary>
    /// valid trigger estimate range
    /// </summary>
    /// <value>
    /// 1 tick to 10000 ticks
    /// </value>
    public static readonly Range<ushort> TriggerEstimateRange = new(1, 10000);

    #endregion

    #region Setting Parameters

    /// <summary>
    /// Defaults for the five deflection thresholds; each lies inside DeflectionRange, so a freshly
    /// constructed instance passes the same checks that ReadXml applies.
    /// </summary>
    public Deflection ThresholdStandard { get; set; } = new Deflection(0.002);
    public Deflection ThresholdStandardIdle { get; set; } = new Deflection(0.0004);
    public Deflection ThresholdSensitive { get; set; } = new Deflection(0.00026);
    public Deflection ThresholdSensitiveMin { get; set; } = new Deflection(0.00026);
    public Deflection ThresholdSensitiveMax { get; set; } = new Deflection(0.00026);
    /// <summary>
    /// The default of 500 sits inside TriggerEstimateRange (1 to 10000).
    /// </summary>
    public ushort TriggerEstimate { get; set; } = 500;
    /// <summary>
    /// The default of 25 sits inside MuteAfterStageMotionRange (0 to 200).
    /// </summary>
    public byte MuteAfterStageMotion { get; set; } = 25;

    /// <summary>
    /// Both detection windows default to 10, inside DetectionWindowRange (1 to 250).
    /// </summary>
    public byte DetectionWindowStandard { get; set; } = 10;

    public byte DetectionWindowStandardIdle { get; set; } = 10;

    /// <summary>
    /// Sets Velocity to Zero after reaching this value
    /// </summary>
    public Velocity InitialApproachSpeed { get; set; } = Velocity.FromDistance(Length.FromMicrometer(10));

    /// <summary>
    /// Retracts to Max distance after reaching this value
    /// </summary>
    public Deflection ApproachDetectionThreshold { get; set; } = new Deflection(0.020);

    /// <summary>
    /// Max retract height
    /// </summary>
    public Length InitialRetractHeight { get; set; } = Length.FromMicrometer(3);

    /// <summary>
    /// Defaults to true; no range applies to this flag.
    /// </summary>
    public bool RecordLogFiles { get; set; } = true;

    /// <summary>
    /// Fake noncontact distance after finishing current experiment. It is like a fake safety retract.
    /// </summary>
    public Length PrintRetractDistance { get; set; } = Length.FromMicrometer(100);

    /// <summary>
    /// The default of 20 micrometers equals the lower bound of SafetyRetractDistanceRange (20 to
    /// 100 micrometers).
    /// </summary>
    public Length SafetyRetractDistance { get; set; } = Length.FromMicrometer(20);

    /// <summary>
    /// Stages wait before <see cref="DriverBot.Bot.DS.DSCommand.Start"/>
    /// </summary>
    public Time WaitTimeBeforeApproach { get; set; } = Time.FromSeconds(10);

    /// <summary>
    /// Approach timeout
    /// </summary>
    public Time TimeOutDuration { get; set; } = Time.FromMinutes(1);


    /// <summary>
    /// Voxel retract height
    /// </summary>
    public Length VoxelRetractHeight { get; set; } = Length.FromMicrometer(5);

    /// <summary>
    /// Automap height- negative
    /// </summary>
    public Length MapHeight { get; set; } = Length.FromMicrometer(-5);

    #endregion
}
