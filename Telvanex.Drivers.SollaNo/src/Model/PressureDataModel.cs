using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// One data frame; tp is the requested pressure and fp the measured one, so fp minus tp gives
    /// the tracking error.
    /// </summary>
    public class PressureDataModel {
        /// <summary>
        /// State of the machine
        /// </summary>
        [JsonPropertyName("state")]
        public uint state { get; set; }

        /// <summary>
        /// Current target pressure of the machine, e.g. pressure that is intended to be reached
        /// </summary>
        [JsonPropertyName("tp")]
        public float tp { get; set; }

        /// <summary>
        /// Measured pressure, e.g. the one that is really reached
        /// </summary>
        [JsonPropertyName("fp")]
        public float fp { get; set; }

        /// <summary>
        /// Flow value
        /// </summary>
        [JsonPropertyName("flow")]
        public float flow { get; set; }

    }
}
