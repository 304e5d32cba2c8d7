namespace Telvanex.Classes
{
    /// <summary>
    /// Algorithms used to calculate image sharpness.
    /// </summary>
    public enum SharpnessAlgorithm
    {
        /// <summary>
        /// Tenengrad is 0 and the default choice.
        /// </summary>
        Tenengrad,
        BrightnessChange
    }
}
