/*
 * Adapts the generic navigation arrows view model to Length steps. Each requested direction flag
 * gets a pair of commands that move the navigator by plus or minus the step, guarded by the
 * navigator's matching can-move check. Increment and decrement scale the step by ten within a
 * range, and the shorter constructor starts with a 10 micrometer step.
 */
using Telvanex.Shared.Units;
using System;

namespace Telvanex.Controls
{
    public class NavigationArrowsLengthVM : NavigationArrowsVM<Length>
    {
        Range<Length> stepSizeRange;
        public NavigationArrowsLengthVM(INavigate<Length> navigator, Range<Length> stepSizeRange, NavigationArrowDirection directions)
            :this(navigator, Length.FromMicrometer(10), stepSizeRange, directions)
        {
        }

        public NavigationArrowsLengthVM(INavigate<Length> navigator, Length stepSize, Range<Length> stepSizeRange, NavigationArrowDirection directions) 
            : base(navigator)
        {
            StepSize = stepSize;
            // Commands for directions not in the flags stay null, and UpdateCommands skips them.
            if (directions.HasFlag(NavigationArrowDirection.Horizontal))
            {
                LeftCmd = new(this,
                    () => Navigator.MoveHorizontally(-StepSize),
                    () => Navigator.CanMoveHorizontally(-StepSize));
                RightCmd = new(this,
                    () => Navigator.MoveHorizontally(StepSize),
                    () => Navigator.CanMoveHorizontally(StepSize));
            }
            if (directions.HasFlag(NavigationArrowDirection.Vertical))
            {
                UpCmd = new(this,
                    () => Navigator.MoveVertically(StepSize),
                    () => Navigator.CanMoveVertically(StepSize));
                DownCmd = new(this,
                    () => Navigator.MoveVertically(-StepSize),
                    () => Navigator.CanMoveVertically(-StepSize));
            }
            if (directions.HasFlag(NavigationArrowDirection.Reset))
            {
                ResetCmd = new(this, 
                    () => Navigator.Reset(), 
                    () => Navigator.CanReset());
            }
            this.stepSizeRange = stepSizeRange;
            // The guard checks the step before it is scaled. With a maximum of 1000 micrometers, a
            // step of 100 is allowed and becomes 1000, after which increment is disabled.
            IncrCmd = new(this, 
                () => StepSize *= 10, 
                () => StepSize < this.stepSizeRange.Max);
            DecrCmd = new(this, 
                () => StepSize /= 10, 
                () => StepSize > this.stepSizeRange.Min);
        }
    }
}
