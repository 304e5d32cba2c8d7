/*
 * Keeps the application-wide optical pipeline settings: an enabled flag, an image rotation and a
 * list of CameraInfo entries. Deserialize lets XmlSerializer build an instance through the public
 * constructor, which sets the defaults, and then ReadXml fills in what the XML holds. Afterwards
 * Deserialize clears GlobalConfigChanged, so only instances created directly in code report a
 * changed global configuration. WriteXml for the Global type writes the three values under a
 * PipelineSettings element, storing the rotation as an integer and each camera through its own
 * XmlSerializer, and ReadXml reads that layout back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Settings;

/// <summary>
/// Global (application-wide) settings for the optical pipeline.
/// </summary>
public class PipelineSettings : IDriverSettings, IXmlSerializable
{
    #region Tags

    const string RootTag = "PipelineSettings";

    #endregion

    /// <summary>
    /// De-serializes the given xmlNode and returns the PipelineSettings instance.
    /// </summary>
    /// <param name="node">XmlNode from existing settings XmlDoc</param>
    /// <returns>De-serialized PipelineSettings instance</returns>
    public static PipelineSettings Deserialize(XmlNode node)
    {
        if (node == null)
            throw new ArgumentNullException("node");

        using (XmlNodeReader xmlNodeReader = new XmlNodeReader(node))
        {
            xmlNodeReader.EnforceRead();
            var serializer = new XmlSerializer(typeof(PipelineSettings));
            var settings = (PipelineSettings)serializer.Deserialize(xmlNodeReader);

            //loaded from XML config, global config unchanged
            settings.GlobalConfigChanged = false;

            return settings;
        }
    }

    /// <summary>
    /// De-serialization c'tor
    /// </summary>
    public PipelineSettings()
    {
        IsPipelineEnabled = true;
        Rotation = RotationSettings.DEG90;
        Cameras = new List<CameraInfo>();
        // Starts true so a freshly created instance counts as a changed global configuration;
        // Deserialize resets it.
        GlobalConfigChanged = true;
    }

    public bool IsPipelineEnabled { get; private set; }

    public RotationSettings Rotation { get; private set; }

    public IEnumerable<QuantifiedValue> List
    {
        get { return Array.Empty<QuantifiedValue>(); }
    }

    public List<CameraInfo> Cameras { get; private set; }

    /// <summary>
    /// Serializes this instance to the XML that can be appended to the app's settings XML.
    /// </summary>
    public void WriteXml(XmlWriter writer, DriverSettingsType type)
    {
        if (type == DriverSettingsType.Global)
        {
            writer.WriteStartElement(RootTag);

            writer.WriteStartElement("IsPipelineEnabled");
            writer.WriteValue(IsPipelineEnabled);
            writer.WriteEndElement();

            writer.WriteStartElement("Rotation");
            // The rotation is stored as its underlying integer rather than a member name.
            writer.WriteValue((int)Rotation);
            writer.WriteEndElement();

            writer.WriteStartElement("Cameras");
            WriteCamerasXml(writer);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
    }

    public bool GlobalConfigChanged { get; private set; }

    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // Checks the root tag and steps inside it; for <PipelineSettings/> the reader stays on the
        // root, which the IsEmptyElement check below detects.
        ConsumeHeader(reader);

        if (reader.IsEmptyElement)
            return;

        do
        {
            switch (reader.Name)
            {
                case "IsPipelineEnabled":
                {
                    // Moves onto the text node; the next read reaches the end tag, which
                    // ReadEndElement consumes, leaving the reader on the next sibling.
                    reader.EnforceRead();
                    IsPipelineEnabled = bool.Parse(reader.Value);

                    reader.EnforceRead();
                    reader.ReadEndElement();
                    break;
                }
                case "Rotation":
                {
                    reader.EnforceRead();
                    // Enum.TryParse succeeds for any integer text, even one matching no member, so
                    // IsDefined is needed to reject such values; member names are accepted as
                    // well.
                    var parsed = Enum.TryParse<RotationSettings>(reader.Value, out RotationSettings rotation);
                    if (!parsed || !Enum.IsDefined(typeof(RotationSettings), rotation))
                        throw new SerializationException("Unable to interprete Rotation field " + reader.Value);
                    Rotation = rotation;
                    reader.EnforceRead();
                    reader.ReadEndElement();
                    break;
                }
                case "Cameras":
                {
                    reader.EnforceRead();
                    // A Cameras element with no CameraInfo child leaves Cameras unchanged, which
                    // in a fresh instance is the empty list from the constructor.
                    if (reader.Name != "CameraInfo")
                        break;

                    // ReadCamerasXml consumes the CameraInfo elements, and ReadEndElement then
                    // consumes the closing Cameras tag.
                    Cameras = ReadCamerasXml(reader);
                    reader.ReadEndElement();
                    break;
                }
                default:
                    // Unknown elements are skipped together with their whole content.
                    reader.Skip();
                    break;
            }
        } while (reader.Name != RootTag && reader.NodeType != XmlNodeType.EndElement);
    }

    /// <summary>
    /// Empty Write function, required because we implement IXmlSerializable.
    /// </summary>
    /// <param name="writer"></param>
    public void WriteXml(XmlWriter writer)
    {
    }

    #region Cameras

    private void WriteCamerasXml(XmlWriter writer)
    {
        if (Cameras.Count == 0)
            return;

        var cameraSerializer = new XmlSerializer(typeof(CameraInfo));
        var ns = new XmlSerializerNamespaces();
        // Mapping an empty prefix to an empty namespace keeps XmlSerializer from adding its
        // default xsi and xsd namespace declarations to each camera element.
        ns.Add("", "");

        foreach (var ci in Cameras)
            cameraSerializer.Serialize(writer, ci, ns);
    }

    private List<CameraInfo> ReadCamerasXml(XmlReader reader)
    {
        var cameras = new List<CameraInfo>();
        var cameraSerializer = new XmlSerializer(typeof(CameraInfo));

        // Each Deserialize call consumes one CameraInfo element, and reading stops once a call
        // yields no CameraInfo.
        var ci = cameraSerializer.Deserialize(reader) as CameraInfo;
        while (ci != null)
        {
            cameras.Add(ci);
            ci = cameraSerializer.Deserialize(reader) as CameraInfo;
        }

        return cameras;
    }

    #endregion

    #region Helper methods

    /// <summary>
    /// Throws when the reader is not on the PipelineSettings start tag. For a non-empty element it
    /// reads once more, so the reader ends on the first child node.
    /// </summary>
    private void ConsumeHeader(XmlReader reader)
    {
        // Wrapper struct contains the name PipelineSettings
        if (reader.Name != RootTag)
            throw new SerializationException(
                "Unexpected start tag '" + reader.Name + "' during deserialization of PipelineSettings");

        // empty element (<PipelineSettings/>), there is nothing to do here.
        if (reader.IsEmptyElement)
            return;

        // collect xml elements nested in wrapper struct
        reader.EnforceRead("Could not consume start tag of settings block");
    }
    #endregion
}
