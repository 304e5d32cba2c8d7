using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Outlet pressure limits; nothing here enforces that min stays below max.
    /// </summary>
    public class PressureRangeModel {
        /// <summary>
        /// Min value of outlet pressure
        /// </summary>
        [JsonPropertyName("min")]
        public float min { get; set; }

        /// <summary>
        /// Max value of outlet pressure
        /// </summary>
        [JsonPropertyName("max")]
        public float max { get; set; }
    }
}
