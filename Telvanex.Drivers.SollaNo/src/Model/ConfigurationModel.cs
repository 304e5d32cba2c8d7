using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Values describing the way the pressure controller is configured
    /// </summary>
    public class ConfigurationModel {
        /// <summary>
        /// Configuration format version number
        /// </summary>
        [JsonPropertyName("formatVersion")]
        public uint formatVersion { get; set; }
        /// <summary>
        /// Typed as object, so System.Text.Json deserializes this field as a JsonElement of any
        /// JSON shape.
        /// </summary>
        [JsonPropertyName("vn")]
        public object vn { get; set; }
    }
}
