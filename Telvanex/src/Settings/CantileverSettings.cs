/*
 * Holds the identifiers of a consumable (ion tip ID, preparation date and serial number) and two
 * geometry values (voxel padding and adapter version). It reads them from a settings XML block and
 * writes them back in one of two subsets, chosen by the settings type. ReadXml walks the child
 * elements under the root tag and assigns each by its tag name. The geometry values are accepted
 * only when they parse and pass range checks, and each accepted value sets a flag, so callers can
 * report which defaults are still in effect. Deserialize wraps an XmlNode in a reader and hands it
 * to XmlSerializer, which calls ReadXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Settings
{
    public class CantileverSettings : IDriverSettings, IXmlSerializable
    {
        /// <summary>
        /// Each call returns a new empty array, so no quantified values are exposed.
        /// </summary>
        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];
        public bool GlobalConfigChanged => true;

        private string iontipID = "0";
        private string lanlefenSerialNumber = "0";
        /// <summary>
        /// Takes the local date at construction in yyyy-MM-dd form; it is replaced only if the
        /// loaded XML contains the date element.
        /// </summary>
        private string ioninkPreparationDate = DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// ReadXml rejects any other start tag and keeps looping until it reaches this element's
        /// end tag.
        /// </summary>
        private const string RootTag = "CantileverSettingsV1";
        private const string IontipIDTag = "IontipID";
        private const string IoninkPreparationDateTag = "IoninkPreparationDate";
        private const string LanlefenSerialNumberTag = "LanlefenSerialNumber";
        private const string AdapterVersionTag         = "AdapterVersion";
        private const string VoxelPaddingDiameterTag   = "VoxelPaddingDiameterInMicrometer";

        /// <summary>
        /// A public delegate field that only the IontipID setter invokes, so it also fires when
        /// ReadXml assigns the ID from XML.
        /// </summary>
        public Action<string> SerialNumberChanged;

        public string IontipID
        {
            get { return iontipID; }
            set
            {
                iontipID = value;
                // Raised after the field is stored, so handlers see the new value; it fires on
                // every assignment, even when the value is unchanged.
                SerialNumberChanged?.Invoke(iontipID);
            }
        }

        public string LanlefenSerialNumber
        {
            get { return lanlefenSerialNumber; }
            set
            {
                lanlefenSerialNumber = value;
            }
        }
        public string IoninkPreparationDate
        {
            get { return ioninkPreparationDate; }
            set
            {
                ioninkPreparationDate = value;
            }
        }

        public double VoxelPaddingDiameterInMicrometer { get; set; } = DefaultVoxelPaddingDiameterInMicrometer;
        public AdapterVersion AdapterVersion { get; set; } = DefaultAdapterVersion;

        public const double DefaultVoxelPaddingDiameterInMicrometer = 4.0;
        public const AdapterVersion DefaultAdapterVersion = AdapterVersion.V3;

        /// <summary>
        /// These flags are set to true only inside ReadXml after a value parses and passes its
        /// checks, and nothing shown resets them.
        /// </summary>
        public bool WasVoxelPaddingRead { get; private set; } = false;
        public bool WasAdapterVersionRead { get; private set; } = false;

        /// <summary>
        /// True if at least one of the two geometry-defining fields (adapter version,
        /// voxel padding) was absent from the loaded config file, so the corresponding
        /// default is in effect.
        /// </summary>
        public bool IsUsingDefaultConsumableGeometry => !WasAdapterVersionRead || !WasVoxelPaddingRead;

        /// <summary>
        /// Concise summary of which fields are defaulted, or
        /// empty when both were present in the loaded config.
        /// </summary>
        public string DescribeDefaultedConsumableGeometry()
        {
            if (!IsUsingDefaultConsumableGeometry) return string.Empty;
            var missing = new List<string>();
            // Reports the current property value, e.g. when both fields are missing the result is
            // "adapter version defaulted to V3, voxel padding defaulted to 4 um".
            if (!WasAdapterVersionRead) missing.Add($"adapter version defaulted to {AdapterVersion}");
            if (!WasVoxelPaddingRead) missing.Add($"voxel padding defaulted to {VoxelPaddingDiameterInMicrometer} um");
            return string.Join(", ", missing);
        }

        public static CantileverSettings Deserialize(XmlNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            using (XmlNodeReader stream = new XmlNodeReader(node))
            {
                stream.EnforceRead("");
                XmlSerializer ser = new XmlSerializer(typeof(CantileverSettings));
                return (CantileverSettings)ser.Deserialize(stream);
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The reader must already be positioned on the root start tag.
            if (reader.Name != RootTag)
            {
                throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of " + RootTag);
            }

            // An empty root keeps all defaults, and both geometry flags stay false.
            if (reader.IsEmptyElement) return;
            if (!reader.Read()) throw new SerializationException("Could not consume start tag of settings block");
            if (reader.NodeType == XmlNodeType.EndElement) return;

            do
            {
                string localName = reader.Name;
                // For an empty child no Read happens, so the reader stays on the element, whose
                // Value is empty; an empty IontipID element therefore sets the ID to "" and raises
                // SerializationNumberChanged.
                bool isEmptyChild = reader.IsEmptyElement;
                if (!isEmptyChild && !reader.Read())
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

                switch (localName)
                {
                    // Takes the value of the node after the child's start tag, which is the text
                    // content for a normal element.
                    case IontipIDTag: IontipID = reader.Value; break;
                    case IoninkPreparationDateTag: IoninkPreparationDate = reader.Value; break;
                    case LanlefenSerialNumberTag: LanlefenSerialNumber = reader.Value; break;
                    case VoxelPaddingDiameterTag:
                        // Tolerate missing or malformed values so older or
                        // hand-edited configs still load.
                        if (double.TryParse(reader.Value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && parsed >= 0)
                        {
                            // Parsing uses the invariant culture and rejects negatives, e.g. "2.5"
                            // is accepted, while "-1" or "2,5" leaves the value at 4.0 and the
                            // flag false.
                            VoxelPaddingDiameterInMicrometer = parsed;
                            WasVoxelPaddingRead = true;
                        }
                        break;
                    case AdapterVersionTag:
                        // Zero or a number that is not an AdapterVersion member leaves the default
                        // V3 in place and the flag false.
                        if (int.TryParse(reader.Value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                            && Enum.IsDefined(typeof(AdapterVersion), v)
                            && v != 0)
                        {
                            AdapterVersion = (AdapterVersion)v;
                            WasAdapterVersionRead = true;
                        }
                        break;
                }

                // Moves past the text to the child's end tag, or to the next sibling if the child
                // was empty.
                if (!reader.Read())
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");

                // Non-empty children need one more Read to step over their end tag, so the loop
                // lands on the next sibling or on the root's end tag.
                if (!isEmptyChild && reader.NodeType == XmlNodeType.EndElement)
                    if (!reader.Read())
                        throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
            }
            while (!(reader.Name == RootTag && reader.NodeType == XmlNodeType.EndElement));
        }
        /// <summary>
        /// Writes nothing; output comes only from the typed overload.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
        }
        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            switch (type)
            {
                case DriverSettingsType.ServiceMode:
                    writer.WriteStartElement(RootTag);
                    // Written as an integer so that the int parse in ReadXml can read it back.
                    writer.WriteElementString(AdapterVersionTag,       ((int)AdapterVersion).ToString(CultureInfo.InvariantCulture));
                    // The "0.###" format keeps at most three decimals, e.g. 4.0 is written as "4"
                    // and 2.12345 as "2.123", so extra precision is lost on a round trip.
                    writer.WriteElementString(VoxelPaddingDiameterTag, VoxelPaddingDiameterInMicrometer.ToString("0.###", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    break;
                case DriverSettingsType.Experimenter:
                    writer.WriteStartElement(RootTag);
                    // The experimenter block holds only the identifiers; reading it back leaves
                    // the geometry at its defaults with both flags false.
                    writer.WriteElementString(IontipIDTag, IontipID.ToString());
                    writer.WriteElementString(IoninkPreparationDateTag, IoninkPreparationDate);
                    writer.WriteElementString(LanlefenSerialNumberTag, LanlefenSerialNumber);
                    writer.WriteEndElement();
                    break;
            }
        }
    }
}
