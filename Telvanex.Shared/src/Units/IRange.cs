namespace Telvanex.Shared.Units {
    /// <summary>
    /// Bounds are inclusive of Min and Max. Increment is null when values need not snap to steps.
    /// </summary>
    public interface IRange<T> where T : struct, System.IComparable<T> {
        T Min { get; }
        T Max { get; }
        System.Nullable<T> Increment { get; }
        System.Nullable<T> IncrementMouseWheel { get; } 
        /// <summary>
        /// Will throw an exception if the value is out of range
        /// </summary>
        /// <param name="value"></param>
        void EnsureIsWithinRange(T value);
        /// <summary>
        /// Checks if the value is valid.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        bool IsWithinRange(T value);

        /// <summary>
        /// Maps an out-of-range value onto the nearest bound instead of throwing, unlike
        /// EnsureIsWithinRange.
        /// </summary>
        T Coerce(T value);
    }
}
