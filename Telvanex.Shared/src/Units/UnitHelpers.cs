/*
 * Extensions that turn nullable Sensitivity and SpringConstant values into nullable SI doubles,
 * keeping null as null.
 */
namespace Telvanex.Shared.Units;
public static class UnitHelpers
{
    #region SPM
    public static double? ToNullableDbl(this Sensitivity? s)
    {
        if (!s.HasValue) return null;
        return s.Value.ToSI();
    }
    #endregion

    #region SpringConstant
    public static double? ToNullableDbl(this SpringConstant? s)
    {
        if (!s.HasValue) return null;
        return s.Value.ToSI();
    }
    #endregion
}
