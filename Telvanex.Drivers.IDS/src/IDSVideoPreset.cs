using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using System.Xml.Schema;
using System.Runtime.Serialization;
using Telvanex.Shared.Units;

namespace Telvanex.Drivers
{
    /// <summary>
    /// Class implements the settings for IDS Video Driver.
    /// </summary>
    internal class IDSVideoPreset : DriverPreset
    {
        /// <summary>
        /// Deserialization rejects every version other than this one, so raising it makes presets
        /// saved under the old number unreadable.
        /// </summary>
        private const int CURRENT_VERSION = 1;

        /// <inheritdoc/>
        public override int SerializationVersion { get; set; }

        /// <inheritdoc/>
        public override IList<QuantifiedDisplayValue> DisplayList { get; }

        /// <summary>
        /// Creates an empty preset.
        /// Must be public for deserialization.
        /// </summary>
        public IDSVideoPreset()
        {
            DisplayList = new List<QuantifiedDisplayValue>();
        }

        /// <summary>
        /// Stores the current IDSVideoSettings in a DriverPreset that contains all
        /// properties of the driver.
        /// </summary>
        internal IDSVideoPreset(IList<QuantifiedDisplayValue> settingValues)
        {
            // The list passed in is kept as it is rather than copied.
            DisplayList = settingValues;
            SerializationVersion = CURRENT_VERSION;
        }

        /// <inheritdoc />
        protected override void DeserializeSettings(XmlElement thisNode, int version)
        {
            // Version is checked before base parsing so an unsupported preset fails before any
            // values are read from it.
            if (CURRENT_VERSION != version) throw new SerializationException($"Preset version {version} is not supported by '{nameof(IDSVideoPreset)}'");
            base.DeserializeSettings(thisNode, version);
        }
    }
}
