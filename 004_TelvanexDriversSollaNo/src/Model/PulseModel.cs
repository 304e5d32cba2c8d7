using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Declares one pulse/hold.
    /// </summary>
    public class PulseModel
    {
        /// <summary>
        /// Pulse target pressure
        /// </summary>
        [JsonPropertyName("tp")] public float tp { get; set; }

        /// <summary>
        /// Trigger condition model
        /// </summary>
        [JsonPropertyName("trg")] public TriggerModel trg { get; set; }

        /// <summary>
        /// Sole constructor, so deserialization binds the trg and tp fields to _trigger and _tp by
        /// case-insensitive name match.
        /// </summary>
        public PulseModel(TriggerModel _trigger, float _tp)
        {
            this.tp = _tp;
            this.trg = _trigger;
        }
    }
}
