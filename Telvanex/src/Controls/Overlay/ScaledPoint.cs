/*
 * Puts a worktable preview point on the overlay and adds a selection flag that the view model can
 * bind to. It counts as visible when the point, in stage coordinates, falls inside the view's
 * bounds.
 */
using Telvanex.PPI;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls.Overlay
{
    public class ScaledPoint : ScaledElement
    {
        private bool isSelected;
        
        internal ScaledPoint(Point startPos, PreviewPoint point)
            : base(startPos, point.Position)
        {
            Point = point;
        }

        public PreviewPoint Point { get; protected set; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // Setting the same value again raises no notification. This keeps selection
                // handlers from firing on no-op assignments.
                if (isSelected == value)
                {
                    return;
                }

                isSelected = value;
                NotifyPropertyChanged(nameof(IsSelected));
            }
        } 

        public override bool DoesIntersectView(Length viewMinX, Length viewMinY, Length viewMaxX, Length viewMaxY, Worktable.Worktable worktable, DisplayManager displayManager)
        {
            // The test uses the preview point's own position converted to stage coordinates, not
            // the stored screen point.
            Pos2D point = Point.Position.To(worktable.StageCoordinates);
            // Bounds are inclusive, so a point lying exactly on an edge of the view counts as
            // visible.
            return point.X >= viewMinX && point.X <= viewMaxX && point.Y >= viewMinY && point.Y <= viewMaxY;
        }
    }
}
