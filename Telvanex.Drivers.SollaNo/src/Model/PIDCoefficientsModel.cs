using System.Text.Json.Serialization;

namespace Telvanex.Drivers.SollaNo.Model
{
    /// <summary>
    /// PID tuning values sent and read as floats under kp, ki and kd.
    /// </summary>
    public class PIDCoefficientsModel
    {
        /// <summary>
        /// PID proportional coefficient
        /// </summary>
        [JsonPropertyName("kp")]
        public float kp { get; set; }
        /// <summary>
        /// PID integral coefficient
        /// </summary>
        [JsonPropertyName("ki")]
        public float ki { get; set; }
        /// <summary>
        /// PID differential coefficient
        /// </summary>
        [JsonPropertyName("kd")]
        public float kd { get; set; }

        /// <summary>
        /// Having only this constructor, deserialization binds the kp, ki and kd fields to KP, KI
        /// and KD by case-insensitive name match.
        /// </summary>
        public PIDCoefficientsModel(float KP, float KI, float KD)
        {
            this.kp = KP;
            this.ki = KI;
            this.kd = KD;
        }
    }
}
