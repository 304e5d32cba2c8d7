/*
 * Wraps a BotDriver to run a three-axis stage, an approach probe with deflection readout,
 * aligners, a gripper and sensors, and keeps the settings, presets and command states that go with
 * them. Callers first Connect, which creates the driver, then Initialize, which enters scripting
 * mode, reads the axis ranges and builds the root coordinate system; BindSettings must run before
 * approach defaults are used, and ConfigureDriver merges stored XML settings into
 * ActiveConfiguration. Once scripting mode is entered, a background loop polls position and ADC
 * values into XYZPos and DeflectionStream every 192 ms until EnterRawSampling or Dispose stops it.
 * The five built-in AfmCmd objects share one lock: each begin handler locks the bot and disables
 * the other commands, and the matching end handler waits for the hardware and releases the lock,
 * which re-enables them. Motion calls check axis initialization first and can hand a
 * reinitialization callback to CustomMessageBox.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using Telvanex.Shared;
using Telvanex.Shared.Spectroscopy;
using Telvanex.Shared.Units;
using Telvanex.Devices;
using Telvanex.Shared.Logging;
using Telvanex.Controls.Dialogs;
using Telvanex.Base.Plates;
using static Telvanex.Controls.QuantifiedSpectroscopy;
using Telvanex.PPI;

using Telvanex.Data;
using System.ComponentModel;
using System.Threading;
using Telvanex.Shared.Exceptions;
using Telvanex.Classes.Models;
using Telvanex.Drivers;
using Telvanex.ProjectViewer;
using Telvanex.Tools;
using log4net;
using System.Diagnostics;
using System.Reflection;
using static Telvanex.Drivers.BotDriver;
using static Telvanex.Devices.LockManager;
using Telvanex.Worktable;
using Telvanex.ScriptManager;

namespace Telvanex.Devices
{
    public class Bot : IDisposable, IConfigurableDevice, IStageController
    {
        #region Types

        /// <summary>
        /// Translated to the driver's mode byte in SweepAlignerMirror: OpenLoop sends 0 and
        /// ClosedLoop sends 1.
        /// </summary>
        public enum SweepModes
        {
            OpenLoop,
            ClosedLoop
        };

        /// <summary>
        /// Translated in SweepAlignerMirror to the bytes 0, 1 and 2, in declaration order.
        /// </summary>
        public enum SweepAlignment
        {
            None,
            Mode1,
            Mode2
        };

        /// <summary>
        /// Public axis names; ToDriverAxis maps each one to the BotDriver StageAxes member with the
        /// same letter.
        /// </summary>
        public enum Axes
        {
            X,
            Y,
            Z
        }
        /// <summary>
        /// MoveZ handles both members, while MoveZDirect acts only on FullyRetracted and returns at
        /// once for TravelHeight.
        /// </summary>
        public enum SpecialZPositions
        {
            FullyRetracted, TravelHeight
        }

        /// <summary>
        /// Default values reported through ActiveCantilever: a lever 200 µm long and 36 µm wide in
        /// air at 22 °C and 1015 mbar, with an empty type string. The length and width match the
        /// single entry in TelvanexCantileverDB.
        /// </summary>
        private class CantileverProperties : ICantileverProperties
        {
            internal CantileverProperties()
            {
                CantileverWidth = Length.FromMicrometer(36);
                CantileverLength = Length.FromMicrometer(200);
                RoomTemperature = Temperature.FromCelsius(22);
                RoomPressure = Pressure.FromMillibar(1015);
                Medium = TuningEnvironment.Air;
                Type = string.Empty;
            }

            public Length? CantileverWidth { get; set; }
            public Length? CantileverLength { get; set; }
            public Temperature? RoomTemperature { get; set; }
            public Pressure? RoomPressure { get; set; }
            public TuningEnvironment Medium { get; set; }
            public string? Type { get; set; }
        }

        /// <summary>
        /// Settings object that serves as ActiveConfiguration. Geometry (plate holder level,
        /// camera, probe and substrate offsets) is written in the Main XML block and illumination
        /// in the Persistent block, both under the same root tag, so ReadXml accepts either block.
        /// The QuantifiedValue members feed presets, the List property and the quick illumination
        /// control.
        /// </summary>
        public class BotSettingsV1 : IBotSettings
        {
            /// <summary>
            /// Element name of both written blocks; ReadXml rejects any other start tag and keeps
            /// reading until the matching end tag.
            /// </summary>
            private const string RootTag = "BotSettingsV1";
            private const string PlateHolderLevelTag = "PlateHolderLevel";
            private const string StageToTipOffsetTag = "StageToTipOffset";
            private const string IlluminationTag = "Illumination";
            private const string BottomCameraOffsetTag = "BottomCameraOffset";
            private const string TopCameraOffsetTag = "TopCameraOffset";
            private const string SubstrateCoordinateOffsetTag = "SubstrateCoordinateOffset";
            private const string ProbeOffsetTag = "ProbeOffset";
            private const string FlowThresholdTag = "FlowThreshold";
            private const string DisableYAxisOnExchangeTag = "DisableYAxisOnExchange";

            /// <summary>
            /// Offsets are written as millimeter values rounded to this many places, which is a
            /// resolution of one nanometer.
            /// </summary>
            public const int OffsetDecimalPlaces = 6;
            /// <summary>
            /// The Title constants double as lookup keys: ApplyPreset matches preset entries
            /// against them, so renaming a title stops presets from reaching that setting.
            /// </summary>
            public const string ApproachSpeedTitle = "Approach Speed";
            public const string RetractSpeedTitle = "Retract Speed";
            public const string SafetyRetractionTitle = "Safety Retraction";
            public const string IlluminationTitle = "Illumination";
            public const string PGainTitle = "P Gain";
            public const string IGainTitle = "I Gain";
            public const string ApproachSetpointTitle = "Approach Setpoint";
            private const string MaintenanceFeaturesTitle = "Maintenance features";

            /// <summary>
            /// Created lazily by CreateQuickIlluminationIfNull on the first access of
            /// QuickIllumination or QuickSettings, so Illumination has to be set before either is
            /// read.
            /// </summary>
            private QuickSettingT<Percentage>? quickIllumination;

            public event EventHandler<QuickSettingsChangedArgs>? QuickSettingsChanged;


            private void OnQuickSettingsChanged(QuickSettingsChangedArgs.Action action, IEnumerable<QuickSetting> affectedSettings)
            {
                QuickSettingsChanged?.Invoke(this, new QuickSettingsChangedArgs(action, affectedSettings));
            }

            public static BotSettingsV1 CreateDefault(SoftwareFlavor flavor)
            {
                if (flavor == SoftwareFlavor.Development)
                {
                    return new BotSettingsV1()
                    {
                        ApproachSpeed = new QuantifiedValueVelocity(ApproachSpeedTitle, Velocity.FromDistance(Length.FromMicrometer(ZDefaultSpeed))),
                        RetractSpeed = new QuantifiedValueVelocity(RetractSpeedTitle, Velocity.FromDistance(Length.FromMicrometer(100))),
                        SafetyRetraction = new QuantifiedValueLength(SafetyRetractionTitle, Length.FromMicrometer(ZDefaultSpeed), new Range<Length>(Length.Zero, Length.FromMicrometer(200)), SynchStrategies.IgnoreExternal),
                        Illumination = GetDefaultIllumination(),
                        PGainF = new QuantifiedValueType<double>(PGainTitle, -0.001, SynchStrategies.IgnoreExternal),
                        IGainF = new QuantifiedValueType<double>(IGainTitle, -0.0005, SynchStrategies.IgnoreExternal),
                        FlowThreshold = Pressure.FromPascal(0.1),
                        MaintenanceMode = flavor == SoftwareFlavor.Maintenance
                        ? new QuantifiedEnumNames<IBotSettings.DisableEnableEnum>(MaintenanceFeaturesTitle, IBotSettings.DisableEnableEnum.Enable, SynchStrategies.IgnoreExternal)
                        : new QuantifiedEnumNames<IBotSettings.DisableEnableEnum>(MaintenanceFeaturesTitle, IBotSettings.DisableEnableEnum.Disable, SynchStrategies.IgnoreExternal)
                    };
                }
                else
                {
                    return new BotSettingsV1()
                    {
                        ApproachSpeed = new QuantifiedValueVelocity(ApproachSpeedTitle, Velocity.FromDistance(Length.FromMicrometer(ZDefaultSpeed))),
                        RetractSpeed = new QuantifiedValueVelocity(RetractSpeedTitle, Velocity.FromDistance(Length.FromMicrometer(100))),
                        SafetyRetraction = new QuantifiedValueLength(SafetyRetractionTitle, Length.FromMicrometer(ZDefaultSpeed), new Range<Length>(Length.Zero, Length.FromMicrometer(200)), SynchStrategies.IgnoreExternal),
                        Illumination = GetDefaultIllumination(),
                        FlowThreshold = Pressure.FromPascal(0.1),
                        MaintenanceMode = flavor == SoftwareFlavor.Maintenance
                        ? new QuantifiedEnumNames<IBotSettings.DisableEnableEnum>(MaintenanceFeaturesTitle, IBotSettings.DisableEnableEnum.Enable, SynchStrategies.IgnoreExternal)
                        : new QuantifiedEnumNames<IBotSettings.DisableEnableEnum>(MaintenanceFeaturesTitle, IBotSettings.DisableEnableEnum.Disable, SynchStrategies.IgnoreExternal)
                    };
                }
            }

            public QuantifiedValueDeflection DefaultSetpoint { get; set; }

            public QuantifiedValueLength SafetyRetraction { get; set; }

            public QuantifiedValueT<double> PGainF { get; set; }

            public QuantifiedValueT<double> IGainF { get; set; }

            public QuantifiedValueVelocity ApproachSpeed { get; set; }

            public QuantifiedValueVelocity RetractSpeed { get; set; }

            public QuantifiedValuePercentage Illumination { get; set; }

            public QuantifiedEnumNames<IBotSettings.DisableEnableEnum> MaintenanceMode { get; set; }

            public Length PlateHolderLevel { get; set; }

            public Vector2D BottomCameraOffset { get; set; }

            public Vector2D TopCameraOffset { get; set; }

            /// <summary>
            /// Starts at (-82 mm, 0), so a settings object that never reads this element still
            /// carries a substrate offset.
            /// </summary>
            public Vector2D SubstrateCoordinateOffset { get; set; } = new Vector2D(Length.FromMillimeter(-82), Length.FromMillimeter(0));

            public Vector2D ProbeOffset { get; set; }

            public Pressure FlowThreshold { get; set; }

            /// <summary>
            /// Nullable so ConfigureDriver can tell an absent element (null) from an explicit
            /// false.
            /// </summary>
            public bool? DisableYAxisOnExchange { get; set; }

            public bool GlobalConfigChanged { get; private set; }

            /// <summary>
            /// Exposes the QuantifiedValue settings in a fixed order; the geometry offsets and the
            /// flow threshold are not part of this list.
            /// </summary>
            public IEnumerable<QuantifiedValue> List
            {
                get
                {
                    return new QuantifiedValue[] { DefaultSetpoint, ApproachSpeed, RetractSpeed, SafetyRetraction, PGainF, IGainF, Illumination, MaintenanceMode };
                }
            }

            private void CreateQuickIlluminationIfNull()
            {
                if (quickIllumination == null)
                {
                    // The quick setting copies Illumination's min and max but uses a 1 % step,
                    // e.g. 0–100 % in 1 % increments, and the two lambdas convert between
                    // Percentage and its plain percent number.
                    var mergedRange = new Range<Percentage>(Illumination.Range.Min, Illumination.Range.Max, Percentage.FromPercent(1));

                    quickIllumination = new QuickSettingT<Percentage>(Illumination,
                        p => p.Percent,
                        Percentage.FromPercent,
                        mergedRange,
                        canSynch: true);
                }
            }

            public QuickSetting QuickIllumination
            {
                get
                {
                    CreateQuickIlluminationIfNull();
                    return (quickIllumination!);
                }
            }

            public IEnumerable<QuickSetting> QuickSettings
            {
                get
                {
                    CreateQuickIlluminationIfNull();
                    return new[] { quickIllumination! };
                }
            }

            /// <summary>
            /// Main writes geometry only: the plate holder level as a unit string and each offset
            /// as a Vector string in millimeters rounded to OffsetDecimalPlaces. Persistent writes
            /// only the illumination value. Any other type writes nothing, not even the root
            /// element.
            /// </summary>
            public void WriteXml(XmlWriter writer, DriverSettingsType type)
            {
                switch (type)
                {

                    case DriverSettingsType.Main:
                        {
                            //Storing this as type BotSettings is just a precautionary measure, in case the fully qualified
                            //type name of this class is modified. Otherwise, the loading will fail.
                            writer.WriteStartElement(RootTag);

                            writer.WriteElementString(PlateHolderLevelTag, PlateHolderLevel.ToUnitString());
                            writer.WriteElementString(BottomCameraOffsetTag, ToRoundedVector(BottomCameraOffset.X.ToMillimeter(), BottomCameraOffset.Y.ToMillimeter(), OffsetDecimalPlaces).ToString());
                            writer.WriteElementString(TopCameraOffsetTag, ToRoundedVector(TopCameraOffset.X.ToMillimeter(), TopCameraOffset.Y.ToMillimeter(), OffsetDecimalPlaces).ToString());
                            writer.WriteElementString(ProbeOffsetTag, ToRoundedVector(ProbeOffset.X.ToMillimeter(), ProbeOffset.Y.ToMillimeter(), OffsetDecimalPlaces).ToString());
                            writer.WriteElementString(SubstrateCoordinateOffsetTag, ToRoundedVector(SubstrateCoordinateOffset.X.ToMillimeter(), SubstrateCoordinateOffset.Y.ToMillimeter(), OffsetDecimalPlaces).ToString());
                            writer.WriteEndElement();
                            break;
                        }
                    case DriverSettingsType.Persistent:
                        {
                            writer.WriteStartElement(RootTag);

                            writer.WriteElementString(IlluminationTag, Illumination.QuantifiedValue.ToUnitString());

                            writer.WriteEndElement();
                            break;
                        }

                    default:
                        break;

                }

            }

            /// <summary>
            /// Rounds each millimeter component to decimalPlaces, e.g. 1.23456789 at 6 places
            /// becomes 1.234568, then packs the pair into a System.Windows.Vector for string
            /// output.
            /// </summary>
            public static Vector ToRoundedVector(double x, double y, int decimalPlaces)
            {
                return new Vector(
                    Math.Round(x, decimalPlaces),
                    Math.Round(y, decimalPlaces, MidpointRounding.AwayFromZero));
            }


            public System.Xml.Schema.XmlSchema? GetSchema()
            {
                //As we support backward compatibility, we can not define a schema.
                return null;
            }

            /// <summary>
            /// Expects the reader on the root start tag. Each pass remembers the child element
            /// name, reads once to reach its text, stores the parsed value, reads past the text and
            /// then past the child's end tag, and stops when the next node is the root's end tag.
            /// Unknown element names are read over without effect, and values that fail to parse
            /// throw from their Parse call. An empty root ('&lt;tag /&gt;') and a root with no
            /// children both return without changing anything.
            /// </summary>
            public void ReadXml(XmlReader reader)
            {
                if (reader.Name != RootTag)
                {
                    throw new SerializationException($"Unexpected start tag '{reader.Name}' during deserialization of {nameof(BotSettingsV1)}");
                }

                //If this is a closed block (i.e. "<tag />") we are done early.
                if (reader.IsEmptyElement)
                {
                    return;
                }

                //Make sure we point inside the parent.
                if (!reader.Read())
                {
                    throw new SerializationException($"Could not consume start tag of settings block");
                }

                //The block is once again completely empty.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    return;
                }

                do
                {
                    string currentElementName = reader.Name;

                    if (!reader.Read())
                    {
                        throw new SerializationException($"Unexpected end of stream detected when trying to consume wrapper start tag");
                    }

                    switch (currentElementName)
                    {
                        case PlateHolderLevelTag:
                            {
                                PlateHolderLevel = Length.FromUnitString(reader.Value);
                                break;
                            }
                        // The older element is refused rather than converted, so a settings file
                        // that still uses it fails to load until it is edited as the message
                        // describes.
                        case StageToTipOffsetTag:
                            {
                                throw new SerializationException($"\"StageToTipOffset\" is obsolete.\n Please rename the entry to \"BottomCameraOffset\" and switch the sign of the X and Y offsets (e.g. 0.6,-0.8 -> -0.6,0.8)");
                            }
                        case BottomCameraOffsetTag:
                            {
                                Vector v = Vector.Parse(reader.Value);
                                BottomCameraOffset = new Vector2D(Length.FromMillimeter(v.X), Length.FromMillimeter(v.Y));
                                break;
                            }
                        case IlluminationTag:
                            {
                                // Starts from a fresh default so that the range and sync strategy
                                // are set before the stored percentage is applied.
                                Illumination = GetDefaultIllumination();
                                //Note: We set this here, in case version 1 of the serializer is loaded, as this tag is not part of that version,
                                //      but then it would be overriden by values loaded from version 2.
                                Illumination.QuantifiedValue = Percentage.FromUnitString(reader.Value);
                                break;
                            }
                        case TopCameraOffsetTag:
                            {
                                Vector v = Vector.Parse(reader.Value);
                                TopCameraOffset = new Vector2D(Length.FromMillimeter(v.X), Length.FromMillimeter(v.Y));
                                break;
                            }
                        case SubstrateCoordinateOffsetTag:
                            {
                                Vector v = Vector.Parse(reader.Value);
                                SubstrateCoordinateOffset = new Vector2D(Length.FromMillimeter(v.X), Length.FromMillimeter(v.Y));
                                break;
                            }
                        case ProbeOffsetTag:
                            {
                                Vector v = Vector.Parse(reader.Value);
                                ProbeOffset = new Vector2D(Length.FromMillimeter(v.X), Length.FromMillimeter(v.Y));
                                break;
                            }
                        case FlowThresholdTag:
                            {
                                FlowThreshold = Pressure.FromUnitString(reader.Value);
                                break;
                            }

                        case DisableYAxisOnExchangeTag:
                            {
                                // bool.Parse accepts 'true' or 'false' in any letter case and
                                // throws a FormatException for anything else.
                                DisableYAxisOnExchange = bool.Parse(reader.Value);
                                break;
                            }
                    }

                    // Moves from the text node to the child's end tag; the following check then
                    // steps past it, so the loop condition sees either the next sibling or the
                    // root's end tag.
                    if (!reader.Read())
                    {
                        throw new SerializationException($"Unexpected end of stream detected when trying to consuming wrapper end tag");
                    }

                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        if (!reader.Read())
                        {
                            throw new SerializationException($"Unexpected end of stream detected when trying to consuming wrapper end tag");
                        }
                    }

                }
                while (reader.Name != RootTag || reader.NodeType != XmlNodeType.EndElement);
            }

            /// <summary>
            /// The parameterless overload writes nothing; saving goes through the overload that
            /// takes a DriverSettingsType.
            /// </summary>
            public void WriteXml(XmlWriter writer) { }

            public bool CanApply(IDriverPreset preset)
            {
                return preset is BotPreset;
            }

            /// <summary>
            /// Throws for input that is not a BotPreset. Because the task runs synchronously, it
            /// has already completed when it is returned, and an exception inside ApplyPreset ends
            /// up in the faulted task instead of being thrown to the caller.
            /// </summary>
            public Task BeginApply(IDriverPreset preset)
            {
                //Cast to the correct preset type, declared as a local var in case we remove the shared member but still use it again (which is actually likely)
                BotPreset? maybePreset = preset as BotPreset;
                if (maybePreset is null)
                {
                    throw new InvalidOperationException($"Cannot apply presets of type {preset.GetType()} to bot.");
                }
                Task t = new Task(() => ApplyPreset(maybePreset));
                //We need to make sure the illumination is updated when applying a preset. But since the illumination is
                //part of the config, a dialog showing will then override the preset values, which is wrong behavior.
                //To solve this, we apply the preset ready to go into the GUI. Since the config is synchronized to the
                //GUI by calling this method, and is the driver-specific part id done last, we avoid dialogs issues.
                t.RunSynchronously();
                return t;
            }

            public IDriverPreset CreatePreset()
            {
                return new BotPreset(this);
            }

            /// <summary>
            /// Matches each preset entry by title against the Title constants and copies its value
            /// into that setting; titles with no match are skipped. A preset built by
            /// BotPreset(BotSettingsV1) carries only the illumination entry, so applying it changes
            /// only Illumination.
            /// </summary>
            private void ApplyPreset(BotPreset botPreset)
            {
                foreach (var p in botPreset.DisplayList)
                {
                    switch (p.Title)
                    {
                        case ApproachSpeedTitle:
                            {
                                ApproachSpeed.Value = p.Value;
                                break;
                            }
                        case RetractSpeedTitle:
                            {
                                RetractSpeed.Value = p.Value;
                                break;
                            }
                        case SafetyRetractionTitle:
                            {
                                SafetyRetraction.Value = p.Value;
                                break;
                            }
                        case IlluminationTitle:
                            {
                                Illumination.Value = p.Value;
                                break;
                            }
                        case PGainTitle:
                            {
                                PGainF.Value = p.Value;
                                break;
                            }
                        case IGainTitle:
                            {
                                IGainF.Value = p.Value;
                                break;
                            }
                        case ApproachSetpointTitle:
                            {
                                DefaultSetpoint.Value = p.Value;
                                break;
                            }
                    }
                }
            }

            /// <summary>
            /// Fresh 0 % illumination limited to 0–100 %; CreateDefault uses it, and ReadXml uses
            /// it before applying the stored percentage.
            /// </summary>
            private static QuantifiedValuePercentage GetDefaultIllumination()
            {
                return new QuantifiedValuePercentage(IlluminationTitle, Percentage.FromPercent(0), new Range<Percentage>(Percentage.FromPercent(0),
                               Percentage.FromPercent(100)), SynchStrategies.IgnoreYoungerValues);
            }
        }
        
        /// <summary>
        /// Preset stored through DriverPreset. The settings constructor snapshots only the current
        /// illumination, under its title, which is the key ApplyPreset matches on.
        /// </summary>
        public class BotPreset : DriverPreset
        {
            private const int CURRENT_VERSION = 1;

            /// <summary>
            /// Leaves DisplayList empty and SerializationVersion at its default of 0.
            /// </summary>
            public BotPreset()
            {
                DisplayList = new List<QuantifiedDisplayValue>();
            }
            public BotPreset(BotSettingsV1 botSettings)
            {
                DisplayList = new List<QuantifiedDisplayValue>
                {
                    new QuantifiedDisplayValue(botSettings.Illumination.Title, botSettings.Illumination.Value)

                };
                SerializationVersion = CURRENT_VERSION;
            }


            public override IList<QuantifiedDisplayValue> DisplayList { get; }

            public override int SerializationVersion { get; set; }

            /// <summary>
            /// Only version 1 is accepted; any other version throws before the base class reads the
            /// entries.
            /// </summary>
            protected override void DeserializeSettings(XmlElement thisNode, int version)
            {
                if (CURRENT_VERSION != version)
                {
                    throw new SerializationException($"Preset version {version} is not supported by '{nameof(BotPreset)}'");
                }

                base.DeserializeSettings(thisNode, version);
            }
        }



        /// <summary>
        /// Immutable description of one cantilever type: its geometry, its spring constant, and its
        /// resonance frequency and Q factor, each given separately for air and for liquid.
        /// Instances live in TelvanexCantileverDB.
        /// </summary>
        public class Cantilever
        {
            public Cantilever(Length length, Length width, SpringConstant springConstant, Frequency frequencyAir, double qair, Frequency frequencyLiquid, double qliquid, string type, string serialNumber)
            {
                Length = length;
                Width = width;
                SpringConstant = springConstant;
                FrequencyAir = frequencyAir;
                QAir = qair;
                FrequencyLiquid = frequencyLiquid;
                QLiquid = qliquid;
                Type = type;
                SerialNumber = serialNumber;
            }

            public Length Length { get; }
            public Length Width { get; }
            public SpringConstant SpringConstant { get; }
            public Frequency FrequencyAir { get; }
            public double QAir { get; }
            public Frequency FrequencyLiquid { get; }
            public double QLiquid { get; }
            public string Type { get; }

            public string SerialNumber { get; }
        }

        /// <summary>
        /// Named stage positions given as fractions of the XY travel (0 at the minimum, 1 at the
        /// maximum), plus an optional absolute offset; GetAbsPos turns them into a Pos2D for the
        /// current range.
        /// </summary>
        public class SpecialXYPositions
        {
            public static SpecialXYPositions LeftLoadingPort { get; } = new SpecialXYPositions(1, 0.5);
            public static SpecialXYPositions RightLoadingPort { get; } = new SpecialXYPositions(0, 0.5);
            public static SpecialXYPositions StageCenter { get; } = new SpecialXYPositions(0.5, 0.5);
            public static SpecialXYPositions MinPos { get; } = new SpecialXYPositions(0, 0);
            public static SpecialXYPositions MaxPos { get; } = new SpecialXYPositions(1, 1);
            public static SpecialXYPositions ZCollisionFreeCenter { get; } = new SpecialXYPositions(0.5, 0.5, Length.Zero, Length.FromMillimeter(-20));


            private readonly double relX;
            private readonly double relY;

            private readonly Length absXOffset;
            private readonly Length absYOffset;

            private SpecialXYPositions(double relX, double relY) : this(relX, relY, Length.Zero, Length.Zero) { }
            private SpecialXYPositions(double relX, double relY, Length absXOffset, Length absYOffset)
            {
                this.relX = relX;
                this.relY = relY;
                this.absXOffset = absXOffset;
                this.absYOffset = absYOffset;
            }

            /// <summary>
            /// The result is measured from the middle of the range, not from range.Min. With X from
            /// -60 to 60 mm (120 mm available), relX 1 gives 120 - 60 = 60 mm, relX 0.5 gives 0 and
            /// relX 0 gives -60 mm. It matches the true limits only when the range is centered on
            /// zero; ZCollisionFreeCenter then adds -20 mm in Y.
            /// </summary>
            public Pos2D GetAbsPos(PosRange2D range, CoordinateSystem cs)
            {
                Length availableX = range.Max.X - range.Min.X;
                Length availableY = range.Max.Y - range.Min.Y;

                return new Pos2D(availableX * (relX) - availableX / 2 + absXOffset, availableY * (relY) - availableY / 2 + absYOffset, cs);
            }

        }

        /// <summary>
        /// Raw channel pair as read by driver.GetADCValues and stored by DataUpdaterThread.
        /// </summary>
        public struct ADCValues
        {
            public readonly int ADC0;
            public readonly int ADC1;
            public ADCValues(int adc0, int adc1)
            {
                ADC0 = adc0;
                ADC1 = adc1;
            }

            /// <summary>
            /// Normalized difference of the two channels: ADC0 = 400 and ADC1 = 600 give 200 / 1000
            /// = 0.2. For non-negative readings the result stays between -1 and 1; when both
            /// readings are zero the double division yields NaN.
            /// </summary>
            public double Deflection { get { return (double)(ADC1 - ADC0) / (double)(ADC1 + ADC0); } }
        }

       public enum SpecRecordingOptions
        {
            DontRecord, Record
        }

        /// <summary>
        /// Copy of the trigger id and trigger data from driver.WaitForActionEnd; both fields are
        /// nullable.
        /// </summary>
        public struct ActionEndReason
        {
            public readonly int? TriggerId;
            public readonly int? TriggerData;

            public ActionEndReason(int? triggerId, int? triggerData)
            {
                TriggerId = triggerId;
                TriggerData = triggerData;
            }
        }

        /// <summary>
        /// Numeric address triple parsed by SetNetworkConfig and sent to the driver by
        /// EnterScripting.
        /// </summary>
        private class NetworkConfigData
        {
            internal NetworkConfigData(uint ip, uint netmask, uint xyzIP)
            {
                IP = ip;
                Netmask = netmask;
                XYZIP = xyzIP;
            }

            internal uint IP { get; }
            internal uint Netmask { get; }
            internal uint XYZIP { get; }
        }
        #endregion

        #region Members
        /// <summary>
        /// XY speed; it is converted with Length.FromMillimeter wherever it is used, and
        /// GoToCenterOfSample passes it straight to the driver.
        /// </summary>
        public const double DefaultSpeed = 40;
        /// <summary>
        /// Z speed value, passed directly as the driver's speed argument for the home move, the
        /// retract to the top and the collision-free moves.
        /// </summary>
        private const double ZDefaultSpeed = 10; // same as in bot.exe

        /// <summary>
        /// Pause in milliseconds between passes of DataUpdaterThread.
        /// </summary>
        private const ushort XYZPosReadDelay = 192;

        public double ScriptingSamplingFrequency { get { return driver.ScriptingSamplingFreq; } }
        public double RawSamplingFrequency { get { return driver.RawSamplingFreq; } }


        /// <summary>
        /// Always the BotSettingsV1 created in the constructor; many methods cast it back to that
        /// type.
        /// </summary>
        public IBotSettings ActiveConfiguration { get; }

        public ISpectroscopyBuilder SpectroscopyBuilder { get; private set; }

        public ICantileverProperties ActiveCantilever { get; } = new CantileverProperties();


        const string IonTipName = "Ion Tip";

        /// <summary>
        /// Holds one entry, so GetCantileverList returns one key and GetCantilever throws for any
        /// other name. Arguments follow the Cantilever constructor's order: 200 µm long, 36 µm
        /// wide, 2 N/m, 78 kHz with Q 120 in air, and 50 kHz with Q 30 in liquid.
        /// </summary>
        private readonly Dictionary<string, Cantilever> TelvanexCantileverDB = new Dictionary<string, Cantilever>() {
            { IonTipName, new Cantilever(Length.FromMicrometer(200), Length.FromMicrometer(36), SpringConstant.FromNewtonPerMeter(2), Frequency.FromKHertz(78), 120, Frequency.FromKHertz(50), 30, IonTipName, string.Empty) }
        };

        


        public IEnumerable<string> GetCantileverList() 
        {
            return TelvanexCantileverDB.Select(x => x.Key);
        }

        public Cantilever GetCantilever(string cantileverName)
        {
            if (TelvanexCantileverDB.ContainsKey(cantileverName))
                return TelvanexCantileverDB[cantileverName];

            throw new ArgumentException("No cantilever definition with name '" + cantileverName + "'");
        }

        /// <summary>
        /// Set by LoadXYRanges during Initialize, and set again when ConfigureDriver receives a
        /// bottom camera offset.
        /// </summary>
        public PosRange2D XYRangeValue { get; private set; }

        /// <summary>
        /// Z travel reported by the driver; Max is the home target, and Min is the target of both
        /// advance and approach.
        /// </summary>
        public Range<Length> ZRange { get; private set; }
       

        /// <summary>
        /// Root 'stage' coordinate system created in Initialize; positions read from the driver are
        /// tagged with it.
        /// </summary>
        public CoordinateSystem CoordinateSystem { get; private set; }

        public SignalStream<Pos3D> XYZPos { get; }

        public Pos3D LatestXYZPos { get; private set; }


        /// <summary>
        /// Commands whose states the lock helpers switch: the five built-in commands plus any added
        /// with AddExternalCmd.
        /// </summary>
        readonly List<AfmCmd> ctrlCmds;

        /// <summary>
        /// Lock manager private to this instance; all locks here are taken on its Bot resource.
        /// </summary>
        readonly LockManager lm;

        /// <summary>
        /// Background loop started by EnterScripting; doUpdatePos is its stop flag, which
        /// EnterRawSampling and Dispose clear before they wait for the task.
        /// </summary>
        private Task updaterTask;
        private bool doUpdatePos;

        /// <summary>
        /// GetCurrentMethod resolves to the constructor running this field initializer, and its
        /// declaring type is Bot.
        /// </summary>
        readonly ILog logger = LogFactory.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod()!.DeclaringType!); 

        public SignalStream<ADCValues> DeflectionStream { get; }
        public ADCValues? LatestADCValues { get; private set; }


        private BotDriver driver;

        public StreamDataAcquisitionFS DeflectionHistory { get { return driver.DeflectionHistory; } }

        /// <summary>
        /// Relative setpoint of 0.02: the second argument is false, while ToAbsVDeflection builds
        /// absolute values with true. BindSettings copies it into the settings as the approach
        /// setpoint.
        /// </summary>
        public static Deflection DefaultSetpoint
        {
            get { return new Deflection(0.02, false); }
        }

        /// <summary>
        /// Same bounds that ToAbsVDeflection enforces on absolute setpoints.
        /// </summary>
        public Range<double> DeflectionRange
        {

            get { return new Range<double>(-1, 1); }
        }

        /// <summary>
        /// Null until SetNetworkConfig succeeds; EnterScripting sends the configuration only when
        /// it is set.
        /// </summary>
        private NetworkConfigData? networkConfig;

        /// <summary>
        /// Receives exceptions from DataUpdaterThread, which stops after reporting one; Connect
        /// also hands it to BotDriver.
        /// </summary>
        private Action<Exception>? asynchErrorHandler;


        /// <summary>
        /// Lock held by the running built-in command. It is non-null from a successful
        /// LockAndDisableCmds until UnlockAndEnableCmds, so a second overlapping built-in command
        /// throws.
        /// </summary>
        LockManager.ILockControl? cmdLockControl;

        /// <summary>
        /// Called with false whenever commands are disabled and with true when EnableCmds
        /// re-enables them.
        /// </summary>
        public Action<bool>? CmdsAreEnabledOrDisabled;

        private readonly ScriptManager.ScriptManager ScriptManager;

        private Worktable.Worktable worktable;

        /// <summary>
        /// When true, GoToCenterOfSample may reroute moves over the left plate, and cancelling
        /// MoveZ also stops XY. Connect overwrites this value.
        /// </summary>
        public bool IsLatexCoverPresent = true;

        public AfmCmd SpecCmd { get; }

        public AfmCmd HomeCmd { get; }

        public AfmCmd AdvanceCmd { get; }

        public AfmCmd ApproachCmd { get; set; }

        public AfmCmd RetractCmd { get; }
        #endregion

        /// <summary>
        /// Sets up commands, default settings and signal streams only; no hardware is touched until
        /// Connect and Initialize.
        /// </summary>
        public Bot(SoftwareFlavor flavor, ScriptManager.ScriptManager scriptManager)
        {

            lm = new LockManager();

            ScriptManager = scriptManager;

            SpecCmd = new AfmCmd(RunDefaultSpec, EndDefaultSpec, CancelSpec);
            HomeCmd = new AfmCmd(BeginHome, EndHome, CancelHome);
            AdvanceCmd = new AfmCmd(BeginAdvance, EndAdvance, CancelAdvance);
            // The lambdas read the ApproachCmd property when they run, so the command passes
            // itself as the one to keep enabled; its end handler always returns no result.
            ApproachCmd = new AfmCmd(_ => BeginApproach(ApproachCmd), _ => { EndApproach(); return null; }, _ => CancelApproach());
            RetractCmd = new AfmCmd(BeginRetract, EndRetract, CancelRetract);

            ActiveConfiguration = BotSettingsV1.CreateDefault(flavor);
            // Switching maintenance mode later adds or removes maintenance scripts through
            // ScriptManager.
            ActiveConfiguration.MaintenanceMode.PropertyChanged += MaintenanceMode_PropertyChanged;

            ctrlCmds = new List<AfmCmd>() { SpecCmd, HomeCmd, AdvanceCmd, ApproachCmd, RetractCmd };

            // 5.2083… equals 1000 / XYZPosReadDelay (192 ms), the rate at which DataUpdaterThread
            // adds samples to both streams.
            XYZPos = new SignalStream<Pos3D>(5.208333333333333);


            DeflectionStream = new SignalStream<ADCValues>(5.208333333333333);

        }

        /// <summary>
        /// Reads the new selection from the sender's text; text that does not parse leaves the
        /// enum's default value in result. Only Enable adds maintenance scripts, and every other
        /// value removes them. The handler runs on any property change of MaintenanceMode, because
        /// it does not check the property name.
        /// </summary>
        private void MaintenanceMode_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            Enum.TryParse(((QuantifiedEnumNames<IBotSettings.DisableEnableEnum>)sender!).SelectedValue, out IBotSettings.DisableEnableEnum result);
            var maintenanceEnabled = result == IBotSettings.DisableEnableEnum.Enable;
            if (maintenanceEnabled)
            {
                ScriptManager.AddMaintenanceScripts();
            }
            else
            {
                ScriptManager.RemoveMaintenanceScripts();
            }
        }

        #region AfmCmd handling

        /// <summary>
        /// Added commands are disabled and re-enabled together with the built-in ones whenever the
        /// bot is locked.
        /// </summary>
        public void AddExternalCmd(AfmCmd cmd)
        {
            ctrlCmds.Add(cmd);
        }

        public bool RemoveExternalCmd(AfmCmd cmd)
        {
            return ctrlCmds.Remove(cmd);
        }

        #endregion

        #region PrintList

        public void RunPrintList()
        {
            driver.PrintListControl(true);
        }

        public void StopPrintList()
        {
            driver.PrintListControl(false);
        }

        public int TryAddPoints(IEnumerable<Telvanex.Shared.Units.Pos3D> px)
        {
            return driver.TryAddToPrintList(px);
        }

        /// <summary>
        /// The driver receives the height in millimeters.
        /// </summary>
        public void SetAcsRetractHeight(Length height)
        {
            driver.AcsSetRetract(height.ToMillimeter());
        }

        /// <summary>
        /// True only while the driver reports buffer 5 as WaitingForInput.
        /// </summary>
        public bool IsWaitingForAcsRetractHeight()
        {
            return driver.AcsGetStateBuffer5() == AcsBufferState.WaitingForInput;
        }

        public double AcsGetLastApproachZ()
        {
            return driver.AcsGetLastApproachZ();
        }

        public void GetPrintListProgress(out bool isRunning, out int added, out int processed)
        {
            driver.GetPrintListProgress(out isRunning, out added, out processed);
        }

        #endregion

        #region Approach/Retract/Advance
        /// <summary>
        /// Blocking approach: starts the approach script and waits until the driver reports that
        /// the script has ended. Unlike BeginApproach, it neither takes the command lock nor
        /// disables commands. A null setpoint uses the configured default.
        /// </summary>
        internal void Approach(Deflection? d)
        {
            StartApproachScript(d);
            WaitForScriptEnd();
        }

        /// <summary>
        /// Each null argument falls back to the configured setpoint, approach speed or safety
        /// retraction.
        /// </summary>
        internal void Approach(Deflection? d, Velocity? velocity, Length? safetyRetraction)
        {
            StartApproachScript(d, velocity, safetyRetraction);
            WaitForScriptEnd();
        }

        /// <summary>
        /// HomeCmd's handlers: Begin locks and starts Z toward ZRange.Max, and releases the lock
        /// again if the start fails. EndHome waits for Z and always releases the lock. CancelHome
        /// only stops Z, so EndHome still has to run to re-enable the commands.
        /// </summary>
        private void BeginHome(object unused)
        {
            LockAndDisableCmds(HomeCmd);
            try
            {
                BeginMoveZ(ZRange.Max, ZDefaultSpeed);
            }
            catch
            {
                UnlockAndEnableCmds();
                throw;
            }
        }

        private IResult? EndHome(object unused)
        {
            try
            {
                WaitForMove(StageAxes.Z);
                return null;
            }
            finally
            {
                UnlockAndEnableCmds();
            }
        }

        private void CancelHome(object unused)
        {
            driver.StopMove(StageAxes.Z);
        }

        /// <summary>
        /// Expects a boxed Length. The target is the current Z plus the distance, so at Z 5.000 mm
        /// a distance of 0.1 mm targets 5.100 mm; the speed is RetractSpeed converted to
        /// millimeters. The null check runs before locking, so a null argument leaves the commands
        /// untouched.
        /// </summary>
        private void BeginRetract(object? distance)
        {
            if (distance == null)
            {
                throw new ArgumentNullException(nameof(distance));
            }

            Length d = (Length)distance;

            LockAndDisableCmds(RetractCmd);

            try
            {
                Length start = GetCurrentZ();
                Velocity speed = ((BotSettingsV1)ActiveConfiguration).RetractSpeed.QuantifiedValue;


                Length target = start + d;


                BeginMoveZ(target, speed.Distance.ToMillimeter());
            }
            catch
            {
                UnlockAndEnableCmds();
                throw;
            }
        }


        private IResult? EndRetract(object unused)
        {
            try
            {
                WaitForMove(StageAxes.Z);
            }
            finally
            {
                UnlockAndEnableCmds();
            }
            return null;
        }

        private void CancelRetract(object unused)
        {
            driver.StopMove(StageAxes.Z);
        }

        /// <summary>
        /// Moves Z to ZRange.Min at speed 3, with the same lock pattern as BeginHome.
        /// </summary>
        private void BeginAdvance(object unused)
        {
            LockAndDisableCmds(AdvanceCmd);

            try
            {
                BeginMoveZ(ZRange.Min, 3);
            }
            catch
            {
                UnlockAndEnableCmds();
                throw;
            }
        }

        private IResult? EndAdvance(object unused)
        {
            try
            {
                WaitForMove(StageAxes.Z);
            }
            finally
            {
                UnlockAndEnableCmds();
            }
            return null;
        }

        private void CancelAdvance(object unused)
        {
            driver.StopMove(StageAxes.Z);
        }

        /// <summary>
        /// Keeps cmdToSkip enabled while disabling the rest, and unlocks again if the script cannot
        /// start, for example when ToAbsVDeflection rejects the setpoint.
        /// </summary>
        public void BeginApproach(Deflection? deflection, AfmCmd cmdToSkip)
        {

            LockAndDisableCmds(cmdToSkip);

            try
            {
                StartApproachScript(deflection);
            }
            catch
            {
                UnlockAndEnableCmds();
                throw;
            }
        }


        public void BeginApproach(AfmCmd cmdToLock)
        {
            BeginApproach(null, cmdToLock);
        }

        /// <summary>
        /// Blocks until the approach script ends, then releases the command lock even if waiting
        /// throws.
        /// </summary>
        public void EndApproach()
        {
            try
            {
                WaitForScriptEnd();
            }
            finally
            {
                UnlockAndEnableCmds();
            }
        }

        /// <summary>
        /// Only sets signal 0, the same signal that RunSpec clears before each run; the lock is
        /// released by EndApproach, not here.
        /// </summary>
        public void CancelApproach()
        {
            SetSignal(0);
        }

        /// <summary>
        /// A null deflection falls back to DefaultSetpoint from the settings, which BindSettings
        /// must have set.
        /// </summary>
        private void StartApproachScript(Deflection? deflection)
        {
            Deflection d = deflection ?? ((BotSettingsV1)ActiveConfiguration).DefaultSetpoint.QuantifiedValue;

            var cfg = GetDefaultSpecConfig(d);

            RunSpec(cfg, SpecRecordingOptions.DontRecord);
        }

        private void StartApproachScript(Deflection? deflection, Velocity? velocity, Length? safetyRetraction)
        {
            Deflection d = deflection ?? ((BotSettingsV1)ActiveConfiguration).DefaultSetpoint.QuantifiedValue;
            Velocity speed = velocity ?? ((BotSettingsV1)ActiveConfiguration).ApproachSpeed.QuantifiedValue;
            Length safetyRetract = safetyRetraction ?? ((BotSettingsV1)ActiveConfiguration).SafetyRetraction.QuantifiedValue;
            

            var cfg = GetDefaultSpecConfig(d, speed, safetyRetract);

            RunSpec(cfg, SpecRecordingOptions.DontRecord);
        }

        private List<Tuple<string, string>> GetDefaultSpecConfig()
        {
           return GetDefaultSpecConfig(((BotSettingsV1)ActiveConfiguration).DefaultSetpoint.QuantifiedValue);
        }

        /// <summary>
        /// Builds a two-step script. The first step is an absolute move to ZRange.Min at the
        /// approach speed, limited when the deflection reaches the absolute setpoint in volts, and
        /// is tagged 'fwd'. The second is a relative move by the safety retraction at a speed given
        /// as 5 µm, tagged 'bwd'. Both steps carry the retract-on-signal trigger. The setpoint is
        /// made absolute first, so a relative setpoint depends on the current deflection reading.
        /// </summary>
        private List<Tuple<string, string>> GetDefaultSpecConfig(Deflection setpoint)
        {

            var absSetpoint = ToAbsVDeflection(setpoint);

            var lin1 = BotScriptingHelper.LinAbs(ZRange.Min, ((BotSettingsV1)ActiveConfiguration).ApproachSpeed.QuantifiedValue,
                    BotScriptingHelper.LimitTrigger(absSetpoint.ToVolts(), BotScriptingHelper.LimitTriggerSignals.Deflection),
                    BotScriptingHelper.RetractOnSignalTrigger());

            var lin2 = BotScriptingHelper.LinRel(((BotSettingsV1)ActiveConfiguration).SafetyRetraction.QuantifiedValue,
                    Velocity.FromDistance(Length.FromMicrometer(5)),
                    BotScriptingHelper.RetractOnSignalTrigger());

            return new List<Tuple<string, string>>
            {
                Tuple.Create(lin1,"fwd"),
                Tuple.Create(lin2,"bwd"),
            };
        }
        /// <summary>
        /// Same script as the settings-based overload, but with the speed and safety retraction
        /// supplied by the caller.
        /// </summary>
        private List<Tuple<string, string>> GetDefaultSpecConfig(Deflection setpoint, Velocity velocity, Length safetyRetract)
        {
            var absSetpoint = ToAbsVDeflection(setpoint);

            var lin1 = BotScriptingHelper.LinAbs(ZRange.Min, velocity,
                    BotScriptingHelper.LimitTrigger(absSetpoint.ToVolts(), BotScriptingHelper.LimitTriggerSignals.Deflection),
                    BotScriptingHelper.RetractOnSignalTrigger());

            var lin2 = BotScriptingHelper.LinRel(safetyRetract,
                    Velocity.FromDistance(Length.FromMicrometer(5)),
                    BotScriptingHelper.RetractOnSignalTrigger());

            return new List<Tuple<string, string>>
            {
                Tuple.Create(lin1,"fwd"),
                Tuple.Create(lin2,"bwd"),
            };
        }

        /// <summary>
        /// Absolute setpoints pass through unchanged. A relative setpoint is added to the latest
        /// value in DeflectionHistory: a latest value of 0.30 plus 0.02 gives 0.32. The result must
        /// lie between -1 and 1, so 0.99 plus 0.02 throws. A missing or non-finite history value
        /// also throws BotException.
        /// </summary>
        public Deflection ToAbsVDeflection(Deflection d)
        {
            if (d.IsAbsolute)
                return d;

            double initialV;
            try
            {
                initialV = DeflectionHistory.GetLatestValue();
            }
            catch (InvalidOperationException ex)
            {
                throw new BotException($"Cannot convert {d} to absolute value because base value is not accessible", ex);
            }

            if (double.IsNaN(initialV) || double.IsInfinity(initialV))
                throw new BotException($"Cannot convert {d} to absolute value because base value is invalid");

            double absV = initialV + d.ToVolts();
            if (Math.Abs(absV) > 1)
                throw new BotException($"Cannot convert {d} to absolute value as it would exceed the allowed range");

            // The log line adds the latest ADC pair when DeflectionStream has one, so the offset
            // can be checked against the raw channels.
            string logstring = string.Format("To SP:{0}, offset:{1:0.0000} => {2:0.0000}", d, initialV, absV);
            var latestAdc = DeflectionStream.GetLatest();
            if (latestAdc != null)
                logstring += string.Format(" @ {0},{1}", latestAdc.Value.ADC0, latestAdc.Value.ADC1);
            logger.Debug(logstring);
            return new Deflection(absV, true);
        }

        /// <summary>
        /// Raises a driver signal by id; signal 0 is the one the cancel handlers set and RunSpec
        /// clears.
        /// </summary>
        public void SetSignal(uint signalId)
        {
            driver.SetSignal(signalId);
        }
        #endregion

        #region Individual axis control

        /// <summary>
        /// Each Enable method waits 500 ms after switching its axis on, while each Disable returns
        /// at once.
        /// </summary>
        public void EnableX()
        {
            driver.SetAxisMode(StageAxes.X, true);
            Thread.Sleep(500);
        }

        public void DisableX()
        {
            driver.SetAxisMode(StageAxes.X, false);
        }

        public void EnableY()
        {
            driver.SetAxisMode(StageAxes.Y, true);
            Thread.Sleep(500);
        }

        public void DisableY()
        {
            driver.SetAxisMode(StageAxes.Y, false);
        }
        public void EnableZ()
        {
            driver.SetAxisMode(StageAxes.Z, true);
            Thread.Sleep(500);
        }

        public void DisableZ()
        {
            driver.SetAxisMode(StageAxes.Z, false);
        }
        #endregion

        #region Lock

        /// <summary>
        /// Only one built-in command may run at a time: a call made while cmdLockControl is set
        /// throws before locking. The unlock action registered here re-enables all commands when
        /// the lock is disposed.
        /// </summary>
        private void LockAndDisableCmds(AfmCmd cmdToSkip)
        {
            if (cmdLockControl != null) throw new BotException("Cmd lock was already set");
            cmdLockControl = lm.Lock(LockManager.LockResources.Bot);

            DisableOtherCmds(cmdToSkip);
            cmdLockControl.AddUnlockAction(EnableCmds);

        }

        /// <summary>
        /// Disposing the lock runs EnableCmds through the registered unlock action; the method
        /// throws if no command lock is held.
        /// </summary>
        private void UnlockAndEnableCmds()
        {
            if (cmdLockControl == null) throw new BotException("No lock was set");
            cmdLockControl.Dispose();
            cmdLockControl = null;
        }

        /// <summary>
        /// Locks for external callers: they disable all commands, or all but the given one, and
        /// re-enable every command when the returned control is disposed. They leave cmdLockControl
        /// untouched.
        /// </summary>
        public LockManager.ILockControl Lock()
        {
            var lc = lm.Lock(LockManager.LockResources.Bot);
            DisableCmds();
            lc.AddUnlockAction(EnableCmds);
            return lc;
        }

        public LockManager.ILockControl Lock(AfmCmd cmd)
        {
            var lc = lm.Lock(LockManager.LockResources.Bot);
            DisableOtherCmds(cmd);
            lc.AddUnlockAction(EnableCmds);
            return lc;
        }

        /// <summary>
        /// Returns false without touching any command state when the lock is not free.
        /// </summary>
        public bool TryLock(out LockManager.ILockControl lc)
        {
            if (!lm.TryLock(LockManager.LockResources.Bot, out lc)) return false;
            DisableCmds();
            lc.AddUnlockAction(EnableCmds);
            return true;
        }

        public bool TryLock(AfmCmd cmd, out LockManager.ILockControl lc)
        {
            if (!lm.TryLock(LockManager.LockResources.Bot, out lc)) return false;
            DisableOtherCmds(cmd);
            lc.AddUnlockAction(EnableCmds);
            return true;
        }



        #endregion

        #region Cmd Lock-Utilities
        /// <summary>
        /// Every command, external ones included, goes to Idle, whatever state it had before the
        /// lock.
        /// </summary>
        private void EnableCmds()
        {
            foreach (var c in ctrlCmds)
            {
                c.SetState(AfmCmdStates.Idle);
            }
            CmdsAreEnabledOrDisabled?.Invoke(true);
        }

        private void DisableCmds()
        {
            DisableOtherCmds(null);
            CmdsAreEnabledOrDisabled?.Invoke(false);
        }

        /// <summary>
        /// A null cmdToIgnore matches no command, so every command is disabled.
        /// </summary>
        private void DisableOtherCmds(AfmCmd cmdToIgnore)
        {
            foreach (var c in ctrlCmds)
            {
                if (c != cmdToIgnore)
                {
                    c.SetState(AfmCmdStates.Disabled);
                }
            }
            CmdsAreEnabledOrDisabled?.Invoke(false);
        }

        #endregion

        #region Script operations
        /// <summary>
        /// Clears signal 0, the signal the cancel handlers set, before the new run starts.
        /// </summary>
        public void RunSpec(IList<Tuple<string, string>> cfg, SpecRecordingOptions option)
        {
            driver.ClearSignal(0);
            driver.SetAndRunScriptConfig(cfg, option == SpecRecordingOptions.Record);
        }

        public void RunSpec(SpectroscopyConfiguration config)
        {
            driver.ClearSignal(0);
            SetAndRunScriptConfig(config, true);
        }

        /// <summary>
        /// SpecCmd's begin handler: expects a BuilderConfigPair and runs its configuration with
        /// recording on; EndDefaultSpec collects the result and releases the lock.
        /// </summary>
        public void RunDefaultSpec(object cfg)
        {
            SpectroscopyConfiguration config = ((BuilderConfigPair)cfg).Config;

            LockAndDisableCmds(SpecCmd);
            try
            {
                driver.ClearSignal(0);
                SetAndRunScriptConfig(config, true);
            }
            catch
            {
                UnlockAndEnableCmds();
                throw;
            }
        }

        /// <summary>
        /// Stores a script without running it and returns the driver's id, which DeleteScriptConfig
        /// takes. EnterScripting relies on the first stored script getting id 1.
        /// </summary>
        public uint StoreScriptConfig(IList<Tuple<string, string>> cfg)
        {
            return driver.SetScriptConfig(cfg);
        }

        public void DeleteScriptConfig(uint id)
        {
            driver.DeleteScriptConfig(id);
        }

        /// <summary>
        /// Sets signal 0 just as CancelApproach does; EndDefaultSpec still releases the lock.
        /// </summary>
        private void CancelSpec(object unused)
        {
            driver.SetSignal(0);
        }

        private void SetAndRunScriptConfig(SpectroscopyConfiguration specCfgs, bool recordData)
        {
            // Pairs each item's script with a limit action. Position or to-setpoint items at index
            // 0 get 'fwd', later position items get 'bwd', keep items get 'pause', and any other
            // item repeats the previous action, or null if none was set yet. For example, ToSp,
            // KeepSp, RelPos yields fwd, pause, bwd. Every item must be a BotSpecItems.BotSpec, or
            // the cast throws.
            var scriptData = new List<Tuple<string, string>>();

            int idx = 0;
            string? limitAction = null;

            // LinTrIgnore and BotImage => nothing

            foreach (var specItem in specCfgs)
            {
                if (specItem is BotSpecItems.AbsPosSpec ||
                    specItem is BotSpecItems.RelPosSpec ||
                    specItem is BotSpecItems.ToSpSpec)
                {
                    if (idx == 0)
                        limitAction = "fwd";
                }

                if (specItem is BotSpecItems.AbsPosSpec ||
                    specItem is BotSpecItems.RelPosSpec)
                {
                    if (idx > 0)
                        limitAction = "bwd";
                }

                if (specItem is BotSpecItems.KeepPosSpec ||
                    specItem is BotSpecItems.KeepSpSpec)
                {
                    limitAction = "pause";
                }

                scriptData.Add(Tuple.Create(((BotSpecItems.BotSpec)specItem).ToScript(), limitAction));
                idx++;
            }

            driver.SetAndRunScriptConfig(scriptData, recordData);
        }

        public void WaitForScriptEnd()
        {
            driver.WaitForScriptEnd();
        }

        public bool IsScriptExecuting()
        {
            return driver.IsScriptExecuting();
        }

        public void WaitForActionBegin(string tag)
        {
            driver.WaitForActionBegin(tag);
        }

        public void WaitForActionBegin(int index)
        {
            driver.WaitForActionBegin(index);
        }

        /// <summary>
        /// Keeps only the trigger id and trigger data of the driver's result.
        /// </summary>
        public ActionEndReason WaitForActionEnd(string tag)
        {
            var r = driver.WaitForActionEnd(tag);

            return new ActionEndReason(r.TriggerId, r.TriggerData);
        }

        /// <summary>
        /// Blocks for the script result and releases the lock even if waiting throws.
        /// </summary>
        private IResult? EndDefaultSpec(object unused)
        {
            try
            {
                return GetSpecResult();
            }
            finally
            {
                UnlockAndEnableCmds();
            }
        }

        /// <summary>
        /// Blocks until the driver delivers the recorded acquisition, then wraps it as an IResult.
        /// </summary>
        public IResult GetSpecResult()
        {
            var dataRaw = driver.WaitForScriptResult();

            return new SWResultWrapper() { AcqCol = dataRaw };
        }
        #endregion

        #region Single-axis controlling


        public void StopMoveZ()
        {
            driver.StopMove(StageAxes.Z);
        }
        public void StopMoveX()
        {
            driver.StopMove(StageAxes.X);
        }

        public void StopMoveY()
        {
            driver.StopMove(StageAxes.Y);
        }

        public void StopMoveXY()
        {
            StopMoveX();
            StopMoveY();
        }
        public void StopMoveXYZ()
        {
            StopMoveX();
            StopMoveY();
            StopMoveZ();
        }

        /// <summary>
        /// Uses the default speed (DefaultSpeed in millimeters) and no cancellation.
        /// </summary>
        public void MoveXY(Pos3D pos)
        {
            MoveXY(pos.ToXY());
        }


        public void MoveXY(Pos2D pos, CancellationToken? ct = null)
        {
            MoveXY(pos, Velocity.FromDistance( Length.FromMillimeter(Bot.DefaultSpeed)), ct);
        }

        public void MoveXY(Pos3D p,Velocity speed)
        {
            MoveXY(p.ToXY(), speed);
        }

        /// <summary>
        /// Converts p into the stage's local frame, starts X and then Y, and waits for both. Each
        /// axis is registered to stop on cancellation once it has started; the checks before each
        /// start and after the wait throw OperationCanceledException, so a cancelled move never
        /// raises OnXYMovementCompleted. Axis readiness is taken from the driver cache.
        /// </summary>
        public void MoveXY(Pos2D p, Velocity speed, CancellationToken? ct = null)
        {

            //assume that stage is already initialized + move to 0, 0 or somewhere

            EnsureAxisReady(true);

            var target = CoordinateSystem.GetLocalPos(p);

            if (ct != null) ct.Value.ThrowIfCancellationRequested();

            driver.BeginSetPosition(BotDriver.StageAxes.X, target.X.ToMillimeter(), speed.Distance.ToMillimeter());
            using CancellationTokenRegistration? xyReg = ct?.Register(StopMoveX);

            if (ct != null) ct.Value.ThrowIfCancellationRequested();

            driver.BeginSetPosition(BotDriver.StageAxes.Y, target.Y.ToMillimeter(), speed.Distance.ToMillimeter());
            using CancellationTokenRegistration? yReg = ct?.Register(StopMoveY);

            WaitForMove(BotDriver.StageAxes.X);
            WaitForMove(BotDriver.StageAxes.Y);

            if (ct != null) ct.Value.ThrowIfCancellationRequested();

            OnXYMovementCompleted?.Invoke(target);
        }

        /// <summary>
        /// Resolves the named position against the current XY range in the stage coordinate system.
        /// </summary>
        public void MoveXY(SpecialXYPositions pos, CancellationToken? ct = null)
        {
            MoveXY(pos.GetAbsPos(GetXYRange(),CoordinateSystem), Velocity.FromDistance(Length.FromMillimeter(Bot.DefaultSpeed)), ct);
        }

        public void MoveX(SpecialXYPositions target,Velocity velocity)
        {
            Pos2D t = target.GetAbsPos(GetXYRange(), CoordinateSystem);
            Move(StageAxes.X, t.X, velocity);
        }

        public void MoveY(SpecialXYPositions target, Velocity velocity)
        {
            Pos2D t = target.GetAbsPos(GetXYRange(), CoordinateSystem);
            Move(StageAxes.Y, t.Y, velocity);
        }

        /// <summary>
        /// A negative speed throws. A speed of zero starts nothing but still waits on the axis and,
        /// for X or Y, reports the current position. For Z, the driver's special Z move gets the
        /// position from before the move, and when it returns true the stage goes back to that XY
        /// position. X and Y moves end by raising OnXYMovementCompleted with the read-back
        /// position.
        /// </summary>
        private void Move(StageAxes axis, Length pos, Velocity velocity)
        {
            double speed = velocity.Distance.ToMillimeter();

            if (speed< 0)
                throw new ArgumentOutOfRangeException(nameof(velocity), "speed must be greater than zero");

            EnsureAxisReady(true);

            if(speed>0)
            {
                if (axis == StageAxes.Z)
                {  
                    var posBuffer = GetCurrentStagePos();

                    if (driver.BeginSetPositionZSpecial(pos.ToMillimeter(), speed, posBuffer))
                    {
                        var currxyPos = posBuffer.ToXY();                        
                        MoveXY(currxyPos);
                    }
                }
                else
                    driver.BeginSetPosition(axis, pos.ToMillimeter(), speed);
            }
           

            WaitForMove(axis);

            if (axis == StageAxes.X || axis == StageAxes.Y)
            {
                var pos2D = GetCurrentStagePos().ToXY().To(CoordinateSystem);
                OnXYMovementCompleted?.Invoke(pos2D);
            }
        }

        /// <summary>
        /// Raised with the target after MoveXY and MoveVector, and with the read-back position
        /// after single-axis moves and after BeginMoveXY, where it fires on a pool thread.
        /// </summary>
        public Action<Pos2D>? OnXYMovementCompleted;


        /// <summary>
        /// Reads posStage as probe coordinates, converts it to stage coordinates, and returns the
        /// plate position plus whether it lies in the left plate's sample area.
        /// </summary>
        private (PlatePos2D pos2d, bool isOverPlate) AboveShapeInLeftPlate(Pos2D posStage)
        {
            var probePos = new Telvanex.Shared.Units.Pos2D(posStage.X, posStage.Y, worktable.ProbeCoordinates);
            var posCopy = probePos.To(worktable.StageCoordinates);
            var plate = worktable.GetPlateFromPos(posCopy, out PlatePos2D platePos2D);
            if (plate == worktable.LeftPlate && plate.IsPointInSampleArea(platePos2D))
            {
                return (platePos2D, true);
            }
            return (platePos2D, false);
        }



        /// <summary>
        ///  Returns true if the function the requirements to be executed and moved to the sample area (is over the left microtiter plate)
        /// </summary>
        /// <param name="targetPosition">The target position that is requested by the caller</param>
        /// <param name="currentStagePos">Needs to be provided since it is often known from the call and avoids calling GetCurrentStagePos() which is costly</param>
        /// <returns></returns>
        private bool GoToCenterOfSample(double targetPosition, Pos3D currentStagePos, CancellationToken? ct = null)
        {
            // Callback handed to BotDriver in Connect. It acts only when the cover is present and
            // the current XY is over the left plate's sample area. With a probe dock level L, it
            // declines when Z and the target are both at or above L + 20 mm, both at or below L +
            // 10 mm, or when Z lies strictly between the two. Otherwise the move crosses that
            // band: Z rises to the collision-free height if it is lower, XY goes to the point
            // snapped into the sample area, and the method returns true.
            if (this.IsLatexCoverPresent)
            {
                var probePos = new Telvanex.Shared.Units.Pos2D(currentStagePos.X, currentStagePos.Y, worktable.ProbeCoordinates);
                var posCopy = probePos.To(worktable.StageCoordinates);
                var plate = worktable.GetPlateFromPos(posCopy, out PlatePos2D platePos2D);
                if (plate == worktable.LeftPlate && plate.IsPointInSampleArea(platePos2D))
                {
                    //Get Sample content height
                    var substrateSurfaceHeight = plate.GetHeightFromPos(platePos2D);

                    // The dock level is the surface height plus the plate holder level; the
                    // collision-free height also adds the plate's content offset and the height of
                    // the tallest structure printed so far.
                    Length levelOfProbeDockInCollisionFreePosition = substrateSurfaceHeight + worktable.PlateHolderLevel;
                    // distance substrate + 'normal' printing height of objects + highest shape that was printed so far 
                    Length minDistanceForCollisionFreeMovement = substrateSurfaceHeight + plate.ContentOffset + worktable.PlateHolderLevel
                        + worktable.SrcPathAndHeightOfHighestPrintedStructure.Item2;
                    //20 mm: (from  `worktable.AbsolutePositionOfLeftTip.z + worktable.MaxPrintingZ`)
                    Length levelAboveProbeDockInCollisionFreePosition = levelOfProbeDockInCollisionFreePosition + Length.FromMillimeter(20);
                    Length clearanceBetweenStageAndCollisionFreePosition = levelOfProbeDockInCollisionFreePosition + Length.FromMillimeter(ZDefaultSpeed);
                    // With L = 5 mm, the thresholds are 15 and 25 mm: a Z of 12 mm with a target
                    // of 30 mm crosses the band and triggers the detour, while a Z of 20 mm
                    // returns false.
                    if (currentStagePos.Z >= levelAboveProbeDockInCollisionFreePosition && targetPosition >= levelAboveProbeDockInCollisionFreePosition.ToMillimeter())
                    {
                        return false;
                    }
                    else if (currentStagePos.Z <= clearanceBetweenStageAndCollisionFreePosition && targetPosition <= clearanceBetweenStageAndCollisionFreePosition.ToMillimeter())
                    {
                        return false;
                    }
                    else if (clearanceBetweenStageAndCollisionFreePosition < currentStagePos.Z && currentStagePos.Z < levelAboveProbeDockInCollisionFreePosition)
                    {
                        return false;
                    }
                    else
                    {
                        worktable.SnapIntoSampleArea(plate, ref platePos2D);
                        Pos2D position = worktable.GetAbsolutePosition(plate, platePos2D);
                        position = position.To(worktable.ProbeCoordinates);

                        // A cancellation is only logged, and the method still returns true, so the
                        // caller treats the detour as taken.
                        try
                        {
                            if (currentStagePos.Z < minDistanceForCollisionFreeMovement)
                            {
                                if (ct != null) ct.Value.ThrowIfCancellationRequested();
                                driver.BeginSetPosition(BotDriver.StageAxes.Z, minDistanceForCollisionFreeMovement.ToMillimeter(), ZDefaultSpeed);
                                WaitForMove(BotDriver.StageAxes.Z);
                            }

                            if (ct != null) ct.Value.ThrowIfCancellationRequested();
                            driver.BeginSetPosition(position.X.ToMillimeter(), position.Y.ToMillimeter(), DefaultSpeed);
                            WaitForMove(StageAxes.X);
                            WaitForMove(StageAxes.Y);

                            if (ct != null) ct.Value.ThrowIfCancellationRequested();
                        }
                        catch (OperationCanceledException ex)
                        {

                            logger.Warn("The operation was cancelled: " + ex.Message);
                         }
                        return true;

                    }

                }
            }
            return false;

        }


        /// <summary>
        /// Z moves check axis readiness live rather than from the cache.
        /// </summary>
        private void BeginMoveZ(Length targetZ, double speedZ)
        {
            EnsureAxisReady(false);
            driver.BeginSetPosition(StageAxes.Z, targetZ.ToMillimeter(), speedZ);
        }

        /// <summary>
        /// Polls every 100 ms until the driver reports the axis idle. Y waits another 200 ms, but
        /// only if it was seen moving. Afterwards, a live check logs the driver queue when any axis
        /// is no longer initialized.
        /// </summary>
        public void WaitForMove(BotDriver.StageAxes axis)
        {
            bool anyMoveSignalled = false;
            while (driver.IsAxisMoving(axis))
            {
                anyMoveSignalled = true;
                Thread.Sleep(100);

            }

            //Evaluation board specific
            //Wait an additional amount of time to avoid "pulling" values from the stiction.
            if (anyMoveSignalled && axis == BotDriver.StageAxes.Y)
                Thread.Sleep(200);

            //If the axes are not yet intitialized, log the queue to check for pending calls to getStates, that might crash the scripting
            if (!AreAxesInitialized(false))
            {
                driver.LogEnqueuedItems();
            }
            //Justifaction for the above:
            //If the axes move status is asked after the bot was reset (which could have happened during the movement)
            //it will tell us that the move is done. If we then initialize the axes, a dialog will pop up, telling us to switch the
            //Position of the thumb wheels, which is exactly what we want. BUT the dialog may close due to excessive processing load
            //when the queue gets flooded with status requests. This means that no new axis initialization is performed, but we proceed
            //afterwards.
        }

        /// <summary>
        /// Starts a combined XY move to the target expressed in the stage system and polls both
        /// axes. Cancellation ends the waiting and suppresses OnXYMovementCompleted; the method
        /// returns at once if the token is already cancelled.
        /// </summary>
        public void MoveVector(Pos2D targetXY, double speed, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return;

            //assume that stage is already initialized + move to 0, 0 or somewhere


            EnsureAxisReady(true);

            Pos2D target = targetXY.To(CoordinateSystem);

            driver.BeginSetPosition(target.X.ToMillimeter(), target.Y.ToMillimeter(), speed);

            while (driver.IsAxisMoving(StageAxes.X))
            {
                Thread.Sleep(100);
                if (ct.IsCancellationRequested) break;
            }

            while (driver.IsAxisMoving(StageAxes.Y) && !ct.IsCancellationRequested)
            {
                Thread.Sleep(100);

            }

            if (!ct.IsCancellationRequested)
                OnXYMovementCompleted?.Invoke(target);
        }

        /// <summary>
        /// Non-blocking. A zero speed leaves that axis in place, and a negative speed throws before
        /// any motion. A pool task waits 100 ms, then waits for both axes, then raises
        /// OnXYMovementCompleted with the read-back position.
        /// </summary>
        public void BeginMoveXY(Pos2D target, Velocity velocityX, Velocity velocityY)
        {
            double speedX = velocityX.Distance.ToMillimeter();
            double speedY = velocityY.Distance.ToMillimeter();

            if (speedX < 0)
                throw new ArgumentOutOfRangeException(nameof(velocityX), "speed must be greater than zero");
            if (speedY < 0)
                throw new ArgumentOutOfRangeException(nameof(velocityY), "speed must be greater than zero");


            EnsureAxisReady(true);

            Pos2D targetGlobal = target.To(CoordinateSystem);

            if (speedX > 0)
                driver.BeginSetPosition(StageAxes.X, targetGlobal.X.ToMillimeter(), speedX);

            if (speedY > 0)
                driver.BeginSetPosition(StageAxes.Y, targetGlobal.Y.ToMillimeter(), speedY);

            Task.Run(() =>
            {
                Thread.Sleep(100);
                WaitForMove(StageAxes.X);
                WaitForMove(StageAxes.Y);

                var currxyPos = GetCurrentStagePos().ToXY().To(CoordinateSystem);
                OnXYMovementCompleted?.Invoke(currxyPos);
            });
        }

        #endregion

        #region Query info

        /// <summary>
        /// The driver reports millimeters; the result is tagged with CoordinateSystem as set by
        /// Initialize.
        /// </summary>
        public Pos3D GetCurrentStagePos()
        {
            driver.GetCurrentPos(out var xMm, out var yMm, out var zMm);
            return new Pos3D(Length.FromMillimeter(xMm), Length.FromMillimeter(yMm), Length.FromMillimeter(zMm), CoordinateSystem);
        }

        public Length GetCurrentZ()
        {
            return GetCurrentStagePos().Z;
        }

        public PosRange2D GetXYRange()
        {
            return XYRangeValue;
        }

        #endregion

        #region init

        /// <summary>
        /// Requires the user to interactively confirm. Will move the stage all over the place for intitialization purposes.
        /// </summary>
        public void InitializeZ()
        {
            // Polls every 500 ms for up to 80 tries, about 40 s. Once the axis reports
            // initialized, the Z move is marked completed; otherwise BotException is thrown.
            driver.BeginAxisInitialization(ToDriverAxis(Axes.Z));

            for (int i = 0; i < 80; i++)
            {
                Thread.Sleep(500);

                if (IsInitialized(Axes.Z))
                {

                    driver.SetMoveAsCompleted(ToDriverAxis(Axes.Z));
                    return;
                }
            }

            throw new BotException("Axes did not initialize within time");
        }

        /// <summary>
        /// Handles X and then Y, starting each one only if it is not yet initialized. X gets up to
        /// 100 polls of 500 ms (50 s) and Y up to 50 (25 s), and a timeout throws before the next
        /// axis starts. Both axes are marked completed and switched on at the end, even when
        /// neither needed initialization.
        /// </summary>
        private void InitializeXYIfRequired_Seq()
        {

            bool doWaitX = !IsInitialized(Axes.X);
            if (doWaitX)
            {

                driver.BeginAxisInitialization(ToDriverAxis(Axes.X));
            }

            for (int i = 0; i < 100; i++)
            {
                if (doWaitX == false)
                    break;

                Thread.Sleep(500);

                doWaitX = !IsInitialized(Axes.X);
            }

            if (doWaitX)
            {
                throw new BotException("Axis.X did not initialize within time");
            }

            driver.SetMoveAsCompleted(ToDriverAxis(Axes.X));

            bool doWaitY = !IsInitialized(Axes.Y);
            if (doWaitY)
            {
                driver.BeginAxisInitialization(ToDriverAxis(Axes.Y));
            }

            for (int i = 0; i < 50; i++)
            {
                if (!doWaitY)
                    break;

                Thread.Sleep(500);

                doWaitY = !IsInitialized(Axes.Y);
            }

            if (doWaitY)
            {
                throw new BotException("Axis.Y did not initialize within time");
            }
            driver.SetMoveAsCompleted(ToDriverAxis(Axes.Y));

            driver.SetAxisMode(StageAxes.X, true);
            driver.SetAxisMode(StageAxes.Y, true);

            return;
        }

        public void InitializeXYIfRequired()
        {
            //This is configuration-specific. Not all stages need this, so the implementation
            //of initializeXYIfRequired can be left empty - otherwise, it should be hidden behind
            //a setting.
            //The default implementation will call InitializeXYIfRequired_Seq()
            InitializeXYIfRequired_Seq();

        }

        /// <summary>
        /// Called directly and also by EnsureAxisReady through the reinitialization dialog.
        /// </summary>
        public void InitializeStage()
        {
            InitializeZ();
            //preventive measure to avoid collision with XY stage after reinit.
            //Not strictly required, but was requested by potential customer.
            MoveZDirect(SpecialZPositions.FullyRetracted);
            InitializeXYIfRequired();
        }

        public bool IsInitialized(Axes axis)
        {
            return driver.IsAxisInitialized(ToDriverAxis(axis));
        }

        /// <summary>
        /// Passes fromCache to the driver for every axis; the result is true only when all three
        /// report initialized.
        /// </summary>
        public bool AreAxesInitialized(bool fromCache)
        {
            return driver.IsAxisInitialized(ToDriverAxis(Axes.X), fromCache) && driver.IsAxisInitialized(ToDriverAxis(Axes.Y), fromCache) && driver.IsAxisInitialized(ToDriverAxis(Axes.Z), fromCache);
        }

        #endregion

        #region Backlash
        public void EnableBacklashCompensation()
        {
            driver.BacklashCompensation(true);
        }

        public void DisableBacklashCompensation()
        {
            driver.BacklashCompensation(false);
        }
        #endregion

        #region aligner
        public void InitLaserAlignerX()
        {
            driver.FindHardstop(BotDriver.AlignerAxes.X);
        }
        public void InitLaserAlignerY()
        {
            driver.FindHardstop(BotDriver.AlignerAxes.Y);
        }
        public void InitMirrorAligner()
        {
            driver.FindHardstop(BotDriver.AlignerAxes.Mirror);
        }

        public void DisableMirrorAligner()
        {
            driver.SetMirrorCtrlMode(false);
        }

        public void DisableLaserAligner()
        {
            driver.DisableLaserAligner(BotDriver.AlignerAxes.X);
            driver.DisableLaserAligner(BotDriver.AlignerAxes.Y);
        }

        public void SetAlignerXPos(Length target)
        {
            driver.SetAlignerPos(BotDriver.AlignerAxes.X, target);
        }

        public void SetAlignerYPos(Length target)
        {
            driver.SetAlignerPos(BotDriver.AlignerAxes.Y, target);
        }

        public void MirrorAlignerCalibration()
        {
            driver.AlignerCalibration(BotDriver.AlignerAxes.Mirror);
        }

        public void LaserAlignerXCalibration()
        {
            driver.AlignerCalibration(BotDriver.AlignerAxes.X);
        }

        public void LaserAlignerYCalibration()
        {
            driver.AlignerCalibration(BotDriver.AlignerAxes.Y);
        }
        /// <summary>
        /// Both enums are mapped to driver bytes, and unknown values throw before the sweep starts.
        /// </summary>
        public IEnumerable<Tuple<float, float, float>> SweepAlignerMirror(SweepModes sweepMode, SweepAlignment alignmentMode)
        {
            byte mode;
            switch (sweepMode)
            {
                case SweepModes.ClosedLoop:
                    mode = 1;
                    break;
                case SweepModes.OpenLoop:
                    mode = 0;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(sweepMode));
            }

            byte align;
            switch (alignmentMode)
            {
                case SweepAlignment.None:
                    align = 0;
                    break;
                case SweepAlignment.Mode1:
                    align = 1;
                    break;
                case SweepAlignment.Mode2:
                    align = 2;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(alignmentMode));
            }

            return driver.SweepAlignerMirror(mode, align);
        }

        public IEnumerable<Tuple<float, float, float>> SweepAlignerLaser(BotDriver.AlignerAxes axis, double start, double end)
        {
            return driver.SweepAlignerLaser(axis, start, end);
        }

        public void SetMirrorPos(Length target)
        {
            driver.SetAlignerPos(BotDriver.AlignerAxes.Mirror, target);
        }

        public Length GetMirrorPos()
        {
            return driver.GetAlignerPos(AlignerAxes.Mirror);
        }

        public Length GetAlignerXPos()
        {
            return driver.GetAlignerPos(AlignerAxes.X);
        }

        public Length GetAlignerYPos()
        {
            return driver.GetAlignerPos(AlignerAxes.Y);
        }

        public void SetMirrorCtrlMode(bool pidOn)
        {
            driver.SetMirrorCtrlMode(pidOn);
        }

        public string GetRs232Stats()
        {
            return driver.GetIOStats();
        }

        public void RecoverPowerLoss()
        {
            driver.RecoverPowerLoss();
        }

        #endregion

        #region connect/disconnect


        /// <summary>
        /// Must come before every other hardware call, because they use the driver created here.
        /// GoToCenterOfSample is passed so the driver can call back into this instance; that method
        /// uses the worktable stored here, which may be null.
        /// </summary>
        public void Connect(Action<Exception> asynchErrorHandler, bool isLatexCoverPresent, Worktable.Worktable? worktable = null)
        {
            this.asynchErrorHandler = asynchErrorHandler;
            this.worktable = worktable;
            this.IsLatexCoverPresent = isLatexCoverPresent;
            driver = new BotDriver(this.asynchErrorHandler, GoToCenterOfSample);
        }

        public bool IsFirmwareSupported()
        {
            return driver.IsFirmwareCompatible();
        }

        /// <summary>
        /// Runs in this order: idle, the optional network configuration, scripting mode, then the
        /// abort script, which must be the first stored and receive id 1 or this throws. Position
        /// and ADC polling starts only after that.
        /// </summary>
        public void EnterScripting()
        {
            driver.EnterIdle();

            //set network config
            if (networkConfig != null)
                driver.SetNetworkConfig(networkConfig.IP, networkConfig.Netmask, networkConfig.XYZIP);

            driver.EnterScripting();


            uint idAbort = StoreScriptConfig(new List<Tuple<string, string>>() { Tuple.Create(BotScriptingHelper.AbortAction(), "retract") });
            if (idAbort != 1)
            {
                throw new BotException("Unexpected id was assigned to abort script");
            }

            doUpdatePos = true;
            updaterTask = Task.Run(DataUpdaterThread);
        }

        public bool IsInScripting()
        {
            return driver.IsInScripting();
        }

        public string GetAcsVersion()
        {
            return driver.GetAcsVersion();
        }

        public string GetFwVersion()
        {
            return driver.GetFwVersion();
        }
        /// <summary>
        /// Expects three unsigned decimal integers separated by '/', e.g. '1/2/3'; dotted notation
        /// fails uint parsing and throws SerializationException. The value is stored and sent only
        /// at the next EnterScripting.
        /// </summary>
        public void SetNetworkConfig(string addressInfo)
        {
            string[] addrData = addressInfo.Split(new char[] { '/' });

            if (addrData.Length != 3)
                throw new ArgumentException("XYZ adress must be specified as 'ip/netmask/clientIP'");

            uint ip;
            if (!uint.TryParse(addrData[0], out ip))
                throw new SerializationException("Invalid ip value");
            uint netmask;
            if (!uint.TryParse(addrData[1], out netmask))
                throw new SerializationException("Invalid netmask value");
            uint xyzip;
            if (!uint.TryParse(addrData[2], out xyzip))
                throw new SerializationException("Invalid netmask value");

            networkConfig = new NetworkConfigData(ip, netmask, xyzip);
        }


        /// <summary>
        /// Enters scripting, reads the Z range for ZRange and the spectroscopy builder, creates the
        /// root 'stage' coordinate system, and then builds the XY range, which is expressed in that
        /// system and so must come after it. Any failure closes the driver and rethrows.
        /// </summary>
        public void Initialize()
        {
            if (driver == null)
                throw new BotException("Driver not connected");


            try
            {
                EnterScripting();

                var rZ = driver.GetAxisRange(StageAxes.Z);
                ZRange = new Range<Length>(Length.FromMillimeter(rZ.Item1), Length.FromMillimeter(rZ.Item2));

                SpectroscopyBuilder = new BotSpecItems(new Range<Length>(Length.FromMillimeter(rZ.Item1), Length.FromMillimeter(rZ.Item2)), ToAbsVDeflection);

                CoordinateSystem = CoordinateSystem.CreateRoot("stage");

                LoadXYRanges();
            }
            catch
            {
                driver.Close();
                throw;
            }
        }

        private void LoadXYRanges()
        {
            var rX = driver.GetAxisRange(StageAxes.X);
            var rY = driver.GetAxisRange(StageAxes.Y);

            var min = new Pos2D(Length.FromMillimeter(rX.Item1), Length.FromMillimeter(rY.Item1), CoordinateSystem);
            var max = new Pos2D(Length.FromMillimeter(rX.Item2), Length.FromMillimeter(rY.Item2), CoordinateSystem);

            XYRangeValue = new PosRange2D(min, max);
        }

        /// <summary>
        /// Target of the illumination SynchRequired event bound in BindSettings, and of
        /// ConfigureDriver.
        /// </summary>
        private void SetIllumination(Percentage newIllumination)
        {
            driver.SetIllumination(newIllumination);
        }

        /// <summary>
        /// The driver's values are micrometers. center is always assigned, but the result is true
        /// only when both values lie strictly between 0 and 1000 µm, so (500, 20) passes and (0,
        /// 500) does not.
        /// </summary>
        public bool TryReadLaserCenterPos(out Tuple<Length, Length> center)
        {
            Tuple<float, float> lbCenter = driver.ReadLaserCenterPos();
            center = Tuple.Create(Length.FromMicrometer(lbCenter.Item1), Length.FromMicrometer(lbCenter.Item2));

            return lbCenter.Item1 > 0 && lbCenter.Item1 < 1000 && lbCenter.Item2 > 0 && lbCenter.Item2 < 1000;
        }


        /// <summary>
        /// Uses only the first element of the driver's tuple.
        /// </summary>
        public bool IsProbePresent()
        {
            return driver.IsProbePresent().Item1;
        }

        public void DropProbe()
        {
            driver.ReleaseProbe();
        }
        #endregion

        /// <summary>
        /// DONT CALL manually
        /// </summary>
        public void EnterRawSampling()
        {
            // Stops the polling loop first, waiting at most 1 s for it, then switches the driver
            // from idle into raw sampling.
            doUpdatePos = false;

            if (updaterTask != null)
            {
                updaterTask.Wait(1000);
                updaterTask.Dispose();
            }

            driver.EnterIdle();
            driver.EnterRawSampling();


            //Issue with xyz TCP port - "================================================================================" needs some timeto be returned anyway
            Thread.Sleep(1000);
        }

        public struct RawSamplingInfo
        {
            public double SamplingRate;
            public double[] Data;
        }

        public RawSamplingInfo GetRawBlock()
        {
            //these may be called quiet often to avoid UDP message loss => misalignment of UDP data
            driver.BeginRawSampling();
            // After the begin and end calls, the block is fetched and each sample is converted to
            // double.
            driver.EndRawSampling();

            var t = driver.GetRawBlock();

            return new RawSamplingInfo { SamplingRate = t.Item1, Data = t.Item2.Select(x => (double)x).ToArray() };
        }

        /// <summary>
        /// The default-speed overloads use ZDefaultSpeed in millimeters.
        /// </summary>
        public void MoveZ(Length l, CancellationToken? ct = null)
        {
            MoveZ(l, Velocity.FromDistance(Length.FromMillimeter(ZDefaultSpeed)), ct);
        }

        public void MoveZDirectly(Length l, CancellationToken? ct = null)
        {
            MoveZDirectly(l, Velocity.FromDistance(Length.FromMillimeter(ZDefaultSpeed)), ct);
        }

        /// <summary>
        /// Both gripper calls block: opening waits 1 s, and closing waits CloseGripperDuration (5
        /// s) after the non-blocking BeginCloseGripper.
        /// </summary>
        public void OpenGripper()
        {
            driver.GripperControl(true);
            Thread.Sleep(1000);
        }

        public void CloseGripper()
        {
            BeginCloseGripper();
            Thread.Sleep((int)CloseGripperDuration.ToMilliseconds());
        }

        public Time CloseGripperDuration => Time.FromSeconds(5);

        public void BeginCloseGripper()
        {
            driver.GripperControl(false);
        }

        /// <summary>
        /// Plain Z move without the driver's special handling. A cancellation before the start
        /// throws; a cancellation during the move stops Z and is only logged, so the method returns
        /// normally.
        /// </summary>
        public void MoveZDirectly(Length l, Velocity speed, CancellationToken? ct = null)
        {
            EnsureAxisReady(false);
            if (ct != null) ct.Value.ThrowIfCancellationRequested();

            driver.BeginSetPosition(StageAxes.Z, l.ToMillimeter(), speed.Distance.ToMillimeter());
            using CancellationTokenRegistration? zreg = ct?.Register(StopMoveZ);
            try
            {
                WaitForMove(StageAxes.Z);
                if (ct != null) ct.Value.ThrowIfCancellationRequested();

            }
            catch (OperationCanceledException ex)
            {
                logger.Warn("The operation was cancelled:" + ex.Message);
            }
        }

        /// <summary>
        /// Passed to BeginSetPositionZSpecial as its wait step; it logs a cancellation and swallows
        /// it.
        /// </summary>
        private void WaitAndOrAbortZMovement(CancellationToken? ct = null)
        {
            try
            {
                WaitForMove(StageAxes.Z);
                if (ct != null) ct.Value.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException ex)
            {
                logger.Warn("The operation was cancelled:" + ex.Message);
            }
        }

        /// <summary>
        /// Captures the position before the move and lets the driver run its special Z move; when
        /// the driver returns true, the stage goes back to the captured XY. Cancellation stops Z,
        /// and XY too when the cover is present. Once the move has started, a cancellation is
        /// logged rather than thrown.
        /// </summary>
        public void MoveZ(Length l, Velocity speed, CancellationToken? ct = null)
        {
            EnsureAxisReady(false);

            var posBuffer = GetCurrentStagePos();

            if (ct != null) ct.Value.ThrowIfCancellationRequested();


            bool success;
            using (CancellationTokenRegistration? zreg = ct?.Register(() =>
            {
                if (IsLatexCoverPresent) {
                    StopMoveXY();
                }
                StopMoveZ();
            }))
            {
                success = driver.BeginSetPositionZSpecial(l.ToMillimeter(), speed.Distance.ToMillimeter(), posBuffer, WaitAndOrAbortZMovement, ct);
            }

            if (success)
            {
                var currxyPos = posBuffer.ToXY();
                //Make sure we only attempt an XY move if a movement actually took place.
                using CancellationTokenRegistration? xreg = ct?.Register(StopMoveXY);

                try
                {
                    MoveXY(currxyPos, ct);
                }
                catch (OperationCanceledException ex)
                {
                    logger.Warn("The operation was cancelled:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same pattern as MoveZ, with a computed target: FullyRetracted uses the driver's Z
        /// maximum, and TravelHeight uses the plate holder level plus the worktable's maximum
        /// travel height.
        /// </summary>
        public void MoveZ(SpecialZPositions p, CancellationToken? ct = null)
        {
            bool success = false;
            if (ct != null) ct.Value.ThrowIfCancellationRequested();

            Pos3D posBuffer;
            using (CancellationTokenRegistration? zReg = ct?.Register(() =>
            {
                if (IsLatexCoverPresent)
                {
                    StopMoveXY();
                }
                StopMoveZ();
            }))
            {
                posBuffer = GetCurrentStagePos();
                switch (p)
                {
                    case SpecialZPositions.FullyRetracted:
                        //Make sure we don't try to break the axis by exceeding the upper range.
                        var zRange = driver.GetAxisRange(StageAxes.Z);
                        success = driver.BeginSetPositionZSpecial(zRange.Item2, ZDefaultSpeed, posBuffer, WaitAndOrAbortZMovement, ct);
                        break;
                    case SpecialZPositions.TravelHeight:
                        Length travelPos = 
                            worktable.PlateHolderLevel + worktable.MaxTravelHeight;
                        success = driver.BeginSetPositionZSpecial(travelPos.ToMillimeter(), ZDefaultSpeed, posBuffer, WaitAndOrAbortZMovement, ct);
                        break;
                    default:
                        throw new Exception("The special position is not defined ");
                }
            }
            if (success)
            {
                var currxyPos = posBuffer.ToXY();

                using CancellationTokenRegistration? xReg = ct?.Register(StopMoveXY);

                try
                {
                    MoveXY(currxyPos, ct);
                }
                catch (OperationCanceledException ex)
                {
                    logger.Warn("The operation was cancelled:" + ex.Message);
                }

            }

        }

        /// <summary>
        /// Only FullyRetracted moves, sending Z straight to the driver's upper limit. Unlike the
        /// other Z moves, a cancellation during the wait is rethrown. Other positions return
        /// without moving.
        /// </summary>
        public void MoveZDirect(SpecialZPositions p, CancellationToken? ct = null)
        {
            switch (p)
            {
                case SpecialZPositions.FullyRetracted:
                    //Make sure we don't try to break the axis by exceeding the upper range.
                    var zRange = driver.GetAxisRange(StageAxes.Z);

                    //Remark: SpecialZPositions. does not state that a reaction needs to be awaited...
                    //Previous implementation would step out early, so we do the same
                    if (ct != null) ct.Value.ThrowIfCancellationRequested();
                    driver.BeginSetPosition(StageAxes.Z, zRange.Item2, ZDefaultSpeed);
                    using (CancellationTokenRegistration? reg = ct?.Register(StopMoveZ))
                    {
                        WaitForMove(StageAxes.Z);
                        if (ct == null) return;
                        ct.Value.ThrowIfCancellationRequested();
                    }
                    break;
                default:
                    return;
            }
        }

        #region Private methods

        private StageAxes ToDriverAxis(Axes axis)
        {
            switch (axis)
            {
                case Axes.X:
                    return StageAxes.X;
                case Axes.Y:
                    return StageAxes.Y;
                case Axes.Z:
                    return StageAxes.Z;
                default:
                    throw new ArgumentException("Unsupported axis " + axis.ToString());
            }
        }


        /// <summary>
        /// Returns at once when all three axes report initialized. Otherwise it logs the driver
        /// queue and hands InitializeStage to the dialog helper; if that reports failure, a
        /// BotException names each axis as ok or disabled, based on the readings taken before the
        /// dialog.
        /// </summary>
        private void EnsureAxisReady(bool fromCache = false)
        {
            bool xReady = driver.IsAxisInitialized(StageAxes.X, fromCache);
            bool yReady = driver.IsAxisInitialized(StageAxes.Y, fromCache);
            bool zReady = driver.IsAxisInitialized(StageAxes.Z, fromCache);

            if (xReady && yReady && zReady)
                return;
            driver.LogEnqueuedItems();

            Func<bool, string> ToText = (bool axisOk) => axisOk ? "ok" : "disabled";

            if (!CustomMessageBox.ShowDialogUntilStageIsReinitialized(() => InitializeStage()))
            {
                //Do not reattempt here as initialize might throw bot exceptions that should be handled externally
                //(i.e when used within a script) fallback exception
                throw new BotException($"Axis not operational (x:{ToText(xReady)}, y:{ToText(yReady)}, z:{ToText(zReady)})");
            }           
        }


        /// <summary>
        /// Each pass reads the position and then the ADC values, publishes both to the event, the
        /// streams and the Latest properties, then sleeps XYZPosReadDelay. Any read error goes to
        /// asynchErrorHandler and ends the loop; only a new EnterScripting starts it again. Both
        /// readings are published together, so a failed ADC read also drops that pass's position.
        /// </summary>
        private void DataUpdaterThread()
        {
            Pos3D p;
            while (doUpdatePos)
            {

                try
                {
                    p = GetCurrentStagePos();                    
                }
                catch (Exception ex)
                {
                    asynchErrorHandler!(ex);
                    break;
                }

                int adc0 = 0, adc1 = 0;
                try
                {
                    driver.GetADCValues(out adc0, out adc1);
                }
                catch (Exception ex)
                {
                    asynchErrorHandler!(ex);
                    break;
                }

                PositionReadout?.Invoke(p.X, p.Y);
                XYZPos.AddData(p);
                LatestXYZPos = p;

                var adcVal = new ADCValues(adc0, adc1);
                LatestADCValues = adcVal;
                DeflectionStream.AddData(adcVal);

                Thread.Sleep(XYZPosReadDelay);
            }
        }

        /// <summary>
        /// Raised from the polling task with the X and Y of each reading.
        /// </summary>
        public event Action<Length, Length>? PositionReadout;
        

        public string ReadEEPROM()
        {
            return driver.ReadEEPROM();
        }


        public string ReadHeadEEPROM()
        {
            return driver.ReadHeadEEPROM();
        }

        public string ReadSquiggleFirmwareVersion()
        {
            return driver.ReadSquiggleFirmwareVersion();
        }

        public string ReadPowerConsumption()
        {
            return driver.ReadPowerConsumption();
        }

        public string ReadHumidityAndTemperature()
        {
            return driver.ReadHumidityAndTemperature();
        }

        public HumidityAndTemperatureModel ReadHumidityAndTemperatureAsFloats()
        {
            var tuple = driver.ReadHumidityAndTemperatureAsFloats();
            return new HumidityAndTemperatureModel(tuple.Item1, tuple.Item2);
        }
        #endregion


        /// <summary>
        /// Reads one BotSettingsV1 block and merges it into ActiveConfiguration. Lengths, offsets
        /// and the flow threshold are copied only when non-zero, and DisableYAxisOnExchange only
        /// when present, so zero or missing values keep the current settings. A connected driver is
        /// needed, because illumination is sent to it and a bottom camera offset reloads the XY
        /// range.
        /// </summary>
        public void ConfigureDriver(XmlNode node, Action<string> errorReporter)
        {
            var nodeReader = new XmlNodeReader(node);
            // Advances onto the block's root element before the serializer reads it.
            if (nodeReader.Read() == false)
            {
                throw new SerializationException($"Could not advance reader in node '{node.Name}'");
            }
            XmlSerializer serializer = new XmlSerializer(typeof(BotSettingsV1));
            BotSettingsV1 readSettings = (BotSettingsV1)serializer.Deserialize(nodeReader);
            BotSettingsV1 currentSettings = (BotSettingsV1)ActiveConfiguration;
            
            if (readSettings.PlateHolderLevel.ToMeter() != 0)
                currentSettings.PlateHolderLevel = readSettings.PlateHolderLevel;

            if (readSettings.TopCameraOffset.LengthSquared.CompareTo(Length.Zero) != 0)
                currentSettings.TopCameraOffset = readSettings.TopCameraOffset;

            if (readSettings.BottomCameraOffset.LengthSquared.CompareTo(Length.Zero) != 0)
            {
                currentSettings.BottomCameraOffset = readSettings.BottomCameraOffset;

                //If the camera offset is changed, the dynamic extent of the coordinate system changes as well
                LoadXYRanges();
            }


            if (readSettings.ProbeOffset.LengthSquared.CompareTo(Length.Zero) != 0)
                currentSettings.ProbeOffset = readSettings.ProbeOffset;

            if (readSettings.SubstrateCoordinateOffset.LengthSquared.CompareTo(Length.Zero) != 0)
                currentSettings.SubstrateCoordinateOffset = readSettings.SubstrateCoordinateOffset;

            // Illumination is applied to the settings and pushed to the hardware at once.
            if (readSettings.Illumination != null)
            {
                currentSettings.Illumination.QuantifiedValue = readSettings.Illumination.QuantifiedValue;

                SetIllumination(readSettings.Illumination.QuantifiedValue);
            }

            if (readSettings.FlowThreshold.ToPascal() != 0)
                currentSettings.FlowThreshold = readSettings.FlowThreshold;

            if (readSettings.DisableYAxisOnExchange!= null)
                currentSettings.DisableYAxisOnExchange=readSettings.DisableYAxisOnExchange;
        }
        public void LoadCurrentSettings() { }

        /// <summary>
        /// Must run before any approach that relies on the default setpoint, since DefaultSetpoint
        /// is created only here. After this, every SynchRequired raised by the illumination value
        /// is forwarded to the driver.
        /// </summary>
        public void BindSettings()
        {
            //IBOT does not auto-subscribe to settings changes
            BotSettingsV1 currentSettings = (BotSettingsV1)ActiveConfiguration;

            currentSettings.DefaultSetpoint = new QuantifiedValueDeflection(BotSettingsV1.ApproachSetpointTitle, DefaultSetpoint);

            currentSettings.Illumination!.SynchRequired += SetIllumination;
          
        }

        #region device capture

        /// <summary>
        /// Hands outputAction to the driver; CloseDeviceStreamCapture is the matching call.
        /// </summary>
        public void BeginDeviceCapture(Action<double, double, int> outputAction)
        {
            driver.SetDeviceOutput(outputAction);
        }

        public void CloseDeviceStreamCapture()
        {
            driver.CloseDeviceOutput();
        }

        #region BoC

        /// <summary>
        /// The methods in this region forward straight to the driver, without locking or checking
        /// axis state.
        /// </summary>
        public void LaserOn()
        {
            driver.LaserOn();
        }

        public void LaserOff()
        {
            driver.LaserOff();
        }

        public void SetThresholdHi(float thresholdHi)
        {
            driver.SetThresholdHi(thresholdHi);
        }

        public void SetThresholdLo(float thresholdLo)
        {
            driver.SetThresholdLo(thresholdLo);
        }

        public void SetAdvancedThreshold(float advancedThreshold)
        {
            driver.SetAdvancedThreshold(advancedThreshold);
        }

        public void SetDetectionWindowStandard(byte defaultWindow)
        {
            driver.SetDetectionWindowStandard(defaultWindow);
        }

        public void SetDetectionWindowStandardIdle(byte defaultWindow)
        {
            driver.SetDetectionWindowStandardIdle(defaultWindow);
        }

        public void SetAfterZMotionDetectionWindow(byte waitAfterZMotionWindow)
        {
            driver.SetAfterZMotionDetectionWindow(waitAfterZMotionWindow);
        }

        public float GetThresholdHi()
        {
            return driver.GetThresholdHi();
        }

        public float GetThresholdLo()
        {
            return driver.GetThresholdLo();
        }

        public float GetAdvancedThreshold()
        {
            return driver.GetAdvancedThreshold();
        }

        public byte GetDetectionWindowStandard()
        {
            return driver.GetDetectionWindowStandard();
        }

        public byte GetDetectionWindowStandardIdle()
        {
            return driver.GetDetectionWindowStandardIdle();
        }

        public byte GetAfterZMotionDetectionWindow()
        {
            return driver.GetAfterZMotionDetectionWindow();
        }


        public void AcsBeginPoPSetup()
        {
            driver.AcsBeginPoPSetup();
        }

        public void AcsEndPoPSetup()
        {
            driver.AcsEndPoPSetup();
        }

        public void AcsAddPoPWaypoint(double xPos, double yPos, double zPos)
        {
            driver.AcsAddPoPWaypoint(xPos, yPos, zPos);
        }

        public void SetBuffer5Mode(Buffer5Mode buffer5Mode)
        {
            driver.SetBuffer5Mode(buffer5Mode);
        }

        public void SetAdvancedMinThreshold(float advancedMinThreshold)
        {
            driver.SetAdvancedMinThreshold(advancedMinThreshold);
        }

        public float GetAdvancedMinThreshold()
        {
            return driver.GetAdvancedMinThreshold();
        }

        public void SetAdvancedMaxThreshold(float advancedMaxThreshold)
        {
            driver.SetAdvancedMaxThreshold(advancedMaxThreshold);
        }

        public float GetAdvancedMaxThreshold()
        {
            return driver.GetAdvancedMaxThreshold();
        }

        public void SetAdvancedTriggerEstimate(ushort advancedTriggerEstimate)
        {
            driver.SetAdvancedTriggerEstimate(advancedTriggerEstimate);
        }

        public float GetAdvancedTriggerEstimate()
        {
            return driver.GetAdvancedTriggerEstimate();
        }
        #endregion

        #region BoT Printing Chamber Temperature Sensor

        public void PrintingChamberTemperatureSensorInit()
        {
            driver.PrintingChamberTemperatureSensorInit();
        }

        public byte GetPrintingChamberTemperatureSensorVersion()
        {
            return driver.GetPrintingChamberTemperatureSensorVersion();
        }

        public float GetPrintingChamberTemperatureSensorRead()
        {
            return driver.GetPrintingChamberTemperatureSensorRead();
        }
        #endregion

        #endregion

        /// <summary>
        /// Stops the polling loop and waits for it with no timeout, then closes and disposes the
        /// driver. Clearing driver makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (driver != null)
            {
                doUpdatePos = false;
                if (updaterTask != null)
                {
                    updaterTask.Wait();
                    updaterTask.Dispose();
                    updaterTask = null;
                }

                driver.Close();
                driver.Dispose();
                driver = null!;
            }
        }
    }
}
