using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Body that switches the flow sensor on or off through the "enable" field.
    /// </summary>
    public class FlowSensorConfigModel {
        /// <summary>
        /// Is flow sensor enabled 
        /// </summary>
        [JsonPropertyName("enable")]
        public bool enable { get; set; }
    }
}
