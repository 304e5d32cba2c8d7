/*
 * Holds chamber configuration: the latex cover flag, device address, temperature tolerance,
 * minimum and maximum setpoints, chamber ID and the temperature-controller flag. ReadXml skips
 * whitespace and comments, parses each child's text content by tag name, and builds
 * TemperatureSetpointRange from the minimum and maximum once the root end tag is reached. WriteXml
 * writes only the controller flag in service mode and every other value in experimenter mode.
 * Deserialize runs XmlSerializer over an XmlNode, which calls ReadXml.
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
	public class ChamberSettings : IDriverSettings, IXmlSerializable
	{
		public IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];
		public bool GlobalConfigChanged => true;

		public bool IsLatexCoverPresent { get; set; } = true;
		/// <summary>
		/// The default is a single space, which is also used when the read content is null.
		/// </summary>
		public string DeviceIPAddress { get; set; } = " ";
		public float TemperatureErrorTolerance { get; set; } = 0.5f;
		public Temperature TemperatureMinSetpoint { get; set; } = Temperature.FromCelsius(20.0);
		public Temperature TemperatureMaxSetpoint { get; set; } = Temperature.FromCelsius(45.0);
		public string ChamberID { get; set; } = "";

		public bool UseTemperatureControllerFlag { get; set; }

		/// <summary>
		/// Assigned only at the end of a full ReadXml pass; it stays null on a new instance or for
		/// an empty or immediately closed root, and later changes to the setpoints do not update
		/// it.
		/// </summary>
		public Range<Temperature> TemperatureSetpointRange { get; private set; }

		private const string RootTag = "ChamberSettingsV1";
		private const string IsLatexCoverPresentTag = "IsLatexCoverPresent";
		private const string IPAddressOfDeviceTag = "DeviceIPAddress";
		private const string TemperatureErrorToleranceTag = "TemperatureErrorToleranceCelsius";
		private const string TemperatureMaxSetpointTag = "TemperatureMaxSetpointCelsius";
		private const string TemperatureMinSetpointTag = "TemperatureMinSetpointCelsius";
		private const string ChamberIDTag = "ChamberID";
		private const string UseTemperatureControllerFlagTag = "UseTemperatureControllerFlag";

		public static ChamberSettings Deserialize(XmlNode node)
		{
			if (node == null)
				throw new ArgumentNullException("node");

			using (var stream = new XmlNodeReader(node))
			{
				stream.EnforceRead("");
				var ser = new XmlSerializer(typeof(ChamberSettings));
				return (ChamberSettings)ser.Deserialize(stream);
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

			while (true)
			{
				// Whitespace and comments between children are stepped over, so indented or
				// annotated files load.
				if (reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.Comment)
				{
					if (!reader.Read())
						throw new SerializationException("Unexpected end of stream");
					continue;
				}

				if (reader.Name == RootTag && reader.NodeType == XmlNodeType.EndElement)
					break;

				string localName = reader.Name;
				// Read both before Read moves the reader off the child's start tag.
				bool wasOriginallyEmpty = reader.IsEmptyElement;

				if (!reader.Read())
					throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

				// Only text content is parsed; an empty child such as <ChamberID/> leaves the
				// property unchanged.
				if (!wasOriginallyEmpty && reader.NodeType == XmlNodeType.Text)
				{
					string content = reader.Value;

					switch (localName)
					{
						case IsLatexCoverPresentTag:
							// bool.Parse accepts "True" or "false" in any letter case; any other
							// non-blank text throws a FormatException and reading stops.
							if (!string.IsNullOrWhiteSpace(content))
								IsLatexCoverPresent = bool.Parse(content);
							break;
						case IPAddressOfDeviceTag:
							DeviceIPAddress = content ?? " ";
							break;
						case TemperatureErrorToleranceTag:
							if (!string.IsNullOrWhiteSpace(content))
								TemperatureErrorTolerance = float.Parse(content);
							break;
						case TemperatureMinSetpointTag:
							if (!string.IsNullOrWhiteSpace(content))
								TemperatureMinSetpoint = Temperature.FromCelsius(float.Parse(content));
							break;
						case TemperatureMaxSetpointTag:
							if (!string.IsNullOrWhiteSpace(content))
								TemperatureMaxSetpoint = Temperature.FromCelsius(float.Parse(content));
							break;
						case ChamberIDTag:
							// Whitespace-only text gives an empty ID.
							ChamberID = string.IsNullOrWhiteSpace(content) ? "" : content;
							break;
						case UseTemperatureControllerFlagTag:
							if (!string.IsNullOrWhiteSpace(content))
								UseTemperatureControllerFlag = bool.Parse(content);
							break;
						default: /* Do nothing */ break;
					}

					// Steps past the text node, normally onto the child's end tag.
					if (!reader.Read())
						throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper end tag");
				}

				// Consumes child end tags until the reader is on the next sibling or on the root's
				// end tag, where the loop breaks.
				while (reader.NodeType == XmlNodeType.EndElement && reader.Name != RootTag)
				{
					if (!reader.Read())
						throw new SerializationException("Unexpected end of stream");
				}
			}

			// Built from whichever setpoints are current, whether read or default; the shown code
			// does not check that min is at most max.
			TemperatureSetpointRange = new Range<Temperature>(
				TemperatureMinSetpoint, TemperatureMaxSetpoint);
		}

		public void WriteXml(XmlWriter writer)
		{
		}

		public void WriteXml(XmlWriter writer, DriverSettingsType type)
		{
			switch (type)
			{
				case DriverSettingsType.ServiceMode:
					writer.WriteStartElement(RootTag);
					// Each value belongs to a single block: service mode carries only the
					// controller flag, and experimenter mode carries everything else.
					writer.WriteElementString(UseTemperatureControllerFlagTag, UseTemperatureControllerFlag.ToString());
					writer.WriteEndElement();
					break;
				case DriverSettingsType.Experimenter:
					writer.WriteStartElement(RootTag);
					writer.WriteElementString(IsLatexCoverPresentTag, IsLatexCoverPresent.ToString());
					writer.WriteElementString(IPAddressOfDeviceTag, DeviceIPAddress);
					writer.WriteElementString(TemperatureErrorToleranceTag, TemperatureErrorTolerance.ToString());
					writer.WriteElementString(TemperatureMinSetpointTag, TemperatureMinSetpoint.ToCelsius().ToString());
					writer.WriteElementString(TemperatureMaxSetpointTag, TemperatureMaxSetpoint.ToCelsius().ToString());
					writer.WriteElementString(ChamberIDTag, ChamberID);
					writer.WriteEndElement();
					break;
			}
		}
	}
}
