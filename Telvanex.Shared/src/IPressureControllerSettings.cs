using System.Xml.Serialization;
using Telvanex.Shared.Units;

namespace Telvanex.Shared;

public interface IPressureControllerSettings : IDriverSettings, IXmlSerializable
{
    QuantifiedValuePressure PressureStepPositive { get; }
    QuantifiedValuePressure PressureStepNegative { get; }
    QuantifiedValueTime TimeStepPositive { get; }
    QuantifiedValueTime TimeStepNegative { get; }
    /// <summary>
    /// Valve is opened to this pressure when <see cref="IPressureControllerDriver"/> is in idle mode
    /// </summary>
    QuantifiedValuePressure IdlePressure { get; }
    QuantifiedValueBool DoesChangePressureGradually { get; }

    /// <summary>
    /// Static interface member; implementations cannot override it, so this value applies to all of
    /// them.
    /// </summary>
    public static bool LogPressure => false;
}
