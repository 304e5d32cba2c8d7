/*
 * A data record for one ion tip, mapped by System.Text.Json to snake_case JSON names through
 * JsonPropertyName attributes; it has no behaviour of its own.
 */
using System.Text.Json.Serialization;

namespace Telvanex.Classes
{
    public class IontipIDModel
    {
        [JsonPropertyName("col_nr")]
        public int ColNr { get; set; }

        [JsonPropertyName("cyto_serial")]
        public string CytoSerial { get; set; }

        [JsonPropertyName("iontip_id")]
        public string IontipId { get; set; }

        /// <summary>
        /// The three QC flags are independent booleans, and nothing here keeps them mutually
        /// exclusive.
        /// </summary>
        [JsonPropertyName("is_qc_bad")]
        public bool IsQcBad { get; set; }

        [JsonPropertyName("is_qc_good")]
        public bool IsQcGood { get; set; }

        [JsonPropertyName("is_qc_test")]
        public bool IsQcTest { get; set; }

        [JsonPropertyName("location")]
        public string Location { get; set; }

        [JsonPropertyName("result")]
        public string Result { get; set; }

        [JsonPropertyName("row_nr")]
        public int RowNr { get; set; }

        [JsonPropertyName("tip_received")]
        public bool TipReceived { get; set; }

        [JsonPropertyName("wafer_short_name")]
        public string WaferShortName { get; set; }
    }
}
