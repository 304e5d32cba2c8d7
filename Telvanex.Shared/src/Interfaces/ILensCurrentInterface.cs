/*
 * Lets callers set a lens current and read back its actual value and valid range.
 */
using Telvanex.Shared.Units;

namespace Telvanex.Shared.Interfaces {
    public interface ILensCurrentInterface {
        void SetCurrent(Current current);
        Current GetActualCurrent { get; }
        Range<Current> GetCurrentRange { get; }
    }
}
