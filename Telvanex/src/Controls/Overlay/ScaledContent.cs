/*
 * Overlay element for a WPF content item placed at a stage position plus an offset. Its view test
 * builds a box from the content's desired size, which is read on the UI dispatcher. Its start
 * point is recomputed with the offset applied, through ScaledElement.CalcScaledPoint.
 */
using Telvanex.Shared.Units;
using Telvanex.Tools;
using System.Collections.Generic;
using System.Windows;
using Point = System.Windows.Point;

namespace Telvanex.Controls.Overlay {
  public class ScaledContent : ScaledElement {
    private Vector2D offset;
    private Tools.ContentScaler content;

    internal ScaledContent(Point startPos, Tools.ContentScaler content, Pos2D position, Vector2D offset) : base(startPos, position) {
      Content = content;
      Offset = offset;
    }

    /// <summary>
    /// NotifyPropertyChanged takes the caller member name, so this change is raised under the name
    /// of this method.
    /// </summary>
    public void setVisibilityOfContent(bool value) {
      if (value) {
        Content.Visibility = Visibility.Visible;
      } else {
        Content.Visibility = Visibility.Hidden;
      }
      NotifyPropertyChanged();
    }

    public Tools.ContentScaler Content {
      get => content;
      private set {
        content = value;
        NotifyPropertyChanged();
      }
    }
    public Vector2D Offset {
      get => offset;
      set {
        offset = value;
        NotifyPropertyChanged();
      }
    }

    public override bool DoesIntersectView(Length viewMinX, Length viewMinY, Length viewMaxX, Length viewMaxY, Worktable.Worktable worktable, DisplayManager displayManager) {
      // The bounds start as null, and a lifted comparison with null is false, so the first corner
      // is taken directly. The method then returns false when the folded bounds fall outside the
      // view on either axis.
      Length? minX = null, maxX = null, minY = null, maxY = null;
      foreach (Pos2D corner in GetBoundingBoxCorners(worktable, displayManager)) {
        minX = minX > corner.X ? minX : corner.X;
        maxX = maxX < corner.X ? maxX : corner.X;
        minY = minY > corner.Y ? minY : corner.Y;
        maxY = maxY < corner.Y ? maxY : corner.Y;
      }

      if (minX < viewMinX || maxX > viewMaxX) {
        return false;
      }
      if (minY < viewMinY || maxY > viewMaxY) {
        return false;
      }
      return true;
    }

    protected List<Pos2D> GetBoundingBoxCorners(Worktable.Worktable worktable, DisplayManager displayManager) {
      // The offset is added after the conversion to stage coordinates.
      Pos2D camStartPos = StartPosition.To(worktable.StageCoordinates) + Offset;
      Length xOffset = default;
      Length yOffset = default;
      // Content is a WPF element, so its size is read through the application dispatcher, and
      // Invoke blocks until that read finishes.
      Application.Current.Dispatcher.Invoke(() => {
        xOffset = Content.DesiredWidth;
        // The height is negated so the box extends downward in stage Y from its start corner.
        yOffset = Content.DesiredHeight * -1;
      });

      return new List<Pos2D> {
        new Pos2D(camStartPos.X, camStartPos.Y, worktable.StageCoordinates), 
        new Pos2D(camStartPos.X + xOffset, camStartPos.Y, worktable.StageCoordinates), 
        new Pos2D(camStartPos.X, camStartPos.Y + yOffset, worktable.StageCoordinates), 
        new Pos2D(camStartPos.X + xOffset, camStartPos.Y + yOffset, worktable.StageCoordinates),
      };
    }

    public override void UpdateStartPoint(Worktable.Worktable worktable, VideoToolMode scaleMode, DisplayManager displayManager) {
      UpdateStartPoint(StartPosition, worktable, scaleMode, displayManager);
    }

    /// <summary>
    /// The new position is stored first, then converted with Offset applied.
    /// </summary>
    public override void UpdateStartPoint(Pos2D startPos, Worktable.Worktable worktable, VideoToolMode scaleMode, DisplayManager displayManager) {
      StartPosition = startPos;
      StartPoint = CalcScaledPoint(startPos, Offset, worktable, scaleMode, displayManager);
    }
  }
}
