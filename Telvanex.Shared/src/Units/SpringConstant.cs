/*
 * Represents a spring constant stored as one double in newtons per meter, with factories from
 * milli- and micronewtons per meter, scalar and pairwise arithmetic, and ordering on the stored
 * value. ToUnitString formats the value with a unit suffix chosen by magnitude. TryParse reads
 * such a suffixed string back, and FromUnitString wraps it and throws on failure. Formatting and
 * parsing share the four suffix constants.
 */
using System.Diagnostics;
namespace Telvanex.Shared.Units;


[DebuggerDisplay("{ToUnitString()}")]
public struct SpringConstant : IComparable<SpringConstant>
{
	private const string NEWTON_PER_METER = "N/m";
	private const string MILLINEWTON_PER_METER = "mN/m";
	private const string MICRONEWTON_PER_METER = "µN/m";
	private const string NANONEWTON_PER_METER = "nN/m";
	private readonly double newtonPerMeter;

	private SpringConstant(double newtonPerMeter)
	{
		this.newtonPerMeter = newtonPerMeter;
	}

	public static SpringConstant FromNewtonPerMeter(double newtonPerMeter)
	{
		return new SpringConstant(newtonPerMeter);
	}

	public static SpringConstant FromMillinewtonPerMeter(double millinewtonPerMeter)
	{
		return FromNewtonPerMeter(millinewtonPerMeter * 1e-3);
	}

	public static SpringConstant FromMicronewtonPerMeter(double micronewtonPerMeter)
	{
		return FromNewtonPerMeter(micronewtonPerMeter * 1e-6);
	}

	public double ToSI()
	{
		return newtonPerMeter;
	}

	public double TomiliNewtonPerMeter()
	{
		return newtonPerMeter * 1000.0;
	}

	public double ToMicroNPerMeter()
	{
		return newtonPerMeter * 1e6;
	}

	public static SpringConstant operator *(SpringConstant p, double d)
	{
		return FromNewtonPerMeter(p.newtonPerMeter * d);
	}

	public static SpringConstant operator /(SpringConstant p, double d)
	{
		return FromNewtonPerMeter(p.newtonPerMeter / d);
	}

	public static SpringConstant operator +(SpringConstant p1, SpringConstant p2)
	{
		return SpringConstant.FromNewtonPerMeter(p1.newtonPerMeter + p2.newtonPerMeter);
	}

	public static SpringConstant operator -(SpringConstant p1, SpringConstant p2)
	{
		return SpringConstant.FromNewtonPerMeter(p1.newtonPerMeter - p2.newtonPerMeter);
	}

	public static bool operator <(SpringConstant p1, SpringConstant p2)
	{
		return p1.CompareTo(p2) < 0;
	}

	public static bool operator >(SpringConstant p1, SpringConstant p2)
	{
		return p1.CompareTo(p2) > 0;
	}

	public static SpringConstant FromUnitString(string unitString)
	{
		// Any string TryParse rejects, including one with no recognised suffix or an unparsable
		// number, becomes a FormatException here.
		var parseResult = TryParse(unitString, out var sc);
		if (parseResult)
		{
			return sc;
		}
		else
		{
			throw new FormatException("Invalid format");
		}
	}

	public override string ToString()
	{
		return ToUnitString();
	}

	public string ToUnitString()
	{
		var abs = Math.Abs(newtonPerMeter);
		// Uses the same units as the parser's suffixes. 0.0025 N/m fails the first test, passes
		// the second and prints as 2.5 mN/m. Zero prints as 0 N/m, and only tiny nonzero values
		// reach nN/m.
		if (abs >= 0.01)
		{
			return $"{this.newtonPerMeter:0.###} " + NEWTON_PER_METER;
		}

		if (abs > 0.00001)
		{
			return $"{this.newtonPerMeter * 1000.0:0.###} " + MILLINEWTON_PER_METER;
		}

		if (abs > 0.00000001)
		{
			return $"{this.newtonPerMeter * 1e6:0.###} " + MICRONEWTON_PER_METER;
		}

		if (abs == 0.0)
		{
			return $"0 "+NEWTON_PER_METER;
		}

		return $"{this.newtonPerMeter * 1e9:0.###} " + NANONEWTON_PER_METER;
	}

	public static bool TryParse(string unitString, out SpringConstant s)
	{
		s = default;
		string unitPart = null;
		double multiplySi = 0.0;
		// Longer suffixes are tried first because each of them also ends in N/m. Testing N/m first
		// would leave a prefix letter in the number part, such as "2.5 m" from "2.5 mN/m", and the
		// parse would fail.
		if (unitString.EndsWith(NANONEWTON_PER_METER, StringComparison.InvariantCultureIgnoreCase))
		{
			multiplySi = 1e-9;
			unitPart = unitString.Substring(0, unitString.Length - NANONEWTON_PER_METER.Length);
		}
		else if (unitString.EndsWith(MICRONEWTON_PER_METER, StringComparison.InvariantCultureIgnoreCase))
		{
			multiplySi = 1e-6;
			unitPart = unitString.Substring(0, unitString.Length - MICRONEWTON_PER_METER.Length);
		}
		else if (unitString.EndsWith(MILLINEWTON_PER_METER, StringComparison.InvariantCultureIgnoreCase))
		{
			multiplySi = 1e-3;
			unitPart = unitString.Substring(0, unitString.Length - MILLINEWTON_PER_METER.Length);
		}
		else if (unitString.EndsWith(NEWTON_PER_METER, StringComparison.InvariantCultureIgnoreCase))
		{
			multiplySi = 1.0;
			unitPart = unitString.Substring(0, unitString.Length - NEWTON_PER_METER.Length);
		}

		// Either no suffix matched or only the suffix was given, as in "N/m", so there is no
		// number to read.
		if (string.IsNullOrEmpty(unitPart))
		{
			return false;
		}

		// Float style allows surrounding whitespace, so the "2.5 " left before mN/m parses with
		// the current culture's decimal separator and is then scaled to 0.0025 N/m.
		var parseResult = double.TryParse(unitPart, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value);
		if (!parseResult)
		{
			return false;
		}

		value = value * multiplySi;
		s = new SpringConstant(value);
		return true;
	}

	public int CompareTo(SpringConstant other)
	{
		return this.newtonPerMeter.CompareTo(other.newtonPerMeter);
	}
}
