/*
 * Overlay line segment between two stage positions, whose pixel end points are recomputed together
 * from both stored positions.
 */
using Telvanex.Shared.Units;
using Telvanex.Tools;
using System;
using Point = System.Windows.Point;

namespace Telvanex.Controls.Overlay {
  public class ScaledLine : ScaledElement {
    private Point endPoint;
    private Pos2D endPos;

    public ScaledLine(Point p0, Point p1, Pos2D startPos, Pos2D endPos) : base(p0, startPos) {
      EndPoint = p1;
      EndPosition = endPos;
    }

    public Point EndPoint {
      get => endPoint;
      protected set {
        endPoint = value;
        NotifyPropertyChanged();
      }
    }
    public Pos2D EndPosition {
      get => endPos;
      protected set {
        endPos = value;
        NotifyPropertyChanged();
      }
    }

    public override bool DoesIntersectView(Length viewMinX, Length viewMinY, Length viewMaxX, Length viewMaxY,
        Telvanex.Worktable.Worktable worktable, DisplayManager displayManager) {
      Pos2D start = StartPosition.To(worktable.StageCoordinates);
      Pos2D end = EndPosition.To(worktable.StageCoordinates);

      // A quick rejection comes first, when the segment's bounding box misses the view on X or on
      // Y.
      Length maxX = start.X > end.X ? start.X : end.X;
      Length minX = start.X < end.X ? start.X : end.X;
      Length maxY = start.Y > end.Y ? start.Y : end.Y;
      Length minY = start.Y < end.Y ? start.Y : end.Y;
      if (maxX < viewMinX || minX > viewMaxX) {
        return false;
      }

      if (maxY < viewMinY || minY > viewMaxY) {
        return false;
      }

      // The line's Y is then evaluated at both view X edges, and the method rejects if both values
      // lie below the view or both lie above it. Example: from (0,0) to (10,10) µm the slope is 1,
      // and with view X 2..4 the line sits at Y 2 and 4, so a view with Y 5..8 returns false.
      double slope = (end.Y - start.Y).ToMicrometer() / (end.X - start.X).ToMicrometer();
      Func<Length, Length> yWithX = x => (x - start.X) * slope + start.Y;

      Length stageYForStageMinX = yWithX(viewMinX);
      Length stageYForStageMaxX = yWithX(viewMaxX);
      if (viewMinY > stageYForStageMinX && viewMinY > stageYForStageMaxX) {
        return false;
      }
      if (viewMaxY < stageYForStageMinX && viewMaxY < stageYForStageMaxX) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// This overrides the form without a position so that EndPoint is refreshed together with
    /// StartPoint, both from the stored positions.
    /// </summary>
    public override void UpdateStartPoint(Worktable.Worktable worktable, VideoToolMode scaleMode, DisplayManager displayManager) {
      StartPoint = CalcScaledPoint(StartPosition, worktable, scaleMode, displayManager);
      EndPoint = CalcScaledPoint(EndPosition, worktable, scaleMode, displayManager);
    }
  }
}
