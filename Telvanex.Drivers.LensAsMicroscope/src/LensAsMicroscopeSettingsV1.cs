/*
 * Settings of the lens-as-microscope driver, made of a calibrated lens that is stored as XML under
 * a driver id and a live lens current. The constructor installs a default lens through SetLens,
 * ReadXml replaces it from the stored element, and WriteXml writes it back only for global
 * settings. SetLens keeps MagnifyingLens and TargetLens in step, and changes to the current reach
 * the driver only after BindTo.
 */
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Drivers;

/// <summary>
/// Settings of <see cref="LensAsMicroscopeDriver"/>: the calibrated lens (stored, for the driver
/// id it was written by) and the lens current (live, synchronised with the lens).
/// </summary>
public sealed class LensAsMicroscopeSettingsV1 : IMicroscopeSettings
{
    private const string RootTag = nameof(LensAsMicroscopeSettingsV1);
    private const string DriverIdAttribute = "DriverId";
    private const string LensTag = nameof(MagnifyingLens);

    private readonly string driverId;

    public LensAsMicroscopeSettingsV1(string driverId)
    {
        this.driverId = driverId;
        // A default lens with magnification 1 keeps MagnifyingLens and TargetLens non-null before
        // any ReadXml, and ReadXml reuses its name when the stored element has none.
        SetLens(new OptotuneLens("Optotune lens", 1));
    }

    internal OptotuneLens MagnifyingLens { get; private set; } = null!;

    public QuantifiedSelectionR<LensInfo> TargetLens { get; private set; } = null!;

    public QuantifiedValueT<Current> ActualCurrent { get; } = new QuantifiedValueCurrent("Lens Current", Current.FromMilliAmp(0), SynchStrategies.SynchAndWaitForResynch);

    public IEnumerable<QuantifiedValue> List => new QuantifiedValue[] { ActualCurrent };

    public bool GlobalConfigChanged => false;

    /// <summary>
    /// True for a settings block of this type written for the driver with this id.
    /// </summary>
    public static bool CanRead(XmlNode node, string driverId)
    {
        // Both the element name and the DriverId attribute must match, so settings written for
        // another driver id are not read.
        return node.Name == RootTag && node.Attributes?[DriverIdAttribute]?.Value == driverId;
    }

    /// <summary>
    /// Changes made to the current control are sent to the lens.
    /// </summary>
    internal void BindTo(LensAsMicroscopeDriver driver)
    {
        ActualCurrent.SynchRequired += driver.SetCurrent;
    }

    public void SetActualLensMagnification(LensInfo lensInfo, double? actualMagnification)
    {
        // This writes onto the given lens object itself; when that object is MagnifyingLens, the
        // next global WriteXml saves the value.
        lensInfo.ActualMagnification = actualMagnification;
    }

    public string GetDriverId() => driverId;

    public XmlSchema? GetSchema() => null;

    public void ReadXml(XmlReader reader)
    {
        if (reader.Name != RootTag)
        {
            throw new SerializationException("Unexpected start tag '" + reader.Name + "' during deserialization of " + RootTag);
        }

        // This moves to the first lens element below the root. Without one, the current lens
        // stays. A missing Magnification attribute makes double.Parse throw, and the invariant
        // culture matches the format WriteXml uses.
        if (reader.ReadToDescendant(LensTag))
        {
            var actual = reader.GetAttribute(nameof(LensInfo.ActualMagnification));
            SetLens(new OptotuneLens(
                reader.GetAttribute(nameof(LensInfo.Name)) ?? MagnifyingLens.Name,
                double.Parse(reader.GetAttribute(nameof(LensInfo.Magnification))!, CultureInfo.InvariantCulture),
                actual == null ? null : double.Parse(actual, CultureInfo.InvariantCulture)));
        }
    }

    public void WriteXml(XmlWriter writer, DriverSettingsType type)
    {
        // Only global settings carry the lens; any other type writes nothing at all, not even the
        // root element.
        if (type != DriverSettingsType.Global)
        {
            return;
        }

        writer.WriteStartElement(RootTag);
        writer.WriteAttributeString(DriverIdAttribute, driverId);
        writer.WriteStartElement(LensTag);
        writer.WriteAttributeString(nameof(LensInfo.Name), MagnifyingLens.Name);
        writer.WriteAttributeString(nameof(LensInfo.Magnification), MagnifyingLens.Magnification.ToString(CultureInfo.InvariantCulture));
        // A null measured magnification is left out, and ReadXml turns the missing attribute back
        // into null.
        if (MagnifyingLens.ActualMagnification.HasValue)
        {
            writer.WriteAttributeString(nameof(LensInfo.ActualMagnification), MagnifyingLens.ActualMagnification.Value.ToString(CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes nothing; output goes through the overload that takes DriverSettingsType.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
    }

    internal void SetLens(OptotuneLens lens)
    {
        MagnifyingLens = lens;
        // TargetLens is rebuilt as a selection whose only choice is this lens, so code still
        // holding the previous TargetLens object keeps the old lens.
        TargetLens = new QuantifiedSelectionR<LensInfo>("Lens", lens, new LensInfo[] { lens });
    }
}
