/*
 * Represents a spatial frequency as one double held in inverse meters. Every factory, conversion
 * and operator either goes through FromSI or reads that field, so the stored value is always in
 * m⁻¹. Values add, subtract, scale by a plain number and order by the raw double. ToString shows
 * the value in the largest unit whose magnitude threshold it meets.
 */
namespace Telvanex.Shared.Units;

public readonly struct ReciprocalLength : IComparable<ReciprocalLength>
{
	private readonly double onePerMeter;

	private ReciprocalLength(double onePerMeter)
	{
		this.onePerMeter = onePerMeter;
	}

	public static ReciprocalLength FromSI(double onepermeter)
	{
		return new ReciprocalLength( onepermeter);
	}

	public static ReciprocalLength FromOnePermm(double onepermm)
	{
		// One per millimeter is a thousand per meter, so 2 mm⁻¹ is stored as 2000.
		return FromSI(onepermm * 1_000.0);
	}

	public static ReciprocalLength FromOnePerUm(double oneperum)
	{
		return FromSI(oneperum * 1e6);
	}

	public double ToSI()
	{
		return onePerMeter;
	}

	public double ToOnePermm()
	{
		return onePerMeter * 0.001;
	}

	public double ToOnePerUm()
	{
		return onePerMeter * 1e-6;
	}

	public static ReciprocalLength operator *(ReciprocalLength p, double d)
	{
		return FromSI(p.onePerMeter * d);
	}

	public static ReciprocalLength operator /(ReciprocalLength p, double d)
	{
		return FromSI(p.onePerMeter / d);
	}

	public static ReciprocalLength operator + (ReciprocalLength p1, ReciprocalLength p2)
	{
		return ReciprocalLength.FromSI(p1.onePerMeter + p2.onePerMeter);
	}

	public static ReciprocalLength operator - (ReciprocalLength p1, ReciprocalLength p2)
	{
		return ReciprocalLength.FromSI(p1.onePerMeter - p2.onePerMeter);
	}

	public static bool operator <(ReciprocalLength p1, ReciprocalLength p2)
	{
		return p1.CompareTo(p2) < 0;
	}

	public static bool operator >(ReciprocalLength p1, ReciprocalLength p2)
	{
		return p1.CompareTo(p2) > 0;
	}

	public override string ToString()
	{
		return ToUnitString();
	}

	public string ToUnitString()
	{
		var abs = Math.Abs(onePerMeter);
		
		// Picks the unit by magnitude: 2500 m⁻¹ reaches the 1e3 branch and prints as 2.5 mm⁻¹,
		// while magnitudes below 1e-5 m⁻¹ print as zero.
		if(abs >= 1e9)
		{
			return $"{onePerMeter * 1e-9:0.###} nm⁻¹";
		}
		else if (abs >= 1e6)
		{
			return $"{onePerMeter * 1e-6:0.###} µm⁻¹";
		}
		else if (abs >= 1e3)
		{
			return $"{onePerMeter * 1e-3:0.###} mm⁻¹";
		}
		else if (abs >= 1)
		{
			return $"{onePerMeter:0.###} m⁻¹";
		}
		else if (abs >= 1e-5)
		{
			return $"{onePerMeter * 1000.0:0.###} km⁻¹";
		}
		else
		{
			return $"0 m⁻¹";
		}

	}

	public int CompareTo(ReciprocalLength other)
	{
		return onePerMeter.CompareTo(other.onePerMeter);
	}
}
