using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Describes a trigger pre-requisite as a {type,duration} pair
    /// </summary>
    public class TriggerModel
    {
        /// <summary>
        /// Trigger type
        /// </summary>
        [JsonPropertyName("type")]
        public string type { get; set; }

        /// <summary>
        /// Trigger duration
        /// </summary>
        [JsonPropertyName("dur")]
        public uint dur { get; set; }

        /// <summary>
        /// Sole constructor, so deserialization binds the "type" and "dur" fields to these
        /// parameters by name.
        /// </summary>
        public TriggerModel(string type, uint dur) {
            this.type = type;
            this.dur = dur;
        }
    }
}
