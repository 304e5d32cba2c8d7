using System.Globalization;

namespace Telvanex.Shared.Units;

/// <summary>
/// A quantified plain number (double, int, ushort, byte, float...), written and read as the number
/// alone in the current culture.
/// </summary>
public class QuantifiedValueType<T> : QuantifiedValueT<T> where T : struct, IComparable<T>, IConvertible
{
    public QuantifiedValueType(string title, T value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
    }

    public QuantifiedValueType(string title, T value, Range<T> range, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, range, strategy)
    {
    }

    protected override T FromUnitString(string unitString) => (T)Convert.ChangeType(unitString.Trim(), typeof(T), CultureInfo.CurrentCulture);

    protected override string ToUnitString(T t) => t.ToString(CultureInfo.CurrentCulture);
}
