using System;
using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model {
    /// <summary>
    /// Pressure controller mode
    /// </summary>
    public class Mode
        {
            /// <summary>
            /// Controller mode
            /// </summary>
            [JsonPropertyName("mode")]
            public String mode { get; set; }
        }
}
