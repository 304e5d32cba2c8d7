using System;

namespace Telvanex.Shared.Data {
    /// <summary>
    /// Disabled is 0, so a HasFlag(Disabled) check is always true. Compare with == instead.
    /// </summary>
    [Flags]
    public enum OnOff {
        Enabled = 1,
        Disabled = 0
    }
}
