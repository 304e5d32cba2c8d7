using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {

    /// <summary>
    /// helper interface for serialization and display of settings
    /// </summary>
    public interface IDriverSettings : IXmlSerializable {
        /// <summary>
        /// All settings based on ISettingValue, to be displayed in a parameter window etc.
        /// </summary>
        IEnumerable<QuantifiedValue> List { get; }
        /// <summary>
        /// Overloading that supports different serialization types. 
        /// </summary>
        /// <param name="writer">The writer to write the settings</param>
        /// <param name="type">The type of serialization we should perform.</param>
        void WriteXml(XmlWriter writer, DriverSettingsType type);
        /// <summary>
        /// Signal that the device needs to reinit.
        /// </summary>
        bool GlobalConfigChanged { get; }
    }
}
