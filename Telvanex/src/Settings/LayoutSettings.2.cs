/*
 * Holds an ordered list of optical channel settings and tracks, through GlobalConfigChanged,
 * whether channels were added after construction or loading. Outside code can add channels only
 * through AddOpticalChannelSettings and reads them through a cached read-only wrapper over the
 * same list. WriteXml for DriverSettingsType.StageControl nests each channel, serialized by
 * XmlSerializer, inside an OpticsSettings element under LayoutSettings. ReadXml reads that shape
 * back by deserializing channels one after another.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System;
using System.ComponentModel.DataAnnotations.Schema;

using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Settings
{
    public class LayoutSettings : IDriverSettings
    {
        private const string RootTag = "LayoutSettings";

        private readonly List<OpticalChannelSettings> opticsSettings;
        /// <summary>
        /// Created on the first read of OpticsSettings and then reused. It wraps the list rather
        /// than copying it, so channels added later show through.
        /// </summary>
        private ReadOnlyCollection<OpticalChannelSettings> roSettings;

        
        /// <summary>
        /// Default constructor
        /// </summary>
        public LayoutSettings()
        {
            opticsSettings = new List<OpticalChannelSettings>();
            GlobalConfigChanged = false;
        }


        public bool GlobalConfigChanged { get; private set; }

        public void AddOpticalChannelSettings(OpticalChannelSettings channel)
        {
            opticsSettings.Add(channel);
            // Every added channel marks the layout as changed; among the shown members, only
            // Deserialize clears the flag again.
            GlobalConfigChanged = true;
        }

        /// <summary>
        /// Read Only access to optical channels in layout
        /// </summary>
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
        /// Clears GlobalConfigChanged on the loaded object, so a layout just read from XML reports
        /// no pending change.
        /// </summary>
        public static LayoutSettings Deserialize(XmlNode node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                reader.EnforceRead();
                XmlSerializer serializer = new XmlSerializer(typeof(LayoutSettings));
                LayoutSettings set = (LayoutSettings)serializer.Deserialize(reader);
                set.GlobalConfigChanged = false;
                return set;
            }
        }

        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            if (type == DriverSettingsType.StageControl)
            {
                writer.WriteStartElement(RootTag);

                writer.WriteStartElement("OpticsSettings");
                // The namespace mapping with an empty prefix and URI keeps the serializer from
                // adding xmlns declarations to each channel element.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(OpticalChannelSettings));
                XmlSerializerNamespaces emptyNamepsaces = new XmlSerializerNamespaces();
                emptyNamepsaces.Add("", "");
                // Channels are written in list order, and ReadXml adds them back in the order it
                // reads them.
                foreach (OpticalChannelSettings channel in opticsSettings)
                {
                    xmlSerializer.Serialize(writer, channel, emptyNamepsaces);
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }


        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            ConsumeHeader(reader);
            // ConsumeHeader does not move the reader past an empty root, so this check returns
            // with no channels added.
            if (reader.IsEmptyElement) return;

            do
            {
                if (reader.Name == "OpticsSettings")
                {
                    reader.EnforceRead();
                    XmlSerializer serializer = new XmlSerializer(typeof(OpticalChannelSettings));
                    OpticalChannelSettings channel = serializer.Deserialize(reader) as OpticalChannelSettings;
                    // Deserialize is called again and again on the same reader. When it yields
                    // null or an object that is not an OpticalChannelSettings, the loop stops and
                    // ReadEndElement consumes the OpticsSettings end tag.
                    while (channel != null)
                    {
                        opticsSettings.Add(channel);
                        channel = serializer.Deserialize(reader) as OpticalChannelSettings;
                    }
                    reader.ReadEndElement();
                }
            } while (reader.Name != LayoutSettings.RootTag && reader.NodeType != XmlNodeType.EndElement);
        }
        public void WriteXml(XmlWriter writer)
        {
            
        }

        /// <summary>
        /// Throws SerializationException when the reader is not on a LayoutSettings start tag, and
        /// returns without moving the reader for an empty root.
        /// </summary>
        private void ConsumeHeader(XmlReader reader)
        {
            if (reader.Name != RootTag) throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of LayoutSettings");
            if (reader.IsEmptyElement) return;
            reader.EnforceRead("Could not consume start tag of settings block");
        }

        /// <summary>
        /// Returns a new empty array on each access.
        /// </summary>
        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[] { };
    }
}
