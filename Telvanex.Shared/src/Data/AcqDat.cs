using System;

namespace Telvanex.Shared.Data
{
    /// <summary>
    /// One ADC channel.
    /// </summary>
    public class AcqDat
    {
        /// <summary>
        /// Signal name used for the deflection channel.
        /// </summary>
        public const string DeflectionSignal = "d";

        /// <summary>
        /// The array is stored by reference, not copied, so any later change to the caller's array
        /// shows through Data.
        /// </summary>
        public AcqDat(string signalName, double[] data)
        {
            SignalName = signalName;
            Data = data;
        }

        /// <summary>
        /// Name of the signal represented by the data.
        /// </summary>
        public string SignalName { get; }

        /// <summary>
        /// Array with raw ADC data.
        /// </summary>
        public double[] Data { get; }
    }
}
