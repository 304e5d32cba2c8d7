/*
 * Holds the display names of the left and right plates and moves them to and from XML. Deserialize
 * feeds an XmlNode through XmlSerializer, which builds a temporary instance and fills it with
 * ReadXml. Deserialize then copies that instance's names into a fresh one with InitializeFrom.
 * ReadXml checks the root tag in ConsumeHeader and then walks the child elements. WriteXml with a
 * settings type writes the same shape, but only for the Except type, while the parameterless
 * WriteXml writes nothing.
 */
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Telvanex.Settings
{
    public class PlateSettingsV1 : IDriverSettings, IXmlSerializable, INotifyPropertyChanged, IDisposable
    {
        private const string ROOT_TAG = "PlateSettingsV1";
        private const string LEFT_TAG = "left";
        private const string RIGHT_TAG = "right";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These defaults stay in place for any side whose element is missing from the XML, since
        /// ReadXml only assigns the names it finds.
        /// </summary>
        public PlateSettingsV1()
        {
            LeftPlateName = "Printing Chamber (15 mm x 15 mm substrate)";
            RightPlateName = "Probe Holder";
        }

        /// <summary>
        /// A new empty array is returned on each call, because these settings expose no quantified
        /// values.
        /// </summary>
        public IEnumerable<QuantifiedValue> List => new QuantifiedValue[0];
        public bool GlobalConfigChanged => false;

        public string LeftPlateName { get; private set; }
        public string RightPlateName { get; private set; }

        /// <summary>
        /// Copies only the two names; the auto-property setters raise no PropertyChanged for them.
        /// </summary>
        public void InitializeFrom(PlateSettingsV1 other)
        {
            LeftPlateName = other.LeftPlateName;
            RightPlateName = other.RightPlateName;
        }

        #region [ IXmlSerializable ]
        public void ReadXml(XmlReader reader)
        {
            ConsumeHeader(reader);

            // Runs until the reader is back on the root tag or on an end element. With an empty
            // root, ConsumeHeader leaves the reader on the root, so the default case breaks and
            // the loop stops after one pass.
            do
            {
                switch (reader.Name)
                {
                    // Each known child is expected as start tag, text and end tag: the name is
                    // taken from the node reached by the first EnforceRead, and ReadEndElement
                    // then consumes the closing tag.
                    case LEFT_TAG:
                        reader.EnforceRead("");
                        LeftPlateName = reader.Value;
                        reader.EnforceRead("");
                        reader.ReadEndElement();
                        break;

                    case RIGHT_TAG:
                        reader.EnforceRead("");
                        RightPlateName = reader.Value;
                        reader.EnforceRead("");
                        reader.ReadEndElement();
                        break;

                    default:
                        // On the root (an empty root, in either form) there is nothing more to read.
                        if (reader.Name == ROOT_TAG)
                        {
                            break;
                        }
                        // Unknown child elements are skipped whole, so extra content does not stop
                        // reading.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            reader.Skip();
                        }
                        else
                        {
                            reader.ReadEndElement();
                        }
                        break;
                }
            }
            while (reader.Name != ROOT_TAG && reader.NodeType != XmlNodeType.EndElement);
        }

        /// <summary>
        /// Throws when the reader is not on the root tag. An empty root is left unread so ReadXml
        /// sees it and stops; otherwise the start tag is consumed so the loop begins on the first
        /// child.
        /// </summary>
        private void ConsumeHeader(XmlReader reader)
        {
            if (reader.Name != ROOT_TAG)
            {
                throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of SystemSettings");
            }

            if (reader.IsEmptyElement)
            {
                return;
            }

            reader.EnforceRead("Could not consume start tag of settings block");
        }

        /// <summary>
        /// Only DriverSettingsType.Except produces output; for every other type nothing is written,
        /// not even the root element.
        /// </summary>
        public void WriteXml(XmlWriter writer, DriverSettingsType type)
        {
            if (type == DriverSettingsType.Except)
            {
                writer.WriteStartElement(ROOT_TAG);

                writer.WriteStartElement(LEFT_TAG);
                writer.WriteValue(LeftPlateName);
                writer.WriteEndElement();

                writer.WriteStartElement(RIGHT_TAG);
                writer.WriteValue(RightPlateName);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

        public XmlSchema GetSchema() => null;
        public void WriteXml(XmlWriter writer) { }
        #endregion

        #region [ IDisposable ]
        public void Dispose() { }
        #endregion

        #region [ INotifyPropertyChanged ]
        protected void NotifyPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        #endregion


        /// <summary>
        /// The reader is advanced once before XmlSerializer runs so it is positioned on the node.
        /// The serializer then calls ReadXml on a temporary instance, whose names are copied into
        /// the returned one before the temporary is disposed.
        /// </summary>
        public static PlateSettingsV1 Deserialize(XmlNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                reader.EnforceRead("");
                XmlSerializer ser = new XmlSerializer(typeof(PlateSettingsV1));
                PlateSettingsV1 deserialized = new PlateSettingsV1();
                using (var tmp = (PlateSettingsV1)ser.Deserialize(reader))
                {
                    deserialized.InitializeFrom(tmp);
                }
                return deserialized;
            }
        }
    }
}
