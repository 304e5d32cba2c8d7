/*
 * Holds three string settings (IontipID, LanlefenSerialNumber, IoninkPreparationDate) and moves
 * them to and from XML under a CantileverSettingsV1 element with one text child per setting.
 * Deserialize wraps an XmlNode in a reader and passes it to XmlSerializer, which calls ReadXml
 * because the class implements IXmlSerializable. The WriteXml overload that takes a
 * DriverSettingsType writes the same layout, but only for the Sensor type. Every assignment to
 * IontipID raises SerialNumberChanged, including the one made while reading XML.
 */
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telvanex.Settings
{
    public class CantileverSettings : IDriverSettings, IXmlSerializable
    {
        private string iontipID = "0";
        private string lanlefenSerialNumber = "0";
        /// <summary>
        /// Defaults to the local date at construction, formatted yyyy-MM-dd. ReadXml overwrites it
        /// only when its tag is present.
        /// </summary>
        private string ioninkPreparationDate = DateTime.Now.ToString("yyyy-MM-dd");
        private const string RootTag = "CantileverSettingsV1";
        private const string IontipIDTag = "IontipID";
        private const string IoninkPreparationDateTag = "IoninkPreparationDate";
        private const string LanlefenSerialNumberTag = "LanlefenSerialNumber";
        /// <summary>
        /// Public delegate field called with the new value after each IontipID assignment; when it
        /// is null, nothing is notified.
        /// </summary>
        public Action<string> SerialNumberChanged;
        public string IontipID
        {
            get { return iontipID; }
            set
            {
                iontipID = value;
                SerialNumberChanged?.Invoke(iontipID);
            }
        }
        public string LanlefenSerialNumber
        {
            get { return lanlefenSerialNumber; }
            set { lanlefenSerialNumber = value; }
        }
        public string IoninkPreparationDate
        {
            get { return ioninkPreparationDate; }
            set { ioninkPreparationDate = value; }
        }
        /// <summary>
        /// Always an empty sequence, with a new array built on each access.
        /// </summary>
        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];
        public bool GlobalConfigChanged => true;
        
        public static CantileverSettings Deserialize(XmlNode node)
        {
            if (node is null)
                throw new ArgumentNullException(nameof(node));

            using (var reader = new XmlNodeReader(node))
            {
                // ReadXml throws unless the reader sits on the CantileverSettingsV1 start tag, so
                // the reader is advanced onto the node before the serializer takes over.
                reader.EnforceRead(string.Empty);    // <CantileverSettingsV1>
                var ser = new XmlSerializer(typeof(CantileverSettings));
                return (CantileverSettings)ser.Deserialize(reader);
            }
        }

        public XmlSchema? GetSchema() => null;
        /// <summary>
        /// Walks the children by hand, expecting each one to be a start tag, one text node and an
        /// end tag. The name is taken at the start tag, one Read lands on the text whose Value is
        /// stored, a second lands on the child's end tag, and a third moves to the next child or to
        /// the root end tag, where the loop stops.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Do an early check of the outer-most tag
            if (reader.Name != RootTag)
                throw new SerializationException($"Unexpected start tag '{reader.Name}' during deserialization of {RootTag}");

            // An empty <CantileverSettingsV1/> leaves every default in place.
            if (reader.IsEmptyElement) // No settings found, done quickly
                return;

            // Move into the settings block
            if (!reader.Read())
                throw new SerializationException(
                    "Could not consume start tag of settings block");

            // Quick return for corrupted entries or similar
            if (reader.NodeType == XmlNodeType.EndElement)
                return;

            do
            {
                string elementName = reader.Name;

                // Read in the wrapper tag
                if (!reader.Read())
                    throw new SerializationException(
                        "Unexpected end of stream detected when trying to consume wrapper start tag");

                // Unknown tags match no case, so their text is stepped over in the same way.
                switch (elementName)
                {
                    case IontipIDTag:
                        // Assigning through the property rather than the field makes
                        // SerialNumberChanged fire for the loaded value.
                        this.IontipID = reader.Value!;
                        break;
                    case IoninkPreparationDateTag:
                        this.IoninkPreparationDate = reader.Value!;
                        break;
                    case LanlefenSerialNumberTag:
                        this.LanlefenSerialNumber = reader.Value!;
                        break;
                }

                // Read in the wrapper tag
                if (!reader.Read())
                    throw new SerializationException(
                        "Unexpected end of stream detected when trying to consume wrapper end tag");

                // Check if it is already the end of the XML block -> no end tag!
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (!reader.Read())
                        throw new SerializationException(
                            "Unexpected end of stream detected when trying to consume wrapper end tag");
                }
            } while (!(reader.Name == RootTag && reader.NodeType == XmlNodeType.EndElement)); // Check for end of the whole sensor node
        }

        /// <summary>
        /// Writes nothing; output comes only from the overload below.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        { }

        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            // Any type other than Sensor produces no output at all, not even the root element.
            if (type == DriverSettingsType.Sensor)
            {
                writer.WriteStartElement(RootTag); // <CantileverSettingsV1>
                writer.WriteElementString(IontipIDTag, (IontipID).ToString()); // IontipID
                writer.WriteElementString(IoninkPreparationDateTag, IoninkPreparationDate); // IoninkPreparationDate
                writer.WriteElementString(LanlefenSerialNumberTag, LanlefenSerialNumber); // LanlefenSerialNumber
                writer.WriteEndElement(); // </CantileverSettingsV1>
            }
        }

    }
}
