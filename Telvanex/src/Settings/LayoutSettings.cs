/*
 * Holds a list of optical channel settings and tracks whether that list changed after loading.
 * Channels are added through AddOpticalChannelSettings and exposed read-only. Only in service mode
 * are they written, each as an OpticalChannelSettings element inside an OpticsSettings wrapper.
 * ReadXml checks the root with ConsumeHeader, deserializes the channels from the wrapper one by
 * one and skips other children. Deserialize then clears GlobalConfigChanged, so a freshly loaded
 * layout counts as unchanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Telvanex.Settings
{
    /// <summary>
    /// The layout settings contain settings for the optical objects on the camera 
    /// </summary>
	public class LayoutSettings : IDriverSettings, IXmlSerializable
    {
        private readonly List<OpticalChannelSettings> opticsSettings;
        /// <summary>
        /// A wrapper created once on first access; it is a view over the list, so channels added
        /// later also appear in it.
        /// </summary>
        private ReadOnlyCollection<OpticalChannelSettings> roSettings;
		public IReadOnlyList<OpticalChannelSettings> OpticsSettings
		{
			get
			{
				if (roSettings == null)
				{
					roSettings = new ReadOnlyCollection<OpticalChannelSettings>(opticsSettings);
				}
				return roSettings;
			}
		}

        /// <summary>
        /// False after construction and after Deserialize, and set true by
        /// AddOpticalChannelSettings; ReadXml adds to the list directly and never sets it.
        /// </summary>
        public bool GlobalConfigChanged { get; private set; }
        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];
        private const string RootTag = "LayoutSettings";

        public LayoutSettings ()
        {
            opticsSettings = new List<OpticalChannelSettings>();
            GlobalConfigChanged = false;
        }

        public void AddOpticalChannelSettings(OpticalChannelSettings channel)
        {
            opticsSettings.Add(channel);
            GlobalConfigChanged = true;
        }

        public static LayoutSettings Deserialize(XmlNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            using (XmlNodeReader stream = new XmlNodeReader(node))
            {
                stream.EnforceRead("");
                XmlSerializer ser = new XmlSerializer(typeof(LayoutSettings));
				var set = (LayoutSettings)ser.Deserialize(stream);
				set.GlobalConfigChanged = false;
				return set;
            }
        }

        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            // Experimenter mode writes nothing for the layout.
            if (type == DriverSettingsType.ServiceMode)
            {
                writer.WriteStartElement(RootTag);

                writer.WriteStartElement("OpticsSettings");
                XmlSerializer ser = new XmlSerializer(typeof(OpticalChannelSettings));
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // namespace declarations to every channel element.
                ns.Add("", "");

                foreach (OpticalChannelSettings channel in opticsSettings)
                {
                    // Writes one element per channel in list order; an empty list gives an empty
                    // wrapper.
                    ser.Serialize(writer, channel, ns);
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // On return the reader is still on an empty root, or on the first node after a
            // non-empty root's start tag.
            ConsumeHeader(reader);
            if (reader.IsEmptyElement)
            {
                return;
            }
            do
            {
                if (reader.Name == "OpticsSettings")
                {
                    // Steps into the wrapper so that the serializer starts on the first channel
                    // element.
                    reader.EnforceRead("");
                    XmlSerializer ser = new XmlSerializer(typeof(OpticalChannelSettings));
                    OpticalChannelSettings setting = ser.Deserialize(reader) as OpticalChannelSettings;
                    // Keeps reading channels until a result is not an OpticalChannelSettings.
                    while (setting != null)
                    {
                        opticsSettings.Add(setting);
                        setting = ser.Deserialize(reader) as OpticalChannelSettings;
                    }
                    // Consumes the wrapper's end tag before checking the next node.
                    reader.ReadEndElement();
                }
                else if (reader.Name != RootTag)
                {
                    // An unknown child is stepped over.
                    reader.Skip();
                }
            } while (reader.Name != RootTag && reader.NodeType != XmlNodeType.EndElement);
            
        }

        public void WriteXml(XmlWriter writer)
        {
        }
        /// <summary>
        /// This consumes the header of the XML section
        /// </summary>
        /// <param name="reader"></param>
        private void ConsumeHeader(XmlReader reader)
        {
            if (reader.Name != RootTag)
            {
                throw new SerializationException("Unexpected start tag '" + reader.Name + 
                    "' during deserialization of LayoutSettings");
            }
            if(reader.IsEmptyElement)
            {
                return;
            }
            reader.EnforceRead("Could not consume start tag of settings block");
        }
    }
}
