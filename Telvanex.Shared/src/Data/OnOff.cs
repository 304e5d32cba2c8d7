using System;

namespace Telvanex.Shared.Data {
    /// <summary>
    /// Off is 0, so a HasFlag(Off) check is always true. Compare with == instead.
    /// </summary>
    [Flags]
    public enum OnOff {
        On = 1,
        Off = 0
    }
}
