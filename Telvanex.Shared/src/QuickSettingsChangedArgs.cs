/*
 * Event data telling listeners whether quick settings were added or removed, with the affected
 * settings stored as the raiser passed them.
 */
using System;
using System.Collections.Generic;
using Telvanex.Shared.Units;

namespace Telvanex.Shared;

public class QuickSettingsChangedArgs : EventArgs
{
    public enum Action
    {
        Add,
        Remove
    }

    public Action ChangeAction { get; }
    public IEnumerable<QuickSetting> AffectedSettings { get; }

    public QuickSettingsChangedArgs(Action action, IEnumerable<QuickSetting> affectedSettings)
    {
        ChangeAction = action;
        AffectedSettings = affectedSettings;
    }
}
