using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Target pressure to set
    /// </summary>
    public class TargetPressureModel
    {
        /// <summary>
        /// Outlet pressure value to build.
        /// </summary>
        [JsonPropertyName("tp")]
        public float tp { get; set; }
    }
}
