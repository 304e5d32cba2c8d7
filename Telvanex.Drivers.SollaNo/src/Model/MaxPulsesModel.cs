using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Device limit on pulses per sequence, worth checking before sending a PressureSequenceModel.
    /// </summary>
    public class MaxPulsesModel
    {
        /// <summary>
        /// How many pulses a sequence can have
        /// </summary>
        [JsonPropertyName("maxPulses")]
        public uint maxPulses { get; set; }
    }
}
