/*
 * Carries a float operating frequency, serialized under the JSON key "frequency".
 */
using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    public class FrequencyModel {
        /// <summary>
        /// Operating frequency setting
        /// </summary>
        [JsonPropertyName("frequency")]
        public float frequency { get; set; }
    }
}
