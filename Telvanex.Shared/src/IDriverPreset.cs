using System.Collections.Generic;
using System.Xml;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Encapsulates all data which can be saved / loaded to 
    /// serialize / deserialze a IVideoDriverSettings
    /// object to / from an XML document.
    /// </summary>
    /// <remarks>
    /// This class provides a common base class for serializing settings of a <see cref="IVideoDriver"/> to
    /// a XML document and to deserialize them from a XML document. Based on this class 
    /// the core can support shared serializers for <see cref="IVideoDriver"/> settings. The presets will be selectable
    /// within the ZEN kernel.<para />
    /// If you create a preset, you should at minimum derive from this class and IdsPresetSerializer'1 overwriting
    /// DeserializeContent and SerializeContent and overwrite the SerializationVersion Property<para />
    /// If the object needs a reference to other objects to work properly, you also have to add a reference to the object responsible for idendifying the link.Object
    /// and dereferencing the identifier.<para />
    /// A complete IDS preset serializer contains both the preset itself, its view, and its data presenter.
    /// </remarks>
    public interface IDriverPreset {
        /// <summary>This property contains all parameters of the object, exposed to the user interface for example to log them as metadata.</summary>
        IList<QuantifiedDisplayValue> DisplayList { get; }
        /// <summary>
        /// Represents a version id which will be saved within the xml. <br />
        /// The deserializer object can take care of different versions and can use the value to load data
        /// from the xml which has been saved in other versions.
        /// </summary>
        int SerializationVersion { get; set; }
        /// <summary>
        /// Load object specific information from the xml document.<br />
        /// WARNING : This method should be side-effect free, because it can be called from a background context. It securely should not manage any graphical objects.
        /// </summary>
        /// <param name="thisNode">The xml node containing the information for this element</param>
        void DeserializeContent(XmlElement thisNode);
        /// <summary>
        /// Adds object specific information to the xml document.
        /// </summary>
        /// <param name="doc">The xml document where the information about this object is to be stored</param>
        /// <param name="parentNode">The forseen parent xml element node where the content should be added (Not in any case the direct parent)</param>
        void Serialize(XmlDocument doc, XmlElement parentNode);
    }
}
