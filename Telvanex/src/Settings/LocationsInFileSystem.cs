/*
 * Holds three printer folder paths: where parameters are loaded from, where they are saved to, and
 * where print files are loaded from. ReadXml assigns each child's text by tag name. WriteXml
 * writes only in experimenter mode and omits empty paths, so an empty path comes back empty on
 * reload. Deserialize runs XmlSerializer over an XmlNode, which calls ReadXml.
 */
using System;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Telvanex.Settings
{
	public class LocationsInFileSystem : IDriverSettings, IXmlSerializable
	{
        public bool GlobalConfigChanged => true;

        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];

        /// <summary>
        /// Public fields where an empty string means the path is unset; the writer leaves such
        /// paths out.
        /// </summary>
        public string PrinterLoadParametersPath = "";
        public string PrinterSaveParametersPath = "";
        public string PrinterLoadPrintFilesPath = "";

        private const string RootTag = "LocationsInFileSystem";
        private const string PrinterLoadParametersTag = "PrinterLoadParameters";
        private const string PrinterSaveParametersTag = "PrinterSaveParameters";
        private const string PrinterLoadPrintfilesTag = "PrinterLoadPrintfiles";

        public static LocationsInFileSystem Deserialize(XmlNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			using (XmlNodeReader stream = new XmlNodeReader(node))
			{
				stream.EnforceRead("");
				XmlSerializer ser = new XmlSerializer(typeof(LocationsInFileSystem));
				return (LocationsInFileSystem)ser.Deserialize(stream);
			}
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			if (reader.Name != RootTag)
			{
				throw new SerializationException("Unexpected start tag '" + reader.Name +
					"' during deserialization of LocationsInFileSystem");
			}

			// Handle degenerate case - empty XML node implies all values remain default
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
                // Taken before Read moves the reader into the child's content.
                string localName = reader.Name;
                if (!reader.Read())
					throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

				switch (localName)
                {
                    case PrinterLoadParametersTag:
                        // Uses the value of the node after the start tag; for an element with no
                        // content that node is the end tag, whose value is empty.
                        PrinterLoadParametersPath = reader.Value;
                        break;
                    case PrinterSaveParametersTag:
                        PrinterSaveParametersPath = reader.Value;
                        break;
                    case PrinterLoadPrintfilesTag:
                        PrinterLoadPrintFilesPath = reader.Value;
                        break;
                    default: /* Do nothing */ break;
                }
                // Moves past the text to the child's end tag.
                if (!reader.Read())
					throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");

				// Steps over the child's end tag so the loop lands on the next sibling or on the
				// root's end tag.
				if (reader.NodeType == XmlNodeType.EndElement)
					if (!reader.Read())
						throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
			}
			while (!(reader.Name == RootTag && reader.NodeType == XmlNodeType.EndElement));
		}

		public void WriteXml(XmlWriter writer, DriverSettingsType type)
		{
			switch (type)
			{
				// Service mode writes nothing, not even an empty root.
				case DriverSettingsType.ServiceMode:
					//do nothing
					break;
				case DriverSettingsType.Experimenter:
					writer.WriteStartElement(RootTag);
                    // With all three paths empty the result is an empty root element, which
                    // ReadXml treats as all defaults.
                    if (PrinterSaveParametersPath != "")
                    {
                        writer.WriteElementString(PrinterSaveParametersTag, PrinterSaveParametersPath);
                    }
                    if (PrinterLoadParametersPath != "")
                    {
                        writer.WriteElementString(PrinterLoadParametersTag, PrinterLoadParametersPath);
                    }
                    if (PrinterLoadPrintFilesPath != "")
                    {
                        writer.WriteElementString(PrinterLoadPrintfilesTag, PrinterLoadPrintFilesPath);
                    }
                    writer.WriteEndElement();
					break;
			}
		}

		/// <summary>
		/// Writes nothing; output comes only from the typed overload.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
		}
	}
}
