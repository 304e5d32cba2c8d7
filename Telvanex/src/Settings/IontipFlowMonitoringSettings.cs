/*
 * Holds timelapse parameters: the output folder, the time between captures and the total duration.
 * ReadXml reads the child elements under the root by tag name and parses the times from the
 * unit-string form that WriteXml produces. Only experimenter mode writes anything.
 */
using System;
using System.Collections.Generic;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telvanex.Settings
{
    public class IontipFlowMonitoringSettings : IDriverSettings, IXmlSerializable
    {
        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];
        public bool GlobalConfigChanged => true;

        /// <summary>
        /// Defaults to the user's Documents folder at construction.
        /// </summary>
        public string OutputFolderPath { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Defaults to one capture per minute over one hour.
        /// </summary>
        public Time TimeBetweenIntervals { get; set; } = Time.FromMinutes(1);
        public Time TotalTimelapse { get; set; } = Time.FromHours(1);

        private const string RootTag = "IontipFlowMonitoringSettingsV1";
        private const string OutputFolderTag = "OutputFolderPath";
        private const string TimeBetweenIntervalsTag = "TimeBetweenIntervals";
        private const string TotalTimelapseTag = "TotalTimelapse";

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.Name != RootTag)
            {
                throw new SerializationException("Unexpected start tag '" + reader.Name +
                    "' during deserialization of " + RootTag);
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
                string localName = reader.Name;
                // An empty child is handled in place: only the folder tag changes its value, to an
                // empty string, while empty time elements keep their current values.
                if (reader.IsEmptyElement)
                {
                    if (localName == OutputFolderTag)
                        OutputFolderPath = string.Empty;
                    if (!reader.Read())
                        throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");
                    // In a do-while, continue jumps to the condition, so if this was the last
                    // child the loop ends on the root's end tag.
                    continue;
                }

                if (!reader.Read())
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

                switch (localName)
                {
                    // Time.FromUnitString reads the text written by ToUnitString; how bad text is
                    // handled is decided by Time.
                    case TotalTimelapseTag: TotalTimelapse = Time.FromUnitString(reader.Value); break;
                    case TimeBetweenIntervalsTag: TimeBetweenIntervals = Time.FromUnitString(reader.Value); break;
                    case OutputFolderTag: OutputFolderPath = reader.Value; break;
                }

                // Moves past the text to the child's end tag, which the next step consumes.
                if (!reader.Read())
                    throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");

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
                    writer.WriteElementString(TotalTimelapseTag, TotalTimelapse.ToUnitString());
                    writer.WriteElementString(TimeBetweenIntervalsTag, TimeBetweenIntervals.ToUnitString());
                    // An empty path is written as an empty element, which ReadXml turns back into
                    // an empty string.
                    writer.WriteElementString(OutputFolderTag, OutputFolderPath.ToString());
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
