/*
 * Holds three file-system paths: one for loading printer parameters, one for saving them and one
 * for loading print files. It maps them to a LocationsInFileSystem XML block. WriteXml for
 * DriverSettingsType.ExternalFilesLocations writes only the paths that are not empty. ReadXml
 * fills only the fields whose tags it finds, so an omitted path stays an empty string.
 */
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml;
using System.Xml.Serialization;

namespace Telvanex.Settings
{
    public class LocationsInFileSystem : IDriverSettings
    {
        private const string RootTag = "LocationsInFileSystem";

        private const string PrinterLoadParametersTag = "PrinterLoadParameters";
        private const string PrinterSaveParametersTag = "PrinterSaveParameters";
        private const string PrinterLoadPrintfilesTag = "PrinterLoadPrintfiles";

        /// <summary>
        /// Public fields rather than properties. An empty string means no path is set, and WriteXml
        /// leaves that tag out.
        /// </summary>
        public string PrinterLoadParametersPath = "";
        public string PrinterSaveParametersPath = "";
        public string PrinterLoadPrintFilesPath = "";

        public bool GlobalConfigChanged => true;

        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[] { };

        /// <summary>
        /// Throws ArgumentNullException for a null node; the XmlNodeReader is disposed when the
        /// using block ends.
        /// </summary>
        public static LocationsInFileSystem Deserialize(XmlNode node)
        {
            if (node == null) throw new System.ArgumentNullException(nameof(node));
            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                reader.EnforceRead();
                XmlSerializer serializer = new XmlSerializer(typeof(LocationsInFileSystem));
                return (LocationsInFileSystem)serializer.Deserialize(reader);
            }
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>
        /// Expects the reader on the LocationsInFileSystem start tag and each child to be an
        /// element with text, with nothing in between. Read moves from a child's start tag onto its
        /// text, whose Value becomes the path, then onto the end tag and past it.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.Name != RootTag) throw new System.Runtime.Serialization.SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of LocationsInFileSystem");
            if (reader.IsEmptyElement) return;
            if (!reader.Read()) throw new System.Runtime.Serialization.SerializationException("Could not consume start tag of settings block");

            // An empty root, or one that closes right after its start tag, leaves all three paths
            // empty.
            if (reader.NodeType == XmlNodeType.EndElement) return;
            do
            {
                string name = reader.Name;
                if (!reader.Read()) throw new System.Runtime.Serialization.SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

                // Unknown tags change no path.
                switch (name)
                {
                    case PrinterLoadParametersTag:
                        PrinterLoadParametersPath = reader.Value;
                        break;
                    case PrinterSaveParametersTag:
                        PrinterSaveParametersPath = reader.Value;
                        break;
                    case PrinterLoadPrintfilesTag:
                        PrinterLoadPrintFilesPath = reader.Value;
                        break;
                }
                if (!reader.Read()) throw new System.Runtime.Serialization.SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                // Once the end tag is passed, the reader sits on the next child or on the root end
                // tag, which ends the loop.
                if(reader.NodeType == XmlNodeType.EndElement && !reader.Read()) throw new System.Runtime.Serialization.SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
            } while (reader.Name != RootTag || reader.NodeType != XmlNodeType.EndElement);
        }

        public void WriteXml(XmlWriter writer)
        {
            
        }

        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            if (type == DriverSettingsType.ExternalFilesLocations)
            {
                writer.WriteStartElement(RootTag);

                // Tags are written in save, load, print-files order. ReadXml matches by name, so
                // the order does not matter when reading back.
                if (PrinterSaveParametersPath != "")
                    writer.WriteElementString(PrinterSaveParametersTag, PrinterSaveParametersPath);

                if (PrinterLoadParametersPath != "")
                    writer.WriteElementString(PrinterLoadParametersTag, PrinterLoadParametersPath);

                if (PrinterLoadPrintFilesPath != "")
                    writer.WriteElementString(PrinterLoadPrintfilesTag, PrinterLoadPrintFilesPath);

                writer.WriteEndElement();
            }
            
        }
    }
}
