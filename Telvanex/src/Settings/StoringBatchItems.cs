/*
 * Defines the XML element and attribute names and the allowed value ranges for a stored batch
 * item, and reads such an item back from XML using XmlReader loops. Three readers share one cursor
 * pattern: check that the reader sits on the expected wrapper start tag, step inside, and for each
 * child note its name, step to its content, act on it, then step past the child's end tag until
 * the wrapper's end tag is reached. ReadXmlParameters copies scalar settings into a
 * StoringAndRestoringBatchItem and rejects out-of-range values with SerializationException.
 * ReadVoxelsFromXml appends detection outcomes to the same item, and ReadXmlMappingResult fills a
 * MapResult and reports through its bool whether the block was read to its end. The caller must
 * place the reader on the wrapper's start tag, and on normal completion the reader is left on that
 * wrapper's end tag.
 */
using Telvanex.Actions.Print3D;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Classes;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using System;
using System.Runtime.Serialization;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using static Telvanex.Classes.StoringAndRestoringBatchItem;

namespace Telvanex.Settings
{
    public class StoringBatchItems
    {
        /// <summary>
        /// Names matched by the readers below. Renaming a constant changes which stored elements
        /// are recognised: elements under the old name fall into a switch's default branch and are
        /// silently skipped.
        /// </summary>
        public const string HorizontalMappingResultTag = "HorizontalMappingResult";
        public const string VerticalMappingResultTag = "VerticalMappingResult";
        public const string TargetPositionTag = "TargetPosition";
        /// <summary>
        /// The stored element name is longer than the constant's name, so match files against the
        /// string value, not the identifier.
        /// </summary>
        public const string MapPositionTag = "LatestMappingPositionInStageCoordinates";
        public const string OrientationTag = "Orientation";
        /// <summary>
        /// StartX and StartY are attribute names. Both the TargetPosition case and the
        /// LatestMappingPositionInStageCoordinates case of ReadXmlMappingResult read them.
        /// </summary>
        public const string StartXTag = "StartX";
        public const string StartYTag = "StartY";
        public const string DetectedSurfaceTag = "DetectedSurface";
        /// <summary>
        /// Attribute names carrying the three coordinates of each DetectedSurface entry in
        /// ReadXmlMappingResult.
        /// </summary>
        public const string XTag = "X";
        public const string YTag = "Y";
        public const string ZTag = "Z";
        /// <summary>
        /// Wrapper element that ReadXmlParameters requires the reader to be positioned on.
        /// </summary>
        public const string RootParametersTag = "Parameters";
        public const string RootTag = "Root";
        public const string ExceptionTag = "Exception";
        public const string StateTag = "State";
        public const string InitialStateTag = "InitialState";
        public const string ApproachDetectionThresholdTag = "ApproachDetectionThreshold";
        public const string InitialApproachSpeedTag = "InitialApproachSpeed";
        public const string SourceFileTag = "SourceFile";
        public const string InitialRetractDistanceTag = "InitialRetractDistance";
        public const string PrintRetractDistanceTag = "PrintRetractDistance";
        public const string SafetyRetractDistanceTag = "SafetyRetractDistance";
        public const string DetectionWindowStandardTag = "DetectionWindowStandard";
        public const string DetectionWindowStandardIdleTag = "DetectionWindowStandardIdle";
        public const string ThresholdSensitiveTag = "ThresholdSensitive";
        public const string ThresholdSensitiveMaxTag = "ThresholdSensitiveMax";
        public const string ThresholdSensitiveMinTag = "ThresholdSensitiveMin";
        public const string DetectedZHeightAfterApproachTag = "DetectedZHeightAfterApproach";
        public const string VoxelRetractHeightTag = "VoxelRetractHeight";
        public const string ThresholdStandardTag = "ThresholdStandard";
        public const string ThresholdStandardIdleTag = "ThresholdStandardIdle";
        public const string TimeoutDurationTag = "TimeoutDuration";
        public const string MuteAfterStageMotionTag = "MuteAfterStageMotion";
        public const string TriggerEstimateTag = "TriggerEstimate";
        public const string ProcessedMaxXTag = "ProcessedMaxX";
        public const string ProcessedMaxYTag = "ProcessedMaxY";
        public const string ProcessedMinXTag = "ProcessedMinX";
        public const string ProcessedMinYTag = "ProcessedMinY";
        public const string ProcessedHighestRelativeZTag = "ProcessedHighestRelativeZ";
        public const string WasAtLeastPartOfTheJobProcessedTag = "WasAtLeastPartOfTheJobProcessed";
        public const string TranslationXTag = "TranslationX";
        public const string TranslationYTag = "TranslationY";
        public const string RotationAngleDegreesTag = "RotationAngleDegrees";
        public const string RotationCenterXTag = "RotationCenterX";
        public const string RotationCenterYTag = "RotationCenterY";
        public const string TimeoutActionTag = "TimeoutAction";
        public const string WaitTimeBeforeApproachTag = "WaitTimeBeforeApproach";
        /// <summary>
        /// Read leniently: an unparsable value leaves the item's VersionNumber unchanged instead of
        /// throwing.
        /// </summary>
        public const string VersionNumberTag = "VersionNumber";

        // New tag for ProcessedVoxelsDetections
        public const string ProcessedVoxelsDetectionsTag = "ProcessedVoxelsDetections";
        /// <summary>
        /// The stored child element name inside ProcessedVoxelsDetections is "VoxelsDetection",
        /// plural, even though the constant's name is singular.
        /// </summary>
        public const string VoxelDetectionTag = "VoxelsDetection";

        /// <summary>
        /// Bounds checked by ReadXmlParameters after parsing a value. A value outside its range
        /// aborts the read with a SerializationException that names the tag, the value and the
        /// range. Waiting zero seconds before approach is allowed; a timeout must be at least one
        /// second.
        /// </summary>
        public static readonly Range<Time> WaitTimeRange = new Range<Time>(
            Time.FromSeconds(0d),
            Time.FromHours(1d)
        );

        public static readonly Range<Time> TimeOutRange = new Range<Time>(
            Time.FromSeconds(1d),
            Time.FromHours(1d)
        );

        /// <summary>
        /// Safety retract spans 20 to 100 micrometres, while the initial retract allows as little
        /// as 3 micrometres and the print retract can be zero up to 1 millimetre.
        /// </summary>
        public static readonly Range<Length> SafetyRetractDistanceRange = new Range<Length>(
            Length.FromMicrometer(20d),
            Length.FromMicrometer(100d)
        );

        public static readonly Range<Length> PrintRetractDistanceRange = new Range<Length>(
            Length.Zero,
            Length.FromMillimeter(1)
        );

        public static readonly Range<Length> InitialRetractHeightRange = new Range<Length>(
            Length.FromMicrometer(3.0),
            Length.FromMicrometer(100.0)
        );

        /// <summary>
        /// One deflection range is shared by six fields: ApproachDetectionThreshold,
        /// ThresholdSensitive, ThresholdSensitiveMax, ThresholdSensitiveMin, ThresholdStandard and
        /// ThresholdStandardIdle.
        /// </summary>
        public static readonly Range<Deflection> DeflectionRange = new Range<Deflection>(
            new Deflection(0.000001, false),
            new Deflection(0.1, false)
        );

        public static readonly Range<Velocity> ApproachSpeedRange = new Range<Velocity>(
            Velocity.FromDistance(Length.FromMicrometer(1)),
            Velocity.FromDistance(Length.FromMicrometer(50))
        );

        public static readonly Range<Length> VoxelRetractHeightRange = new Range<Length>(
            Length.FromMicrometer(0.1),
            Length.FromMicrometer(100)
        );

        /// <summary>
        /// Spans -100 to 0 micrometres. The MapHeight default of -5 micrometres lies inside it.
        /// </summary>
        public static readonly Range<Length> MapHeightRange = new Range<Length>(
            Length.FromMicrometer(-100),
            Length.FromMicrometer(0)
        );

        /// <summary>
        /// Byte-valued settings are parsed with byte.Parse before this check. A stored "300"
        /// therefore fails with an OverflowException from the parse, while "0" parses and is then
        /// rejected by the range test for DetectionWindowRange.
        /// </summary>
        public static readonly Range<byte> MuteAfterStageMotionRange = new Range<byte>(0, 200);

        public static readonly Range<byte> DetectionWindowRange = new Range<byte>(1, 250);

        /// <summary>
        /// TriggerEstimate is parsed with ushort.TryParse. A value such as "70000" does not parse,
        /// so the range test then runs against whatever TriggerEstimate the item already held.
        /// </summary>
        public static readonly Range<ushort> TriggerEstimateRange = new Range<ushort>(1, 10000);

        public Length MapHeight { get; set; } = Length.FromMicrometer(-5);

        /// <summary>
        /// Always reports true; no state is consulted.
        /// </summary>
        public bool GlobalConfigChanged => true;

        /// <summary>
        /// Yields a new, empty array on every access.
        /// </summary>
        public System.Collections.Generic.IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];

        /// <summary>
        /// Builds a fresh instance from a whole XML node through XmlSerializer, instead of walking
        /// it with the hand-written readers below. A null node is rejected before any reader is
        /// created.
        /// </summary>
        public static StoringBatchItems Deserialize(XmlNode node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));

            using (var reader = new XmlNodeReader(node))
            {
                reader.EnforceRead("");
                var serializer = new XmlSerializer(typeof(StoringBatchItems));
                return (StoringBatchItems)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Returns null, so no schema is offered to callers.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }


        /// <summary>
        /// Fills mapResult from the block named RootParamTag. TargetPosition sets StartPoint,
        /// LatestMappingPositionInStageCoordinates sets StartPositionDuringLatesPerformedMap, and
        /// each DetectedSurface becomes a MoveInstruction in the horizontal or vertical list.
        /// Returns true only when the wrapper's end tag is reached. Returns false for an empty
        /// block or for the first value that cannot be parsed. On false, mapResult keeps whatever
        /// was filled before the failure and the reader stays inside the block.
        /// </summary>
        public bool ReadXmlMappingResult(XmlReader reader, string RootParamTag, MapResult mapResult)
        {
            const string HorizontalValue = "Horizontal";
            const string VerticalValue = "Vertical";

            // Holds the most recent Orientation seen. It starts as null, so a DetectedSurface that
            // comes before any Orientation element makes the method return false. Orientation must
            // precede the surface points it applies to.
            System.Windows.Controls.Orientation? orientationTmp = null;

            // The caller must have positioned the reader on the wrapper's start tag; any other
            // node is treated as malformed input, not as an empty result.
            if (reader.Name != RootParamTag)
            {
                throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of Root");
            }

            // A self-closing wrapper such as <Tag/> has no children, so there is nothing to read
            // and the result is false.
            if (reader.IsEmptyElement)
            {
                return false;
            }

            if (!reader.Read())
            {
                throw new SerializationException("Could not consume start tag of settings block");
            }

            // An explicit empty pair such as <Tag></Tag> lands directly on the end tag after one
            // Read and is also treated as no data.
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                return false;
            }

            do
            {
                // The child's name must be captured before Read, because Read moves the reader
                // onto the child's content, whose Name is no longer the element name.
                var name = reader.Name;

                if (!reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");
                }

                switch (name)
                {
                    case TargetPositionTag:
                        // The attributes are taken from the node the reader is on after the
                        // preceding Read. A missing attribute yields null, which TryParse rejects,
                        // and the method then returns false.
                        var xStr = reader.GetAttribute(StartXTag);
                        var yStr = reader.GetAttribute(StartYTag);

                        // double.TryParse without a format provider uses the current culture, so
                        // the stored decimal separator must match it. The parsed numbers are taken
                        // as micrometres.
                        if (double.TryParse(xStr, out double xTargePosition) && double.TryParse(yStr, out double yTargetPosition))
                        {
                            mapResult.StartPoint = new Vector2D(Length.FromMicrometer(xTargePosition), Length.FromMicrometer(yTargetPosition));
                        }
                        else
                        {
                            // Both coordinates must parse; otherwise StartPoint is left untouched
                            // and reading stops with false.
                            return false;
                        }
                        break;
                    case MapPositionTag:
                        var xMapPositionStr = reader.GetAttribute(StartXTag);
                        var yMapPofitionStr = reader.GetAttribute(StartYTag);

                        if (double.TryParse(xMapPositionStr, out double xMapPosition) && double.TryParse(yMapPofitionStr, out double yMapPosition))
                        {
                            mapResult.StartPositionDuringLatesPerformedMap = new Vector2D(Length.FromMicrometer(xMapPosition), Length.FromMicrometer(yMapPosition));
                        }
                        else
                        {
                            return false; // Older versions of code/console do not store that parameter. 
                        }
                        break;
                    case OrientationTag:
                        // The match is exact and case-sensitive: "horizontal" or any other text
                        // ends the read with false.
                        if (reader.Value == HorizontalValue)
                        {
                            orientationTmp = Orientation.Horizontal;
                        }
                        else if (reader.Value == VerticalValue)
                        {
                            orientationTmp = Orientation.Vertical;
                        }
                        else
                        {
                            return false; // Older versions of code/console do not store that parameter. 
                        }
                        break;
                    case DetectedSurfaceTag:

                        // Each surface point needs all three of X, Y and Z to parse. If one fails,
                        // no point is added and the read stops.
                        var x = reader.GetAttribute(XTag);
                        var y = reader.GetAttribute(YTag);
                        var z = reader.GetAttribute(ZTag);

                        if (double.TryParse(x, out double xMoveInstruction) && double.TryParse(y, out double yMoveInstruction) && double.TryParse(z, out double zMoveInstruction))
                        {

                            // The orientation seen most recently picks the list. Horizontal and
                            // Vertical blocks can therefore alternate, and each point goes to the
                            // list named by the closest preceding Orientation.
                            if (orientationTmp == Orientation.Horizontal)
                            {
                                // Use default value for UMeasured.
                                mapResult.HorizontalMapData.Add(new MoveInstruction(xMoveInstruction, yMoveInstruction, zMoveInstruction));
                            }
                            else if (orientationTmp == Orientation.Vertical)
                            {
                                // Points are appended in document order, so the list order follows
                                // the file.
                                mapResult.VerticalMapData.Add(new MoveInstruction(xMoveInstruction, yMoveInstruction, zMoveInstruction));
                            }
                            else
                            {
                                return false; // Older versions of code/console do not store that parameter.
                            }
                        }
                        else
                        {
                            return false; // Older versions of code/console do not store that parameter.
                        }

                        break;
                    // Unknown child names are skipped, but the cursor steps below still run for
                    // them.
                    default:
                        break;
                }


                // Moves off the child's content, usually onto the child's end tag.
                if (!reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                }

                // Reaching the wrapper's end tag right here means the block is complete.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == RootParamTag)
                {
                    return true;
                }

                // Steps past the child's end tag to the next sibling or to the wrapper's end tag.
                // The loop condition below then decides whether to continue.
                if (reader.NodeType == XmlNodeType.EndElement && !reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                }

            } while (reader.Name != RootParamTag || reader.NodeType != XmlNodeType.EndElement);

            // Reached only when the loop condition finds the reader on the wrapper's end tag.
            return true;
        }
        
        /// <summary>
        /// Copies each recognised child of Parameters into item; children that are absent leave the
        /// item's fields unchanged. Trace for
        /// &lt;Parameters&gt;&lt;State&gt;Done&lt;/State&gt;&lt;/Parameters&gt;: the reader starts
        /// on Parameters, Read moves to the State start tag, name is "State", Read moves to the
        /// text "Done", the switch parses it, Read reaches &lt;/State&gt;, which is an end tag, so
        /// one more Read reaches &lt;/Parameters&gt;, and the loop ends there.
        /// </summary>
        public void ReadXmlParameters(XmlReader reader, ref StoringAndRestoringBatchItem item)
        {
            if (reader.Name != RootParametersTag)
            {
                throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of Parameters");
            }

            if (reader.IsEmptyElement)
            {
                return;
            }

            if (!reader.Read())
            {
                throw new SerializationException("Could not consume start tag of settings block");
            }

            // <Parameters></Parameters> returns here, leaving every field of item as it was.
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                return;
            }

            do
            {
                // Captured before Read moves onto the text node, whose Name no longer gives the
                // element name.
                var name = reader.Name;

                if (!reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");
                }

                switch (name)
                {
                    // Only the stored message survives. A new Exception is built from the text, so
                    // the original exception type and stack trace are not restored.
                    case ExceptionTag:
                        item.Exception = new Exception(reader.Value);
                        break;
                    case SourceFileTag:
                        item.SourceFile = reader.Value;
                        break;
                    case StateTag:
                        // The bool returned by Enum.TryParse is ignored. On unrecognised text the
                        // out parameter is set to the enum's default value, so the previous State
                        // is overwritten rather than kept.
                        Enum.TryParse(reader.Value, out item.State);
                        break;
                    case InitialStateTag:
                        Enum.TryParse(reader.Value, out item.InitialState);
                        break;
                    case ApproachDetectionThresholdTag:
                        // Parsed first and range-checked second, so the out-of-range value is
                        // already assigned to item when the exception is thrown.
                        item.ApproachDetectionThreshold = Deflection.FromUnitString(reader.Value);
                        if (DeflectionRange.IsWithinRange(item.ApproachDetectionThreshold) == false)
                        {
                            throw new SerializationException($"{ApproachDetectionThresholdTag} of {item.ApproachDetectionThreshold} is outside valid range of {DeflectionRange}.");
                        }
                        break;
                    case InitialApproachSpeedTag:
                        item.InitialApproachSpeed = Velocity.FromUnitString(reader.Value);
                        if (ApproachSpeedRange.IsWithinRange(item.InitialApproachSpeed) == false)
                        {
                            throw new SerializationException($"{InitialApproachSpeedTag} of {item.InitialApproachSpeed} is outside valid range of {ApproachSpeedRange}.");
                        }
                        break;
                    case InitialRetractDistanceTag:
                        item.InitialRetractDistance = Length.FromUnitString(reader.Value);
                        if (InitialRetractHeightRange.IsWithinRange(item.InitialRetractDistance) == false)
                        {
                            throw new SerializationException($"{InitialRetractDistanceTag} of {item.InitialRetractDistance} is outside valid range of {InitialRetractHeightRange}.");
                        }
                        break;
                    case PrintRetractDistanceTag:
                        item.PrintRetractDistance = Length.FromUnitString(reader.Value);
                        if (PrintRetractDistanceRange.IsWithinRange(item.PrintRetractDistance) == false)
                        {
                            throw new SerializationException($"{PrintRetractDistanceTag} of {item.PrintRetractDistance} is outside valid range of {PrintRetractDistanceRange}.");
                        }
                        break;
                    case SafetyRetractDistanceTag:
                        item.SafetyRetractDistance = Length.FromUnitString(reader.Value);
                        if (SafetyRetractDistanceRange.IsWithinRange(item.SafetyRetractDistance) == false)
                        {
                            throw new SerializationException($"{SafetyRetractDistanceTag} of {item.SafetyRetractDistance} is outside valid range of {SafetyRetractDistanceRange}.");
                        }
                        break;
                    case DetectionWindowStandardTag:
                        // byte.Parse throws a FormatException or OverflowException of its own for
                        // non-numeric text or values above 255. Those exceptions are not
                        // SerializationException.
                        item.DetectionWindowStandard = byte.Parse(reader.Value);
                        if (DetectionWindowRange.IsWithinRange(item.DetectionWindowStandard) == false)
                        {
                            throw new SerializationException($"{DetectionWindowStandardTag} of {item.DetectionWindowStandard} is outside valid range of {DetectionWindowRange}.");
                        }
                        break;
                    case DetectionWindowStandardIdleTag:
                        item.DetectionWindowStandardIdle = byte.Parse(reader.Value);
                        if (DetectionWindowRange.IsWithinRange(item.DetectionWindowStandardIdle) == false)
                        {
                            throw new SerializationException($"{DetectionWindowStandardIdleTag} of {item.DetectionWindowStandardIdle} is outside valid range of {DetectionWindowRange}.");
                        }
                        break;
                    case ThresholdSensitiveTag:
                        item.ThresholdSensitive = Deflection.FromUnitString(reader.Value);
                        if (DeflectionRange.IsWithinRange(item.ThresholdSensitive) == false)
                        {
                            throw new SerializationException($"{ThresholdSensitiveTag} of {item.ThresholdSensitive} is outside valid range of {DeflectionRange}.");
                        }
                        break;
                    case ThresholdSensitiveMaxTag:
                        item.ThresholdSensitiveMax = Deflection.FromUnitString(reader.Value);
                        if (DeflectionRange.IsWithinRange(item.ThresholdSensitiveMax) == false)
                        {
                            throw new SerializationException($"{ThresholdSensitiveMaxTag} of {item.ThresholdSensitiveMax} is outside valid range of {DeflectionRange}.");
                        }
                        break;
                    case ThresholdSensitiveMinTag:
                        item.ThresholdSensitiveMin = Deflection.FromUnitString(reader.Value);
                        if (DeflectionRange.IsWithinRange(item.ThresholdSensitiveMin) == false)
                        {
                            throw new SerializationException($"{ThresholdSensitiveMinTag} of {item.ThresholdSensitiveMin} is outside valid range of {DeflectionRange}.");
                        }
                        break;
                    case ThresholdStandardTag:
                        item.ThresholdStandard = Deflection.FromUnitString(reader.Value);
                        if (DeflectionRange.IsWithinRange(item.ThresholdStandard) == false)
                        {
                            throw new SerializationException($"{ThresholdStandardTag} of {item.ThresholdStandard} is outside valid range of {DeflectionRange}.");
                        }
                        break;
                    case ThresholdStandardIdleTag:
                        item.ThresholdStandardIdle = Deflection.FromUnitString(reader.Value);
                        if (DeflectionRange.IsWithinRange(item.ThresholdStandardIdle) == false)
                        {
                            throw new SerializationException($"{ThresholdStandardIdleTag} of {item.ThresholdStandardIdle} is outside valid range of {DeflectionRange}.");
                        }
                        break;
                    // No range check here: any parsable length is accepted. The same holds for the
                    // Processed, Translation and RotationCenter values below.
                    case DetectedZHeightAfterApproachTag:
                        item.DetectedZHeightAfterApproach = Length.FromUnitString(reader.Value);
                        break;
                    case VoxelRetractHeightTag:
                        item.VoxelRetractHeight = Length.FromUnitString(reader.Value);
                        if (VoxelRetractHeightRange.IsWithinRange(item.VoxelRetractHeight) == false)
                        {
                            throw new SerializationException($"{VoxelRetractHeightTag} of {item.VoxelRetractHeight} is outside valid range of {VoxelRetractHeightRange}.");
                        }
                        break;
                    case TimeoutDurationTag:
                        item.TimeoutDuration = Time.FromUnitString(reader.Value);
                        if (TimeOutRange.IsWithinRange(item.TimeoutDuration) == false)
                        {
                            throw new SerializationException($"{TimeoutDurationTag} of {item.TimeoutDuration} is outside valid range of {TimeOutRange}.");
                        }
                        break;
                    case MuteAfterStageMotionTag:
                        item.MuteAfterStageMotion = byte.Parse(reader.Value);
                        if (MuteAfterStageMotionRange.IsWithinRange(item.MuteAfterStageMotion) == false)
                        {
                            throw new SerializationException($"{MuteAfterStageMotionTag} of {item.MuteAfterStageMotion} is outside valid range of {MuteAfterStageMotionRange}.");
                        }
                        break;
                    case TriggerEstimateTag:
                        // A failed parse leaves the item's previous TriggerEstimate in place, and
                        // the range check still runs on it. That check throws if the previous
                        // value lies outside 1 to 10000.
                        if (ushort.TryParse(reader.Value, out ushort triggerEstimate))
                        {
                            item.TriggerEstimate = triggerEstimate;
                        }
                        if (TriggerEstimateRange.IsWithinRange(item.TriggerEstimate) == false)
                        {
                            throw new SerializationException($"{TriggerEstimateTag} of {item.TriggerEstimate} is outside valid range of {TriggerEstimateRange}.");
                        }
                        break;
                    case ProcessedMaxXTag:
                        item.ProcessedMaxX = Length.FromUnitString(reader.Value);
                        break;
                    case ProcessedMinXTag:
                        item.ProcessedMinX = Length.FromUnitString(reader.Value);
                        break;
                    case ProcessedMaxYTag:
                        item.ProcessedMaxY = Length.FromUnitString(reader.Value);
                        break;
                    case ProcessedMinYTag:
                        item.ProcessedMinY = Length.FromUnitString(reader.Value);
                        break;
                    case ProcessedHighestRelativeZTag:
                        item.ProcessedHighestRelativeZ = Length.FromUnitString(reader.Value);
                        break;
                    case WasAtLeastPartOfTheJobProcessedTag:
                        // bool.Parse accepts "True" or "False" in any letter case, ignoring
                        // surrounding whitespace. Any other text throws a FormatException.
                        item.WasAtLeastPartOfTheJobProcessed = bool.Parse(reader.Value);
                        break;
                    case TranslationXTag:
                        item.TranslationX = Length.FromUnitString(reader.Value);
                        break;
                    case TranslationYTag:
                        item.TranslationY = Length.FromUnitString(reader.Value);
                        break;
                    case RotationAngleDegreesTag:
                        // The angle is parsed from its unit string into RotationAngle.
                        item.RotationAngle = Angle.FromUnitString(reader.Value);
                        break;
                    case RotationCenterXTag:
                        item.RotationCenterX = Length.FromUnitString(reader.Value);
                        break;
                    case RotationCenterYTag:
                        item.RotationCenterY = Length.FromUnitString(reader.Value);
                        break;
                    case TimeoutActionTag:
                        // Kept as raw text; no parsing or validation happens at this point.
                        item.TimeoutActionString = reader.Value;
                        break;
                    case WaitTimeBeforeApproachTag:
                        item.WaitTimeBeforeApproach = Time.FromUnitString(reader.Value);
                        if (WaitTimeRange.IsWithinRange(item.WaitTimeBeforeApproach) == false)
                        {
                            throw new SerializationException($"{WaitTimeBeforeApproachTag} of {item.WaitTimeBeforeApproach} is outside valid range of {WaitTimeRange}.");
                        }
                        break;
                    case VersionNumberTag:
                        // Uses TryParse, so a malformed version number is ignored and the previous
                        // value is kept.
                        if (int.TryParse(reader.Value, out int versionnumber))
                        {
                            item.VersionNumber = versionnumber;
                        }
                        break;

                    // Unrecognised children are skipped, so files with extra elements still load.
                    default:
                        break;
                }

                // Moves from the child's text onto its end tag.
                if (!reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                }

                // Steps past the child's end tag. The loop condition then checks whether the
                // reader now sits on </Parameters>.
                if (reader.NodeType == XmlNodeType.EndElement && !reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                }

            } while (reader.Name != RootParametersTag || reader.NodeType != XmlNodeType.EndElement);
        }

        /// <summary>
        /// Appends one entry to item.HowProcessedVoxelsWereDetected for each VoxelsDetection child,
        /// in document order. Existing entries in the list are kept, so reading twice into the same
        /// item doubles the list. Children with other names are stepped over without being
        /// recorded.
        /// </summary>
        public void ReadVoxelsFromXml(XmlReader reader, ref StoringAndRestoringBatchItem item)
        {
            if (reader.Name != ProcessedVoxelsDetectionsTag)
            {
                throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of ProcessedVoxelsDetections");
            }

            // A self-closing ProcessedVoxelsDetections element adds nothing to the list.
            if (reader.IsEmptyElement)
            {
                return;
            }

            if (!reader.Read())
            {
                throw new SerializationException("Could not consume start tag of settings block");
            }

            if (reader.NodeType == XmlNodeType.EndElement)
            {
                return;
            }

            do
            {
                var name = reader.Name;

                if (!reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");
                }

                // Process the ProcessedVoxelsDetections section
                if (name == VoxelDetectionTag) // new tag name for ProcessedVoxelsDetections
                {
                    // The text is matched against the enum member names as produced by ToString,
                    // so the match is exact and case-sensitive.
                    if (VoxelDetection.Normal.ToString() == reader.Value)
                    {
                        item.HowProcessedVoxelsWereDetected.Add(VoxelDetection.Normal);
                    }
                    else if (VoxelDetection.PointAlreadyThere.ToString() == reader.Value)
                    {
                        item.HowProcessedVoxelsWereDetected.Add(VoxelDetection.PointAlreadyThere);
                    }
                    else if (VoxelDetection.Collision.ToString() == reader.Value)
                    {
                        item.HowProcessedVoxelsWereDetected.Add(VoxelDetection.Collision);
                    }
                    else if (VoxelDetection.EarlyCollision.ToString() == reader.Value)
                    {
                        item.HowProcessedVoxelsWereDetected.Add(VoxelDetection.EarlyCollision);
                    }
                    else
                    {
                        // Any text that matches none of the four names, including an empty value,
                        // is still recorded, as VoxelWasNotDetectedYet, so the list keeps one
                        // entry per VoxelsDetection element.
                        item.HowProcessedVoxelsWereDetected.Add(VoxelDetection.VoxelWasNotDetectedYet);
                    }
                }

                // Moves from the child's text onto its end tag.
                if (!reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                }

                // Steps past the child's end tag. Reading continues until the reader sits on
                // </ProcessedVoxelsDetections>.
                if (reader.NodeType == XmlNodeType.EndElement && !reader.Read())
                {
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                }

            } while (reader.Name != ProcessedVoxelsDetectionsTag || reader.NodeType != XmlNodeType.EndElement); // new tag check
        }

        public void WriteXml(XmlWriter writer)
        {
        }
    }
}
