using System;
using System.Collections.Generic;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Provides quick settings.
    /// </summary>
    public interface IHaveQuickSettings {
        /// <summary>
        /// Fired when the quick settings changed.
        /// </summary>
        event EventHandler<QuickSettingsChangedArgs> QuickSettingsChanged;
        /// <summary>
        /// The quick settings.
        /// </summary>
        IEnumerable<QuickSetting> QuickSettings { get; }
    }
}
