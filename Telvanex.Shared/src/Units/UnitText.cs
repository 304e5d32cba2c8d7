using System.Globalization;

namespace Telvanex.Shared.Units;

/// <summary>
/// Shared unit-string handling of the value types: a unit is a symbol and its factor to the stored
/// SI value. Numbers are written "0.###" and read in the current culture, as the older unit types do.
/// </summary>
internal static class UnitText
{
    /// <summary>
    /// Uses the first unit (largest factor first) the magnitude reaches, else the last one. Zero is
    /// written in the unit whose factor is 1, or the first unit.
    /// </summary>
    internal static string Format(double si, (string Symbol, double Factor)[] units)
    {
        var abs = Math.Abs(si);
        if (abs == 0)
        {
            return "0 " + units.FirstOrDefault(u => u.Factor == 1, units[0]).Symbol;
        }
        var unit = units.FirstOrDefault(u => abs >= u.Factor, units[^1]);
        return Format(si, unit);
    }

    internal static string Format(double si, (string Symbol, double Factor) unit)
    {
        return $"{si / unit.Factor:0.###} {unit.Symbol}";
    }

    /// <summary>
    /// The longest matching symbol wins, so "mm" is not read as "m" and "kHz" not as "Hz". The
    /// symbol must follow a number; a null or unit-less string gives false.
    /// </summary>
    internal static bool TryParse(string unitString, (string Symbol, double Factor)[] units, out double si)
    {
        si = 0;
        if (unitString == null)
        {
            return false;
        }
        var text = unitString.Trim();
        foreach (var unit in units.OrderByDescending(u => u.Symbol.Length))
        {
            if (text.EndsWith(unit.Symbol, StringComparison.Ordinal))
            {
                var number = text[..^unit.Symbol.Length];
                if (!double.TryParse(number, NumberStyles.Float, CultureInfo.CurrentCulture, out var v))
                {
                    return false;
                }
                si = v * unit.Factor;
                return true;
            }
        }
        return false;
    }

    internal static T Parse<T>(string unitString, (string Symbol, double Factor)[] units, Func<double, T> create, string name)
    {
        if (!TryParse(unitString, units, out var si))
        {
            throw new FormatException($"Invalid {name} format: '{unitString}'");
        }
        return create(si);
    }
}
