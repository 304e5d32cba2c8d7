using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Error reply from the device; each property maps to the JSON field of the same name.
    /// </summary>
    public class ErrorModel {
        /// <summary>
        /// Error category
        /// </summary>
        [JsonPropertyName("type")]
        public uint type { get; set; }

        /// <summary>
        /// Supplementary message
        /// </summary>
        [JsonPropertyName("msg")]
        public string msg { get; set; }

        /// <summary>
        /// Error code if present
        /// </summary>
        [JsonPropertyName("code")]
        public uint code { get; set; }

        /// <summary>
        /// Error argument, if one was returned
        /// </summary>
        [JsonPropertyName("arg")]
        public string arg { get; set; }

        /// <summary>
        /// Source field, carried as a string exactly as the device sends it.
        /// </summary>
        [JsonPropertyName("src")]
        public string src { get; set; }
    }
}
