/*
 * Holds an unsigned brightness level, serialized under the JSON key "brightness".
 */
using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    public class BrightnessModel {
        [JsonPropertyName("brightness")]
        public uint brightness { get; set; }
    }
} 
