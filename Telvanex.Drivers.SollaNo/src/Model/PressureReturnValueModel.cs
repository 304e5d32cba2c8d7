using System;
using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Batch of pressure frames. count is sent separately from data, so it should agree with
    /// data.Length.
    /// </summary>
    public class PressureReturnValueModel {
        /// <summary>
        /// Current state
        /// </summary>
        [JsonPropertyName("curState")]
        public uint curState { get; set; }
        /// <summary>
        /// Array of PressureDataModel which describes one data frame each
        /// </summary>
        [JsonPropertyName("data")]
        public PressureDataModel[] data { get; set; }

        /// <summary>
        /// How many frames are contained
        /// </summary>
        [JsonPropertyName("count")]
        public uint count { get; set; }

        /// <summary>
        /// Index of last received frame
        /// </summary>
        [JsonPropertyName("lastId")]
        public int lastId { get; set; }

        /// <summary>
        /// Pressure response lag
        /// </summary>
        [JsonPropertyName("lag")]
        public uint lag { get; set; }
    }
}
