/*
 * Carries the liquid sensor's on/off flag under the JSON name "enable".
 */
using System.Text.Json.Serialization;

namespace Drivers.SollaNo.Model
{
    public class LiquidSensorConfigModel
    {
        [JsonPropertyName("enable")]
        public bool enable { get; set; }
    }
}
