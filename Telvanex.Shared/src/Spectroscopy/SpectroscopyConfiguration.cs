/*
 * Ordered collection of spectroscopy phases plus an optional factory delegate for user settings,
 * with a name/action/axis descriptor record.
 */
using System.Collections.ObjectModel;
using Telvanex.Shared.Units;
using System.Linq;
using System;


namespace Telvanex.Shared.Spectroscopy;
public class SpectroscopyConfiguration : Collection<ISpectroscopyPhase>
{
    public SpectroscopyConfiguration() : base()
    {
    }

    /// <summary>
    /// Collection&lt;T&gt; wraps the given list rather than copying it, so later changes to that
    /// list show through.
    /// </summary>
    public SpectroscopyConfiguration(IList<ISpectroscopyPhase> items) : base(items)
    {
    }

    public SpectroscopyConfiguration(IList<ISpectroscopyPhase> items, Func<IEditorList<QuantifiedValue>>? userSettingsInit)
        : this(items)
    {
        UserSettingsInit = userSettingsInit;
    }

    public Func<IEditorList<QuantifiedValue>>? UserSettingsInit {get;}

    /// <summary>
    /// Each phase is copied, but the settings delegate is shared.
    /// </summary>
    public SpectroscopyConfiguration Copy() => new(this.Select(x => x.Copy()).ToList(), UserSettingsInit);
}

public class SpectroscopyPhaseDescriptor
{
    public SpectroscopyPhaseDescriptor(string name, string actionText, string axisName)
    {
        this.Name = name;
        this.ActionText = actionText;
        this.AxisName = axisName;
    }

    public string Name { get; }

    public string ActionText { get; }

    public string AxisName {get;}
}
