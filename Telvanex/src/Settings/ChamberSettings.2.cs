/*
 * Holds the chamber configuration (latex cover flag, device IP address, temperature tolerance and
 * setpoint limits, chamber ID, temperature controller flag) and converts it to and from an XML
 * block whose root element is ChamberSettingsV1. ReadXml walks the children of that block and
 * overwrites a default only for a recognised tag that has text. It then builds
 * TemperatureSetpointRange from the two limits. WriteXml with a DriverSettingsType writes one of
 * two subsets of the fields, so one object backs two settings sections.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Serialization;

using Telvanex.Shared;
using Telvanex.Shared.Units;
using Newtonsoft.Json;

namespace Telvanex.Settings
{
    public class ChamberSettings : IDriverSettings
    {
        /// <summary>
        /// Element names shared by ReadXml and WriteXml. If one is renamed, files written earlier
        /// lose that value, because ReadXml ignores unknown tags and the property keeps its
        /// default.
        /// </summary>
        private const string RootTag = "ChamberSettingsV1";
        private const string IsLatexCoverPresentTag = "IsLatexCoverPresent";
        private const string IPAddressOfDeviceTag = "DeviceIPAddress";
        private const string TemperatureErrorToleranceTag = "TemperatureErrorToleranceCelsius";
        private const string TemperatureMaxSetpointTag = "TemperatureMaxSetpointCelsius";
        private const string TemperatureMinSetpointTag = "TemperatureMinSetpointCelsius";
        private const string ChamberIDTag = "ChamberID";
        private const string UseTemperatureControllerFlagTag = "UseTemperatureControllerFlag";

        public bool UseTemperatureControllerFlag { get; set; } = true;

        public bool IsLatexCoverPresent { get; set; } = true;

        public string DeviceIPAddress { get; set; } = " ";

        public float TemperatureErrorTolerance { get; set; } = 0.5f;

        public string ChamberID { get; set; } = "";

        public Temperature TemperatureMinSetpoint { get; set; } = Temperature.FromCelsius(20);
        public Temperature TemperatureMaxSetpoint { get; set; } = Temperature.FromCelsius(45);
        /// <summary>
        /// Assigned only at the end of a full ReadXml pass. It is not rebuilt when the two setpoint
        /// properties change afterwards, and it stays unassigned when ReadXml returns early.
        /// </summary>
        public Range<Temperature> TemperatureSetpointRange { get; private set; }

        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[] { };

        public bool GlobalConfigChanged => true;

        /// <summary>
        /// Throws ArgumentNullException for a null node; the XmlNodeReader is disposed when the
        /// using block ends.
        /// </summary>
        public static ChamberSettings Deserialize(XmlNode node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                reader.EnforceRead();
                XmlSerializer serializer = new XmlSerializer(typeof(ChamberSettings));
                return (ChamberSettings)serializer.Deserialize(reader);
            }
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>
        /// Expects the reader on the ChamberSettingsV1 start tag and throws SerializationException
        /// for any other name. After a full pass the reader is left on the matching end tag.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.Name != RootTag) throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of ChamberSettingsV1");
            // An empty root, or a root that closes right after its start tag, keeps every default
            // and returns before TemperatureSetpointRange is built.
            if (reader.IsEmptyElement) return;
            if (!reader.Read()) throw new SerializationException("Could not consume start tag of settings block");

            if (reader.NodeType == XmlNodeType.EndElement) return;
            do
            {
                if (reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.Comment)
                {
                    if (!reader.Read()) throw new SerializationException("Unexpected end of stream");
                    continue;
                }

                // Name and emptiness are captured first because Read moves the reader off the
                // child's start tag onto its content.
                string name = reader.Name;
                bool isEmptyElement = reader.IsEmptyElement;

                if (!reader.Read()) throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");
                // Only a child with text content is applied. An empty element such as <ChamberID/>
                // leaves its property as it was, and tags not in the switch are read past.
                if (isEmptyElement == false && reader.NodeType == XmlNodeType.Text)
                {
                    string text = reader.Value;
                    switch (name)
                    {
                        case IsLatexCoverPresentTag:
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                // bool.Parse accepts True or False in any letter case, as
                                // bool.ToString writes them, and throws FormatException for text
                                // such as 1 or yes.
                                IsLatexCoverPresent = bool.Parse(text);
                            }
                            break;

                        case IPAddressOfDeviceTag:
                            DeviceIPAddress = text ?? " ";
                            break;
                        
                        case TemperatureErrorToleranceTag:
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                // float.Parse here and ToString in WriteXml both use the current
                                // culture, so the text follows the machine's number format: 0.5 is
                                // written as 0,5 under a comma-decimal culture.
                                TemperatureErrorTolerance = float.Parse(text);
                            }
                            break;
                        case TemperatureMinSetpointTag:
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                // The number is taken as degrees Celsius, matching ToCelsius in
                                // WriteXml, so the text 37.5 becomes
                                // Temperature.FromCelsius(37.5).
                                TemperatureMinSetpoint = Temperature.FromCelsius(float.Parse(text));
                            }
                            break;
                        case TemperatureMaxSetpointTag:
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                TemperatureMaxSetpoint = Temperature.FromCelsius(float.Parse(text));
                            }
                            break;
                        case ChamberIDTag:
                            ChamberID = string.IsNullOrWhiteSpace(text) ? "" : text;
                            break;
                        case UseTemperatureControllerFlagTag:
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                UseTemperatureControllerFlag = bool.Parse(text);
                            }
                            break;
                    }
                    if (!reader.Read()) throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
                }
                // Consumes end tags until the reader reaches the next child or the root end tag;
                // the root end tag ends the outer loop.
                while (reader.NodeType == XmlNodeType.EndElement && reader.Name != RootTag)
                {
                    if (!reader.Read()) throw new SerializationException("Unexpected end of stream");
                }
            } while (reader.Name != RootTag || reader.NodeType != XmlNodeType.EndElement);

            // Built after all children are applied, so absent tags give the defaults: with no
            // setpoint tags the range runs from 20 to 45 degrees Celsius.
            TemperatureSetpointRange = new Shared.Units.Range<Temperature>(TemperatureMinSetpoint, TemperatureMaxSetpoint);
        }

        public void WriteXml(XmlWriter writer)
        {
            
        }

        /// <summary>
        /// ChamberTemperatureController writes only the controller flag, Chamber writes the other
        /// six fields, and any other type writes nothing. ReadXml reads either subset back and
        /// leaves the fields it does not find at their defaults.
        /// </summary>
        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            if (type == DriverSettingsType.ChamberTemperatureController)
            {
                writer.WriteStartElement(RootTag);
                writer.WriteElementString(UseTemperatureControllerFlagTag, UseTemperatureControllerFlag.ToString());
                writer.WriteEndElement();
            }
            else if (type == DriverSettingsType.Chamber)
            {
                writer.WriteStartElement(RootTag);
                writer.WriteElementString(IsLatexCoverPresentTag, IsLatexCoverPresent.ToString());
                writer.WriteElementString(IPAddressOfDeviceTag, DeviceIPAddress);
                writer.WriteElementString(TemperatureErrorToleranceTag, TemperatureErrorTolerance.ToString());
                writer.WriteElementString(TemperatureMinSetpointTag, TemperatureMinSetpoint.ToCelsius().ToString());
                writer.WriteElementString(TemperatureMaxSetpointTag, TemperatureMaxSetpoint.ToCelsius().ToString());
                writer.WriteElementString(ChamberIDTag, ChamberID);
                writer.WriteEndElement();
            }
            
        }
    }
}
