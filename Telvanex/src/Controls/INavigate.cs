/*
 * Steps something horizontally or vertically by a comparable value-type step, with a matching
 * check for each move and for reset.
 */
using System;

namespace Telvanex.Controls
{
    public interface INavigate<in TStep>
        where TStep : struct, IComparable<TStep>
    {
        void MoveHorizontally(TStep step);
        void MoveVertically(TStep step);

        bool CanMoveHorizontally(TStep step);
        bool CanMoveVertically(TStep step);

        void Reset();
        bool CanReset();
    }
}
