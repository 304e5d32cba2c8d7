/*
 * A named phase with read-only settings and an editable user-settings list, duplicated via Copy.
 */
using System.Collections.Generic;
using Telvanex.Shared.Units;

namespace Telvanex.Shared.Spectroscopy {
    public interface ISpectroscopyPhase { 
        string Name { get; set; }
        IEnumerable<QuantifiedValue> Settings { get; }
        IEditorList<QuantifiedValue> UserSettings { get; set; }
        ISpectroscopyPhase Copy();
    }
}
