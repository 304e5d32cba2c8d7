using System;
using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Pressure pulse sequence run rep times, from start pressure sp to end pressure ep. rep is a
    /// signed int while RepetitionAndPulseModel.rep is unsigned. st may be null; with default
    /// options it is then written as JSON null.
    /// </summary>
    public class PressureSequenceModel
    {
        /// <summary>
        /// Sequence id
        /// </summary>
        [JsonPropertyName("id")]
        public uint id { get; set; }

        /// <summary>
        /// How many times sequence must be repeated.
        ///</summary>
        [JsonPropertyName("rep")]
        public int rep { get; set; }

        /// <summary>
        /// Array of PulseModel, each declaring one pulse/hold.
        /// </summary>
        [JsonPropertyName("pulses")]
        public PulseModel[] pulses { get; set; }

        /// <summary>
        /// Initial outlet pressure
        /// </summary>
        [JsonPropertyName("sp")]
        public float sp { get; set; }

        /// <summary>
        /// Final outlet pressure
        /// </summary>
        [JsonPropertyName("ep")]
        public float ep { get; set; }

        /// <summary>
        /// Optional trigger data.
        /// </summary>
        [JsonPropertyName("st")]
        public TriggerModel? st { get; set; }
    }
}
