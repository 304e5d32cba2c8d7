/*
 * Shares one .NET format string for floating-point numbers.
 */
namespace Telvanex.Shared.Units {
    public static class FloatingPointFormat {
        /// <summary>
        /// G3 keeps three significant digits: 1234.5 prints as 1.23E+03.
        /// </summary>
        public const string Format = "G3";        
    }
}
