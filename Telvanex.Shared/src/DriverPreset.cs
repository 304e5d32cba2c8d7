using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Telvanex.Shared.Units;

namespace Telvanex.Shared
{
    /// <summary>
    /// Base class for driver presets. Provides support for preset-given properties that are supposed to be displayed like '<i>QuantifiedDisplayValue</i>' in PresetEditor and DataWindow.
    /// </summary>
    public abstract class DriverPreset : IDriverPreset
    {
        public const string XML_ELEMENT = "DriverPreset";
        public const string XML_ATTR_TYPE = "Type";
        public const string XML_ATTR_VERSION = "Version";

        public const string QV_XML_ELEMENT = "QuantifiedValue";
        public const string QV_XML_ATTR_TITLE = "Title";

        /// <summary>
        /// Provides access to a list of properties.
        /// </summary>
        [XmlArrayItem(typeof(QuantifiedDisplayValue))]
        public abstract IList<QuantifiedDisplayValue> DisplayList { get; }

        /// <summary>
        /// Convenience method that adds a set of <code>QuantifiedValue</code> to the presets's <code>DisplayList</code>. 
        /// </summary>
        /// <param name="properties">Properties that are to be displayed in DataWindow, or the default appearing PresetEditor</param>
        public static IList<QuantifiedDisplayValue> PropertiesToDisplayList(IEnumerable<QuantifiedValue> properties)
        {
            // Copies only Title and Value into new display entries; the result is a fresh list
            // independent of the input sequence.
            return (from qv in properties select new QuantifiedDisplayValue(qv.Title, qv.Value)).ToList();
        }

        /// <summary>
        /// Deserializes a serialized preset.
        /// </summary>
        /// <param name="node">XML node that contains a serialized preset</param>
        /// <exception cref="ArgumentNullException">thrown if the XML node argument is null</exception>
        public static IDriverPreset DeserializePreset(XmlNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }
            if (!(node is XmlElement element))
            {
                throw new ArgumentException($"argument is not a {typeof(XmlElement)}", nameof(node));
            }
            // Equals here is object.Equals on two strings, so the comparison is ordinal and
            // case-sensitive.
            if (!Equals(XML_ELEMENT, element.Name))
            {
                throw new SerializationException($"Unexpected start element '{element.Name}' during deserialization of '{nameof(IDriverPreset)}'");
            }

            XmlAttribute typeAttr = element.GetAttributeNode(XML_ATTR_TYPE);
            if (typeAttr == null)
            {
                throw new SerializationException($"'{XML_ATTR_TYPE}' attribute was not found on element '{XML_ELEMENT}' during deserialization of {nameof(IDriverPreset)}");
            }
            // An empty string is passed as the second argument and the first match is used, so if
            // several types share the name, only the first one is ever loaded.
            Type presetType = TypeHelper.FindType(typeAttr.Value, string.Empty).FirstOrDefault();
            if (presetType != null)
            {
                // Checked before instantiation so that a Type attribute naming an arbitrary class
                // is rejected without running its constructor.
                if (!typeof(IDriverPreset).IsAssignableFrom(presetType))
                {
                    throw new SerializationException($"Preset type '{presetType.FullName}' is not a subtype of '{typeof(IDriverPreset).FullName}'");
                }

                var preset = (IDriverPreset) Activator.CreateInstance(presetType);
                preset.DeserializeContent(element);
                return preset;
            }

            return null;
        }

        /// <summary>
        /// Serializes <c>this</c> preset into an XML representation
        /// </summary>
        /// <param name="doc">XML document the preset is written into</param>
        /// <param name="parentNode">XML node <c>this</c> preset is written into</param>
        /// <exception cref="ArgumentNullException">thrown if the XML node argument is null</exception>
        public void Serialize(XmlDocument doc, XmlElement parentNode)
        {
            if (parentNode == null)
            {
                throw new ArgumentNullException(nameof(parentNode));
            }

            var presetElement = doc.CreateElement(XML_ELEMENT);

            var typeAttr = doc.CreateAttribute(XML_ATTR_TYPE);
            typeAttr.Value = GetType().FullName;
            presetElement.SetAttributeNode(typeAttr);

            var verAttr = doc.CreateAttribute(XML_ATTR_VERSION);
            // The version is written from the subclass's SerializationVersion and restored by
            // DeserializeContent before DeserializeSettings runs, so overrides can branch on it.
            verAttr.Value = SerializationVersion.ToString();
            presetElement.SetAttributeNode(verAttr);

            this.SerializeSettings(doc, presetElement);

            // Appended only after all children are written, so an exception inside
            // SerializeSettings leaves parentNode unchanged.
            parentNode.AppendChild(presetElement);
        }

        /// <summary>
        /// Deserializes a serialized preset.
        /// </summary>
        /// <param name="thisNode">XML node that contains the serialized preset.</param>
        /// <exception cref="SerializationException">thrown if the version could not be found or in case of version conflicts</exception>
        public virtual void DeserializeContent(XmlElement thisNode)
        {
            XmlAttribute verAttr = thisNode.GetAttributeNode(XML_ATTR_VERSION);
            if (verAttr == null)
            {
                throw new SerializationException($"'{XML_ATTR_VERSION}' attribute was not found on element '{XML_ELEMENT}' during deserialization of {nameof(IDriverPreset)}");
            }

            if (!int.TryParse(verAttr.Value, out int version))
            {
                throw new SerializationException($"'{XML_ATTR_VERSION}' attribute on element '{XML_ELEMENT}' cannot be converted to an integer");
            }

            this.SerializationVersion = version;
            this.DeserializeSettings(thisNode, version);
        }

        /// <summary>
        /// Serialization versioning. This property will be used when the preset is serialized. 
        /// </summary>
        [XmlElement(XML_ATTR_VERSION)]
        public abstract int SerializationVersion { get; set; }

        /// <summary>
        /// Serializes this preset's properties (i.e. custom settings).
        /// </summary>
        /// <param name="doc">the target XML document</param>
        /// <param name="thisNode">the target XML node that <c>this</c> preset should be serialized into</param>
        protected virtual void SerializeSettings(XmlDocument doc, XmlElement thisNode)
        {
            // Each entry becomes <QuantifiedValue Title="...">value</QuantifiedValue>, the shape
            // DeserializeSettings checks for.
            foreach (QuantifiedDisplayValue val in this.DisplayList)
            {
                var valueElement = doc.CreateElement(QV_XML_ELEMENT);
                var titleAttr = doc.CreateAttribute(QV_XML_ATTR_TITLE);
                titleAttr.Value = val.Title;
                valueElement.SetAttributeNode(titleAttr);
                valueElement.AppendChild(doc.CreateTextNode(val.Value));
                thisNode.AppendChild(valueElement);
            }
        }

        /// <summary>
        /// Deserializes properties and adds them to the inherited DisplayList.
        /// </summary>
        /// <param name="thisNode">XML node that contains the serialized preset.</param>
        /// <param name="version">Serialization version</param>
        /// <exception cref="SerializationException">thrown if one of the preset node's children could not be found</exception>
        protected virtual void DeserializeSettings(XmlElement thisNode, int version)
        {
            // SelectNodes with a bare name matches direct children only. Entries are appended to
            // the existing DisplayList without clearing it, so values from the constructor plus
            // values from the file can produce duplicates.
            XmlNodeList valueNodes = thisNode.SelectNodes(QV_XML_ELEMENT);
            for (int i = 0; i < valueNodes.Count; i++)
            {
                var qvNode = (XmlElement)valueNodes[i];

                XmlAttribute titleAttribute = qvNode.GetAttributeNode(QV_XML_ATTR_TITLE);
                if (titleAttribute == null)
                {
                    throw new SerializationException($"Attribute '{QV_XML_ATTR_TITLE}' was not found on element '{QV_XML_ELEMENT}'");
                }

                // Requires at most one text child. An entry saved with an empty value has no text
                // node, and it is loaded with an empty value.
                if (qvNode.ChildNodes.Count == 0)
                {
                    this.AddProperty(titleAttribute.Value, string.Empty);
                    continue;
                }

                if (qvNode.ChildNodes.Count != 1)
                {
                    throw new SerializationException($"Unexpected number ( { qvNode.ChildNodes.Count}, expected: 1) of child nodes found on element '{QV_XML_ELEMENT}'");
                }

                if (!(qvNode.FirstChild is XmlText))
                {
                    throw new SerializationException($"Unexpected content ( {qvNode.FirstChild.GetType().Name}, expected: {typeof(XmlText).Name} ) found on element '{QV_XML_ELEMENT}'");
                }

                this.AddProperty(titleAttribute.Value, qvNode.FirstChild.Value);
            }
        }

        /// <summary>
        /// Uses the passed title and value to add a <c>QuantifiedDisplayValue</c> to the <c>DisplayList</c>.
        /// </summary>
        protected virtual void AddProperty(string title, string value)
        {
            this.DisplayList.Add(new QuantifiedDisplayValue(title, value));
        }
    }
}
