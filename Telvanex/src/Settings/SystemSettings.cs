/*
 * Holds machine-wide options: export paths, auto export and retract flags, help-line visibility,
 * user pressures, the tip breathing count, the serial, the database URL and two lens currents. It
 * converts them to and from XML. WriteXml with a DriverSettingsType writes them in two blocks that
 * share the SystemSettings root, a System block and a Global block. ReadXml accepts the elements
 * of both blocks in one loop. Deserialize runs XmlSerializer, which calls ReadXml on a new
 * instance, and then copies that instance into another new one with InitializeFrom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Settings 
{
    /// <summary>    
    /// Datenklasse zum Halten diverser Systemeinstellungen, die im globalen 
    /// Settings-File gespeichert werden.
    /// </summary>    
    public class SystemSettings : IDriverSettings, IXmlSerializable, INotifyPropertyChanged, IDisposable
    {

        #region Constants

        /// <summary>
        /// Three constants double as PropertyChanged names. AutoExport and AutoRetract hold the
        /// same text as the DataManagerAutoExport and AutoRetractOnExit property names, and
        /// BaseExportDirectoryTag matches its property name in the same way.
        /// </summary>
        private const string RootTag = "SystemSettings";
        private const string BaseExportDirectoryTag = "BaseExportDirectory";
        private const string AutoExport = "DataManagerAutoExport";
        private const string AutoRetract = "AutoRetractOnExit";
        /// <summary>
        /// The serial is stored under the element name CERES, not under its property name.
        /// </summary>
        private const string CERESSerialNumberTag = "CERES";
        private const string ShowRangeLines = "ShowRangeLines";
        private const string UserPressuresElement = "UserPressures";
        private const string PressureElement = "Pressure";
        private const string ExecutedTipBreathingCyclesElement = "ExecutedTipBreathingCycles";
        private const string WritingToPDBFlagTag = "WritingToPDBFlag";
        private const string PDBServerURLTag = "PDBServerURL";
        private const string DefaultLensCurrentMilliamp1Tag = "DefaultLensCurrentMilliamp1";
        private const string DefaultLensCurrentMilliamp2Tag = "DefaultLensCurrentMilliamp2";

        #endregion



        #region Public

        internal enum RangeLinesVisibilities
        {
            Never,
            DuringSelection,
            DuringGripping,
            Always
        };


        /// <summary>
        /// Serial number of CERES.
        /// </summary>
        public string CERESSerialNumber { get; set; } = "";

        /// <summary>
        /// Url this software should use for the production database
        /// </summary>
        public string PDBServerURL { get; set; } = "https://pdb-dev.example/";

        /// <summary>
        /// Number of already executed tip breathing cycles
        /// </summary>
        /// <remarks>
        /// As this parameter should surive a restart, it is stored like any other system wide setting.
        /// </remarks>
        public uint ExecutedTipBreathingCycles;

        #endregion



        #region Settings

        /// <summary>
        /// Raised only by the setters of BaseExportDirectory, DataManagerAutoExport and
        /// AutoRetractOnExit. All other properties change without notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These defaults stay in effect when a file lacks an element. The export root is a Telvanex
        /// folder under the user's Documents, and help lines show during selection.
        /// </summary>
        public SystemSettings() {
            this.BaseExportDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Telvanex");
            rangeLineVisibility = new QuantifiedEnumNames<RangeLinesVisibilities>("Show Help Lines", RangeLinesVisibilities.DuringSelection);
            // ReadXml appends to this list, so on a new instance the pressures read from XML are
            // numbered from User 1.
            UserPressures = new List<QuantifiedValuePressure>();
        }

        private string baseExportDirectory;
        /// <summary>
        /// Gets or sets the base path of all export directories
        /// </summary>
        public string BaseExportDirectory {
            get => baseExportDirectory;
            set {
                // The value is stored without checks. A null base later reaches Path.Combine in
                // the export directory properties, which throws ArgumentNullException.
                baseExportDirectory = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(BaseExportDirectoryTag));
            }
        }

        /// <summary>
        /// This path and the two below are recomputed on each read, so changing BaseExportDirectory
        /// moves all three folders. For example, a base of D:\Export gives D:\Export\Print Data.
        /// </summary>
        public string PrintDataExportDirectory => Path.Combine(BaseExportDirectory, "Print Data");

        public string SensitivityMeasurementDataExportDirectory => Path.Combine(BaseExportDirectory, "Sensitivity Measurement Data");

        public string SubstrateMapsExportDirectory => Path.Combine(BaseExportDirectory, "Substrate Maps");

        private bool autoExport;

        /// <summary>
        /// True if data stored in DataManager is automatically exported to the default directory whenever it shall disappear,
        /// false if it should be lost when closing DataManager or shut down entirely.
        /// </summary>
        public bool DataManagerAutoExport {
            get => this.autoExport;
            set {
                autoExport = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(AutoExport));
            }
        }

        private bool autoRetract;

        /// <summary>
        /// True if DTP should automatically retract the tip on normal exit, false if not.
        /// </summary>
        public bool AutoRetractOnExit {
            get => autoRetract;
            set {
                autoRetract = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(AutoRetract));
            }
        }

        /// <summary>
        /// InitializeFrom, WriteXml and ReadXml reach its selected value through a cast to
        /// QuantifiedSelection&lt;string&gt;. That cast throws InvalidCastException if the runtime
        /// type is not one.
        /// </summary>
        internal QuantifiedEnumNames<RangeLinesVisibilities> rangeLineVisibility;

        /// <summary>
        /// The private setter is used only by InitializeFrom, which assigns the other instance's
        /// list object itself, so both instances then share one list.
        /// </summary>
        public IList<QuantifiedValuePressure> UserPressures { get; private set; }

        /// <summary>
        /// Returns a new empty array on each read, so this class exposes no entries through List.
        /// </summary>
        public IEnumerable<QuantifiedValue> List {
            get {
                return new QuantifiedValue[] {
                };
            }
        }

        /// <summary>
        /// The help-line setting is the only entry exposed through ViewList.
        /// </summary>
        public IEnumerable<QuantifiedValue> ViewList {
            get {
                return new QuantifiedValue[] {
                    rangeLineVisibility
                };
            }
        }

        /// <summary>
        /// Always false; nothing in this class tracks changes to global values.
        /// </summary>
        public bool GlobalConfigChanged { get { return false; } }

        /// <summary>
        /// If true, exaCAPA will write the production database file instead of directly adding to the online database.
        /// Used in offline mode or for testing purposes.
        /// </summary>
        public bool WritingToPDBFlag { get; set; }

        /// <summary>
        /// Current default lens current in mA
        /// </summary>
        public double DefaultLensCurrentMilliamp1 { get; set; }
        /// <summary>
        /// The second lens current. Both lens currents are written only in the Global block.
        /// </summary>
        public double DefaultLensCurrentMilliamp2 { get; set; }

        /// <summary>
        /// Copies all field values from <paramref name="other"/> into this instance.
        /// </summary>
        public void InitializeFrom(SystemSettings other) {
            // These setters raise PropertyChanged three times, once each for BaseExportDirectory,
            // DataManagerAutoExport and AutoRetractOnExit, even when a value is unchanged.
            BaseExportDirectory = other.BaseExportDirectory;
            DataManagerAutoExport = other.DataManagerAutoExport;
            AutoRetractOnExit = other.AutoRetractOnExit;
            ((QuantifiedSelection<string>)rangeLineVisibility).SelectedValue = ((QuantifiedSelection<string>)other.rangeLineVisibility).SelectedValue;
            UserPressures = other.UserPressures;
            ExecutedTipBreathingCycles = other.ExecutedTipBreathingCycles;
            CERESSerialNumber = other.CERESSerialNumber;
            PDBServerURL = other.PDBServerURL;
            WritingToPDBFlag = other.WritingToPDBFlag;
            DefaultLensCurrentMilliamp1 = other.DefaultLensCurrentMilliamp1;
            DefaultLensCurrentMilliamp2 = other.DefaultLensCurrentMilliamp2;
        }

        /// <summary>
        /// System writes the user-facing options, and Global writes the counter, serial, database
        /// settings and lens currents. Any other DriverSettingsType value writes nothing.
        /// </summary>
        public void WriteXml(XmlWriter writer, DriverSettingsType type) {
            switch (type) {
                case DriverSettingsType.System:
                    writer.WriteStartElement(SystemSettings.RootTag);
                    // BaseExportDirectory
                    writer.WriteStartElement(BaseExportDirectoryTag);
                    writer.WriteValue(BaseExportDirectory);
                    writer.WriteEndElement();

                    // AutoExport
                    writer.WriteStartElement(AutoExport);
                    writer.WriteValue(DataManagerAutoExport);
                    writer.WriteEndElement();

                    // AutoRetract
                    writer.WriteStartElement(AutoRetract);
                    writer.WriteValue(AutoRetractOnExit);
                    writer.WriteEndElement();

                    // ShowRangeLines
                    writer.WriteStartElement(SystemSettings.ShowRangeLines);
                    // The help-line choice is stored as the selection's string value, and ReadXml
                    // assigns that string back unchanged.
                    writer.WriteValue(((QuantifiedSelection<string>)rangeLineVisibility).SelectedValue);
                    writer.WriteEndElement();

                    // UserPressures
                    writer.WriteStartElement(SystemSettings.UserPressuresElement);
                    // Each pressure is written as a bare millibar number without its name. ReadXml
                    // rebuilds the names in order.
                    for (int i = 0; i < UserPressures.Count; i++) {
                        writer.WriteElementString(SystemSettings.PressureElement, UserPressures[i].QuantifiedValue.ToMillibar().ToString());
                    }
                    // WriteFullEndElement keeps an explicit end tag even when there are no
                    // pressures. This gives ReadXml the UserPressures end element that its inner
                    // loop waits for.
                    writer.WriteFullEndElement();

                    // End of SystemSettings
                    writer.WriteEndElement();
                    break;

                case DriverSettingsType.Global:
                    writer.WriteStartElement(SystemSettings.RootTag);

                    writer.WriteStartElement(SystemSettings.ExecutedTipBreathingCyclesElement);
                    // WriteValue on a uint writes plain digits, which UInt32.Parse reads back in
                    // ReadXml.
                    writer.WriteValue(ExecutedTipBreathingCycles);
                    writer.WriteEndElement();

                    writer.WriteElementString(SystemSettings.CERESSerialNumberTag, CERESSerialNumber);

                    writer.WriteStartElement(SystemSettings.PDBServerURLTag);
                    writer.WriteValue(PDBServerURL);
                    writer.WriteEndElement();

                    // bool.ToString writes True or False. bool.Parse reads either case, so it also
                    // accepts the lowercase values that WriteValue produces for the flags in the
                    // System block.
                    writer.WriteElementString(WritingToPDBFlagTag, WritingToPDBFlag.ToString());

                    // double.ToString uses the current culture, and ReadXml parses these values
                    // with double.Parse under the current culture as well.
                    writer.WriteElementString(DefaultLensCurrentMilliamp1Tag, DefaultLensCurrentMilliamp1.ToString());
                    writer.WriteElementString(DefaultLensCurrentMilliamp2Tag, DefaultLensCurrentMilliamp2.ToString());

                    writer.WriteEndElement();
                    break;
            }
        }

        /// <summary>
        /// Returning null is the IXmlSerializable convention, and this class describes no schema.
        /// </summary>
        public XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// The reader must start on the SystemSettings start tag. Each value element must hold
        /// exactly one text node: the first EnforceRead moves onto the text, and the second moves
        /// onto the end tag that ReadEndElement consumes. The serial (CERES) is read as element
        /// content, so it may also be empty.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            // Throws SerializationException unless the reader is on a SystemSettings element. For
            // an empty root it leaves the reader on the root, and the default case handles that.
            ConsumeHeader(reader);
            do {
                // Dispatch is by the current node's name only, so one loop reads elements of both
                // the System and Global blocks in any order.
                switch (reader.Name) {
                    case BaseExportDirectoryTag:
                        reader.EnforceRead();
                        BaseExportDirectory = reader.Value;
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case AutoExport:
                        reader.EnforceRead();
                        // bool.Parse throws FormatException on anything but true or false (any
                        // case, with surrounding whitespace allowed), and nothing in this method
                        // catches it.
                        DataManagerAutoExport = bool.Parse(reader.Value);
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case AutoRetract:
                        reader.EnforceRead();
                        AutoRetractOnExit = bool.Parse(reader.Value);
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case CERESSerialNumberTag:
                        // An empty serial is written as <CERES />, which has no text node.
                        CERESSerialNumber = reader.ReadElementContentAsString();
                        break;

                    case PDBServerURLTag:
                        reader.EnforceRead();
                        PDBServerURL = reader.Value;
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case DefaultLensCurrentMilliamp1Tag:
                        reader.EnforceRead();
                        DefaultLensCurrentMilliamp1 = double.Parse(reader.Value);
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case DefaultLensCurrentMilliamp2Tag:
                        reader.EnforceRead();
                        DefaultLensCurrentMilliamp2 = double.Parse(reader.Value);
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case WritingToPDBFlagTag:
                        reader.EnforceRead();
                        WritingToPDBFlag = bool.Parse(reader.Value);
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case SystemSettings.ShowRangeLines:
                        reader.EnforceRead();
                        ((QuantifiedSelection<string>)rangeLineVisibility).SelectedValue = reader.Value;
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    case UserPressuresElement:
                        // After stepping past the UserPressures start tag, the loop walks the
                        // nodes until it meets a node named UserPressures again, which is the end
                        // tag from WriteFullEndElement.
                        reader.EnforceRead();
                        while (reader.Name != UserPressuresElement) {
                            if (reader.Name == PressureElement) {
                                reader.EnforceRead();
                                if (double.TryParse(reader.Value, out double pressure)) {
                                    // Names are numbered from the list's current size. Values 800
                                    // and 950, read in that order, become User 1 at 800 mbar and
                                    // User 2 at 950 mbar, and on a list that already holds entries
                                    // the numbering continues.
                                    UserPressures.Add(new QuantifiedValuePressure($"User {UserPressures.Count + 1}", Pressure.FromMillibar(pressure)));
                                } else {
                                    // A pressure that is not numeric aborts the whole read with
                                    // SerializationException.
                                    throw new SerializationException("Could not parse pressure '" + reader.Value + "'");
                                }
                                reader.EnforceRead();
                            }
                            // Steps past the node the branch above leaves behind, such as the
                            // Pressure end tag or any other node between pressures.
                            reader.EnforceRead();
                        }
                        reader.ReadEndElement();
                        break;

                    case ExecutedTipBreathingCyclesElement:
                        reader.EnforceRead();
                        // UInt32.Parse throws on negative numbers, on values above 4294967295 and
                        // on text that is not a number.
                        ExecutedTipBreathingCycles = UInt32.Parse(reader.Value);
                        reader.EnforceRead();
                        reader.ReadEndElement();
                        break;

                    default:
                        // An unknown child is skipped; on the root (an empty root) nothing is left.
                        if (reader.Name == RootTag) {
                            break;
                        }
                        // Skip passes over an unrecognized element together with all of its
                        // children in one step.
                        if (reader.NodeType == XmlNodeType.Element) {
                            reader.Skip();
                        } else {
                            // Any other node is consumed by ReadEndElement, which throws
                            // XmlException if it is not an end tag.
                            reader.ReadEndElement();
                        }
                        break;
                }
            } while (reader.Name != RootTag && reader.NodeType != XmlNodeType.EndElement);
        }

        public void WriteXml(XmlWriter writer) {

        }

        /// <summary>
        /// Leaves the reader on the first node after the start tag, or on the root itself when the
        /// root is empty.
        /// </summary>
        void ConsumeHeader(XmlReader reader) {
            if (reader.Name != SystemSettings.RootTag) {
                throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of SystemSettings");
            } else if (reader.IsEmptyElement) {
                return;
            } else {
                reader.EnforceRead("Could not consume start tag of settings block");
            }
        }
        #endregion



        /// <summary>
        /// Builds a SystemSettings from an XML node that holds a SystemSettings element.
        /// </summary>
        public static SystemSettings Deserialize(XmlNode node) {
            if (node == null)
                throw new ArgumentNullException("node");

            // XmlNodeReader starts before the node, so this first read places it on the
            // SystemSettings element that ConsumeHeader expects.
            using (var nodeReader = new XmlNodeReader(node)) {
                nodeReader.EnforceRead();

                // For an IXmlSerializable type, XmlSerializer creates an instance with the public
                // parameterless constructor and calls its ReadXml. The constructor defaults
                // therefore remain for any element the node lacks.
                var xser = new XmlSerializer(typeof(SystemSettings));
                SystemSettings result = new SystemSettings();
                // The deserialized instance is copied into result and then disposed by the using
                // block. Because Dispose does nothing, result still holds the same UserPressures
                // list.
                using (var deser = (SystemSettings)xser.Deserialize(nodeReader))
                    result.InitializeFrom(deser);

                return result;
            }
        }

        /// <summary>
        /// Releases nothing, which is why Deserialize can dispose the read instance right after
        /// copying it.
        /// </summary>
        public void Dispose() { }
    }
}
