/*
 * Holds the settings for ion-tip flow monitoring: an output folder, the time between intervals and
 * the total timelapse. ReadXml reads the IontipFlowMonitoringSettingsV1 block and parses both
 * durations with Time.FromUnitString. WriteXml for DriverSettingsType.IontipFlowMonitoring writes
 * them with ToUnitString, so the two sides depend on that string format matching.
 */
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Telvanex.Settings
{
    public class IontipFlowMonitoringSettings : IDriverSettings
    {
        private const string RootTag = "IontipFlowMonitoringSettingsV1";
        private const string OutputFolderTag = "OutputFolderPath";
        private const string TimeBetweenIntervalsTag = "TimeBetweenIntervals";
        private const string TotalTimelapseTag = "TotalTimelapse";

        /// <summary>
        /// Defaults to the current user's Documents folder, resolved when the object is created.
        /// </summary>
        public string OutputFolderPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Defaults are one minute between intervals and one hour in total.
        /// </summary>
        public Time TimeBetweenIntervals { get; set; } = Time.FromMinutes(1);
        public Time TotalTimelapse { get; set; } = Time.FromHours(1);

        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[] { };

        public bool GlobalConfigChanged => true;

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Assumes each child is an element holding text, with no whitespace or comment nodes
        /// between children. After the name is captured, Read moves onto the text, whose Value is
        /// used. One more Read reaches the end tag, and another reaches the next child or the root
        /// end tag.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.Name != RootTag) throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of IontipFlowMonitoringSettingsV1");
            if (reader.IsEmptyElement) return;
            if (!reader.Read()) throw new SerializationException("Could not consume start tag of settings block");

            if (reader.NodeType == XmlNodeType.EndElement) return;
            do
            {
                string name = reader.Name;
                if (!reader.Read()) throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

                // Tags not in the switch are passed over without changing any property.
                switch (name)
                {
                    case TotalTimelapseTag:
                        TotalTimelapse = Time.FromUnitString(reader.Value);
                        break;
                    case TimeBetweenIntervalsTag:
                        TimeBetweenIntervals = Time.FromUnitString(reader.Value);
                        break;
                    case OutputFolderTag:
                        OutputFolderPath = reader.Value;
                        break;
                }
                if (!reader.Read()) throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                // Consumes the child's end tag so the loop condition sees either the next child or
                // the root end tag.
                if (reader.NodeType == XmlNodeType.EndElement && !reader.Read()) throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
            } while (reader.Name != RootTag || reader.NodeType != XmlNodeType.EndElement);
        }

        /// <summary>
        /// Any other type writes nothing; durations go out through ToUnitString so FromUnitString
        /// can read them back.
        /// </summary>
        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            if(type == DriverSettingsType.IontipFlowMonitoring)
            {
                writer.WriteStartElement(RootTag);
                writer.WriteElementString(TotalTimelapseTag, TotalTimelapse.ToUnitString());
                writer.WriteElementString(TimeBetweenIntervalsTag, TimeBetweenIntervals.ToUnitString());
                writer.WriteElementString(OutputFolderTag, OutputFolderPath.ToString());
                writer.WriteEndElement();
            }
            
        }

        public void WriteXml(XmlWriter writer)
        {
            
        }
    }
}
