using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// rp - reservoir pressure
    /// rv - reservoir vacuum
    /// </summary>
    public class ResservoirPressureModel
    {
        /// <summary>
        /// Target pressure of reservoir
        /// </summary>
        [JsonPropertyName("rp")]
        public float rp { get; set; }

        /// <summary>
        /// Target vacuum of reservoir
        /// </summary>
        [JsonPropertyName("rv")]
        public float rv { get; set; }
    }
}
