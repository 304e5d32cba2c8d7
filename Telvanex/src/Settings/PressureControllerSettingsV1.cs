/*
 * Holds the settings that shape pressure regulation: step sizes and step times for rising and
 * falling pressure, an idle pressure, a gradual-change flag and a logging flag, each paired with a
 * display title and a valid range. Deserialize wraps an XmlNode in a reader and hands it to an
 * XmlSerializer for this type, while ReadXml walks the child elements and rebuilds each value with
 * its title and range. WriteXml with a settings type writes either the full set or only the idle
 * pressure, mirroring the List and ViewList properties. LogPressure is static, so reading any
 * instance changes it for every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telvanex.Shared;
using Telvanex.Shared.Units;

namespace Telvanex.Settings;

/// <summary>
/// Stores the information that defines how the CAP pressure is regulated.
/// </summary>
public class PressureControllerSettingsV1 : IPressureControllerSettings
{
    #region Constants
    /// <summary>
    /// Tag names come from nameof on the properties, so renaming a property also renames its XML
    /// element and previously saved files no longer match.
    /// </summary>
    private const string RootTag = nameof(PressureControllerSettingsV1);
    private const string PressureStepPositiveTag = nameof(PressureStepPositive);
    private const string PressureStepNegativeTag = nameof(PressureStepNegative);
    private const string TimeStepPositiveTag = nameof(TimeStepPositive);
    private const string TimeStepNegativeTag = nameof(TimeStepNegative);
    private const string IdlePressureTag = nameof(IdlePressure);
    private const string DoesChangePressureGraduallyTag = nameof(DoesChangePressureGradually);
    private const string LogPressureTag = nameof(LogPressure);
    #endregion
    
    #region Default Values
    public static Pressure DefaultIdlePressure = Pressure.FromMillibar(0);
    public static Pressure DefaultPressureStepPositive = Pressure.FromMillibar(20);
    /// <summary>
    /// The falling-pressure step is stored as a negative number, matching
    /// PressureStepRangeNegative, which spans -1000 to -1 mbar.
    /// </summary>
    public static Pressure DefaultPressureStepNegative = Pressure.FromMillibar(-20);
    public static Time DefaultTimeStep = Time.FromMilliseconds(50);
    public static bool DefaultDoesChangePressureGradually = true;
    #endregion
    
    #region Valid Value Ranges
    /// <summary>
    /// ReadXml attaches these ranges to the values it builds; the idle pressure may lie from -20 to
    /// 20 mbar around its 0 mbar default.
    /// </summary>
    public static Range<Pressure> IdlePressureRange = new(Pressure.FromMillibar(-20), Pressure.FromMillibar(20));
    public static Range<Time> TimeStepRange = new(Time.FromMilliseconds(10), Time.FromSeconds(1), Time.FromMilliseconds(1));
    public static Range<Pressure> PressureStepRangePositive = new(Pressure.FromMillibar(1), Pressure.FromMillibar(1000), Pressure.FromMillibar(1));
    public static Range<Pressure> PressureStepRangeNegative = new(Pressure.FromMillibar(-1000), Pressure.FromMillibar(-1), Pressure.FromMillibar(1));
    #endregion

    #region UI Viewable Values
    public const string PressureStepPositiveTitle = "Pressure Step (Positive Slope)";
    public const string PressureStepNegativeTitle = "Pressure Step (Negative Slope)";
    public const string TimeStepPositiveTitle = "Time Step (Positive Slope)";
    public const string TimeStepNegativeTitle = "Time Step (Negative Slope)";
    public const string IdlePressureTitle = "Idle Pressure";
    public const string DoesChangePressureGraduallyTitle = "Does Change Pressure Gradually";
    
    // ReSharper disable once UnusedMember.Global - Is enumerated for setting up the settings.
    public IEnumerable<QuantifiedValue> List
        => new QuantifiedValue[] 
        {
            PressureStepPositive,
            PressureStepNegative,
            TimeStepPositive,
            TimeStepNegative,
            IdlePressure,
            DoesChangePressureGradually,
        };

    // ReSharper disable once UnusedMember.Global - Value set and get through binding
    public IEnumerable<QuantifiedValue> ViewList
        => new[]
        {
            IdlePressure,
        };
    #endregion
    
    #region Settings Values
    public QuantifiedValuePressure PressureStepPositive { get; set; }
    public QuantifiedValuePressure PressureStepNegative { get; set; }
    public QuantifiedValueTime TimeStepPositive { get; set; }
    public QuantifiedValueTime TimeStepNegative { get; set; }
    public QuantifiedValuePressure IdlePressure { get; set; }
    public QuantifiedValueBool DoesChangePressureGradually { get; set; }
    /// <summary>
    /// Static, so it is shared by all instances; it is written in the Default block but is not part
    /// of List or ViewList.
    /// </summary>
    public static bool LogPressure { get; set; }
    #endregion

    #region IDriverSettings Implementation
    /// <summary>
    /// Always reports a change, whatever the values.
    /// </summary>
    public bool GlobalConfigChanged => true;
    public static PressureControllerSettingsV1 Deserialize(XmlNode node)
    {
        // A null node is rejected before any reader is created.
        if (node == null)
            throw new ArgumentNullException(nameof(node));
        
        using var reader = new XmlNodeReader(node);
        reader.EnforceRead();
        // ReSharper disable once AssignNullToNotNullAttribute - cannot be null, since the object is created.
        XmlSerializer serializer = new(typeof(PressureControllerSettingsV1));
        return (PressureControllerSettingsV1)serializer.Deserialize(reader);
    }

    public void ReadXml(XmlReader reader)
    {
        // The reader must already sit on this type's root start tag.
        if (reader.Name != RootTag)
            throw new SerializationException(
                "Unexpected start tag '" + reader.Name + "' during deserialization of " + RootTag);

        // A self-closing root element returns without assigning any property.
        if (reader.IsEmptyElement)
            return;

        // read next element
        if (!reader.Read())
            throw new SerializationException("Could not consume start tag of settings block");

        // ReSharper disable once InvertIf
        if (reader.NodeType == XmlNodeType.EndElement)
            return;

        // Each pass expects the reader on a child start tag. For an IdlePressure element, curName
        // is "IdlePressure", the next Read moves to its text node, Value supplies the text, and
        // the two Reads at the bottom step past the end tag onto the next sibling or the root end
        // tag.
        do
        {
            var curName = reader.Name;

            if (!reader.Read())
                throw new SerializationException("Unexpected end of stream detected when trying to consume wrapper start tag");

            // Tags not listed here are skipped silently, so unknown elements do not stop parsing.
            switch (curName)
            {
                case PressureStepPositiveTag:
                    PressureStepPositive = new QuantifiedValuePressure(PressureStepPositiveTitle, Pressure.FromUnitString(reader.Value), PressureStepRangePositive);
                    break;
                case PressureStepNegativeTag:
                    PressureStepNegative = new QuantifiedValuePressure(PressureStepNegativeTitle, Pressure.FromUnitString(reader.Value), PressureStepRangeNegative);
                    break;
                case TimeStepPositiveTag:
                    TimeStepPositive = new QuantifiedValueTime(TimeStepPositiveTitle, Time.FromUnitString(reader.Value), TimeStepRange);
                    break;
                case TimeStepNegativeTag:
                    TimeStepNegative = new QuantifiedValueTime(TimeStepNegativeTitle, Time.FromUnitString(reader.Value), TimeStepRange);
                    break;
                case IdlePressureTag:
                    IdlePressure = new QuantifiedValuePressure(IdlePressureTitle, Pressure.FromUnitString(reader.Value), IdlePressureRange);
                    break;
                case DoesChangePressureGraduallyTag:
                    // bool.Parse ignores case, so the "True"/"False" text produced by
                    // bool.ToString in WriteXml reads back.
                    DoesChangePressureGradually = new QuantifiedValueBool(DoesChangePressureGraduallyTitle, bool.Parse(reader.Value));
                    break;
                case LogPressureTag:
                    // Assigning the static flag here changes it for every instance, not just the
                    // one being read.
                    LogPressure = bool.Parse(reader.Value);
                    break;
            }
            // The first Read moves from the text node to the element's end tag.
            if (!reader.Read())
                throw new SerializationException("Unexpected end of stream detected when trying to consuming wrapper end tag");
            // Only when that end tag is reached is one more Read needed to land on the next
            // sibling or the root end tag that ends the loop.
            if (reader.NodeType == XmlNodeType.EndElement && !reader.Read())
                throw new SerializationException("Unexpected end of stream detected when trying to consuming wrapper end tag");
        } while (!(reader.Name == RootTag && reader.NodeType == XmlNodeType.EndElement));
    }

    /// <summary>
    /// The type selects the subset: Default writes every setting except IdlePressure, View writes
    /// only IdlePressure, and any other value writes nothing.
    /// </summary>
    public void WriteXml(XmlWriter writer, DriverSettingsType type)
    {
        switch (type)
        {
            case DriverSettingsType.Default:
                writer.WriteStartElement(RootTag);
                    
                writer.WriteElementString(PressureStepPositiveTag, PressureStepPositive.QuantifiedValue.ToUnitString());
                writer.WriteElementString(PressureStepNegativeTag, PressureStepNegative.QuantifiedValue.ToUnitString());
                writer.WriteElementString(TimeStepPositiveTag, TimeStepPositive.QuantifiedValue.ToUnitString());
                writer.WriteElementString(TimeStepNegativeTag, TimeStepNegative.QuantifiedValue.ToUnitString());
                // Writes the selected value rather than a unit string, since this value is a plain
                // bool.
                writer.WriteElementString(DoesChangePressureGraduallyTag, DoesChangePressureGradually.SelectedValue.ToString());
                writer.WriteElementString(LogPressureTag, LogPressure.ToString());
                    
                writer.WriteEndElement();
                break;
            case DriverSettingsType.View:
                writer.WriteStartElement(RootTag);
                    
                writer.WriteElementString(IdlePressureTag, IdlePressure.QuantifiedValue.ToUnitString());
                    
                writer.WriteEndElement();
                break;
        }
    }

    /// <summary>
    /// Writes nothing; output goes through the overload that takes a DriverSettingsType.
    /// </summary>
    public void WriteXml(XmlWriter writer) { }
    /// <summary>
    /// No schema is provided; null is returned.
    /// </summary>
    public XmlSchema GetSchema() { return null; }
    #endregion
}
