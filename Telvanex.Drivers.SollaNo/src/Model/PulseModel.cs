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
        /// Parameterless constructor; deserialization fills trg and tp through their setters.
        /// </summary>
        public PulseModel()
        {
        }

        /// <summary>
        /// Constructs a pulse from a trigger condition and a target pressure.
        /// </summary>
        public PulseModel(TriggerModel _trigger, float _tp)
        {
            this.tp = _tp;
            this.trg = _trigger;
        }
    }
}
