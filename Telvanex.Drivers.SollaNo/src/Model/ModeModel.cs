using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Unlike Mode, this also carries the drain flag, which is serialized even when false.
    /// </summary>
    public class ModeModel
    {
        /// <summary>
        /// Controller mode
        /// </summary>
        [JsonPropertyName("mode")]
        public string mode { get; set; } 
        /// <summary>
        /// Drain reservoir
        /// </summary>
        [JsonPropertyName("drain")]
        public bool drain { get; set; } 
    }
}
