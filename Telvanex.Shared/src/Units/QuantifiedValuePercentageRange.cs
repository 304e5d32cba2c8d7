namespace Telvanex.Shared.Units
{
    public partial class QuantifiedValuePercentage
    {
        /// <summary>
        /// The slider works in percent, in steps of the range's increment (1 % without one).
        /// </summary>
        public QuantifiedValuePercentage(string title, Percentage p, Range<Percentage> range, SynchStrategies strategy)
            : base(title, p, range, Percentage.FromPercent, x => x.Percent, range.Increment?.Percent ?? 1, strategy)
        {
        }

        /// <summary>
        /// The value in percent.
        /// </summary>
        public double NumericalValue => QuantifiedValue.Percent;
    }
}
