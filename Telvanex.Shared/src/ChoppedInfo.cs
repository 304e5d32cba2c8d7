namespace Telvanex.Shared {
    /// <summary>
    /// One value a SignalStream hands to a client: a sample, or the mean of the samples since the
    /// last update with their variance (NaN for a single sample).
    /// </summary>
    public class ChoppedInfo<T> {
        public ChoppedInfo(T value, double variance) {
            Value = value;
            Variance = variance;
        }

        public T Value { get; }

        public double Variance { get; }
    }
}
