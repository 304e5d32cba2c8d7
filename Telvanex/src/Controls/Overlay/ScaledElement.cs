/*
 * Base for overlay shapes that keep a stage-space StartPosition and its pixel StartPoint, and both
 * setters raise PropertyChanged. Subclasses supply the view-intersection test and can override how
 * UpdateStartPoint recomputes pixels. The static CalcScaledPoint overloads convert a position to
 * active video coordinates, add an optional offset, and map the result to pixels for either
 * scaling mode.
 */
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Point = System.Windows.Point;

namespace Telvanex.Controls.Overlay {
  public abstract class ScaledElement : INotifyPropertyChanged {
    private Point startPoint;
    private Pos2D startPos;

    protected ScaledElement(Point startPos, Pos2D position) {
      StartPoint = startPos;
      StartPosition = position;
    }

    public Point StartPoint {
      get => startPoint;
      protected set {
        startPoint = value;
        NotifyPropertyChanged();
      }
    }
    public Pos2D StartPosition {
      get => startPos;
      protected set {
        startPos = value;
        NotifyPropertyChanged();
      }
    }

    public abstract bool DoesIntersectView(Length viewMinX, Length viewMinY, Length viewMaxX, Length viewMaxY, Worktable.Worktable worktable, DisplayManager displayManager);

    public event PropertyChangedEventHandler PropertyChanged;
    public virtual void UpdateStartPoint(Worktable.Worktable worktable, VideoToolMode scaleMode, DisplayManager displayManager) {
      // This reads the field, so the current StartPosition is reconverted without raising a change
      // for it.
      UpdateStartPoint(startPos, worktable, scaleMode, displayManager);
    }

    public virtual void UpdateStartPoint(Pos2D startPos, Worktable.Worktable worktable, VideoToolMode scaleMode, DisplayManager displayManager) {
      // Only StartPoint is recalculated here; the position passed in is not stored.
      StartPoint = CalcScaledPoint(startPos, worktable, scaleMode, displayManager);
    }

    protected void NotifyPropertyChanged([CallerMemberName] string propertName = null) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertName));
    }
    public static Point CalcScaledPoint(Pos2D pos, Worktable.Worktable worktable, VideoToolMode scaleMode, DisplayManager displayManager) {
      return CalcScaledPoint(pos, new Vector2D(Length.Zero, Length.Zero), worktable, scaleMode, displayManager);
    }
    public static Point CalcScaledPoint(Pos2D pos, Vector2D offset, Worktable.Worktable worktable, VideoToolMode scaleMode, DisplayManager displayManager) {
      // The offset is applied in video coordinates after the conversion, and the single-position
      // overload takes this same path with a zero vector.
      Pos2D startPos = pos.To(worktable.ActiveVideoCoordinates);
      startPos += offset;
      return CalcScaledPoint(startPos.X, startPos.Y, scaleMode, displayManager);
    }

    private static Point CalcScaledPoint(Length x, Length y, VideoToolMode scaleMode, DisplayManager displayManager) {
      double pxX, pxY;
      switch (scaleMode) {
        case VideoToolMode.Scaled:
          pxX = displayManager.DistanceToPxWidth(x);
          // Y is negated because WPF pixel Y grows downward, so increasing video Y moves up on
          // screen. For example, y = 5 µm is converted as -5 µm.
          pxY = displayManager.DistanceToPxHeight(y * -1);
          break;
        case VideoToolMode.Unscaled:
          pxX = displayManager.DistanceToActualPxWidth(x);
          pxY = displayManager.DistanceToActualPxHeight(y * -1);
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(scaleMode));
      }

      return new Point(pxX, pxY);
    }
  }
}
