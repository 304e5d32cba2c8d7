using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// Checksum(in CRC-32 format) together with filename
    /// </summary>
    public class PreviouslyStoredDataModel
    {
        /// <summary>
        /// Checksum
        /// </summary>
        [JsonPropertyName("crc32")]
        public uint crc32 { get; set; }

        /// <summary>
        /// Filename
        /// </summary>
        [JsonPropertyName("filename")]
        public string filename { get; set; }
    }
}
