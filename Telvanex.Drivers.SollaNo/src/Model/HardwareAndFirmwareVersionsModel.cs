using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Hardware and Firmware versions
    /// </summary>
    public class HardwareAndFirmwareVersionsModel
    {
        /// <summary>
        /// Hardware version
        /// </summary>
        [JsonPropertyName("hw")]
        public object hw { get; set; }
        /// <summary>
        /// Carried as an unsigned integer under the JSON name "v".
        /// </summary>
        [JsonPropertyName("v")]
        public uint v { get; set; }
        /// <summary>
        /// Carried as an unsigned integer under the JSON name "m".
        /// </summary>
        [JsonPropertyName("m")]
        public uint m { get; set; }
        /// <summary>
        /// Firmware version
        /// </summary>
        [JsonPropertyName("fw")]
        public string fw { get; set; }
    }
}
