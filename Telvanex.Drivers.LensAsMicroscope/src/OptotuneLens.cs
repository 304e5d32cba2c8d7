/*
 * A lens with a fixed name and nominal magnification plus a settable measured magnification.
 * Equality and ordering use only the fixed values.
 */
using Telvanex.Shared;

namespace Telvanex.Drivers;

/// <summary>
/// The lens calibrated for the tunable lens used as microscope.
/// </summary>
internal sealed class OptotuneLens : LensInfo
{
    public OptotuneLens(string name, double magnification, double? actualMagnification = null)
    {
        Name = name;
        Magnification = magnification;
        ActualMagnification = actualMagnification;
    }

    public double Magnification { get; }

    public string Name { get; }

    public double? ActualMagnification { get; set; }

    /// <summary>
    /// ActualMagnification is ignored here, so a recalibrated lens still equals its stored entry.
    /// </summary>
    public bool Equals(LensInfo? other) => other != null && other.Name == Name && other.Magnification == Magnification;

    public int CompareTo(LensInfo? other) => other == null ? 1 : Magnification.CompareTo(other.Magnification);

    public override string ToString() => Name;
}
