/*
 * Keeps a stage-position marker in overlay pixel coordinates and picks which scaled elements fall
 * inside the camera's visible area. The constructor stores the managers, records the native video
 * size, and subscribes to video-size and camera-change events. It then calls Init, which
 * subscribes to the stage position stream and to display pixel-size changes. Each of these inputs
 * leads to UpdateData, which recomputes StageXPx and StageYPx and then runs the subclass's
 * UpdateVisibleElements. Stream updates are skipped while nothing listens to PropertyChanged, and
 * the first subscriber triggers an immediate refresh.
 */
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Telvanex.Controls.Overlay {
  public abstract class OverlayVM : INotifyPropertyChanged {
    /// <summary>
    /// Sign factors used in UpdateStagePositions: X is multiplied by StageToSample alone, while Y
    /// is multiplied by both constants, so the two -1 values cancel and Y keeps its sign.
    /// </summary>
    public const double Y_UI = -1;
    public const double StageToSample = -1;

    protected ToolPool toolPool;
    protected Worktable.Worktable worktable;
    protected DeviceManager deviceManager;
    protected DisplayManager displayManager;
    protected VideoToolMode parentScaleMode;
    private Length stageX;
    private Length stageY;
    private Pos3D? latestPos;
    private double stageXPx;
    private double stageYPx;
    private int observerCounter;
    private Size nativeVideoSize;
    private PropertyChangedEventHandler propertyChangedHandler;
    
    protected OverlayVM(DisplayManager displayManager, DeviceManager deviceManager, Worktable.Worktable worktable, ToolPool toolPool, InstrumentController.InstrumentController instrumentController, VideoToolMode parentScaleMode) {
      this.displayManager = displayManager;
      this.deviceManager = deviceManager;
      this.worktable = worktable;
      this.toolPool = toolPool;
      this.parentScaleMode = parentScaleMode;
      nativeVideoSize = new Size(this.deviceManager.VideoFeed.VideoPixelWidth, this.deviceManager.VideoFeed.VideoPixelHeight);
      this.deviceManager.VideoFeed.PropertyChanged += video_PropertyChanged;
      instrumentController.CameraChanged += InstrumentController_CameraChanged;
      // Init is virtual and called from this constructor, so an override runs before the derived
      // class's constructor body.
      Init();
    }

    public event PropertyChangedEventHandler PropertyChanged {
      add {
        propertyChangedHandler += value;
        // The count is checked before it is incremented, so only the subscriber that moves the
        // count from zero to one triggers UpdateData, which hands that listener current values.
        if (!HasObservers()) {
          UpdateData();
        }
        observerCounter++;
      }
      remove {
        propertyChangedHandler -= value;
        observerCounter--;
      }
    }

    public double StageXPx {
      get => stageXPx;
      private set {
        stageXPx = value;
        NotifyPropertyChanged();
      }
    }

    public double StageYPx {
      get => stageYPx;
      private set {
        stageYPx = value;
        NotifyPropertyChanged();
      }
    }

    protected bool HasObservers() {
      return observerCounter > 0;
    }

    protected virtual void Init() {
      Pos3D pos3D = deviceManager.Bot.GetCurrentStagePos();
      stageX = pos3D.X;
      stageY = pos3D.Y;
      SignalStream<Telvanex.Shared.Units.Pos3D> xyzStream = deviceManager.Bot.XYZPos;
      // stageX and stageY above are only seeds, because UpdateStagePositions overwrites them on
      // every refresh.
      xyzStream.AddClient(xyzStream.StreamFreq, OnXYZChanged);
      displayManager.PropertyChanged += OnPixelSizesChanged;
    }
    
    private void UpdateStagePositions() {
      // Without display scale values no pixel conversion is possible, so the previous StageXPx and
      // StageYPx stay as they are.
      if (!displayManager.HasValues) {
        return;
      }

      Telvanex.Shared.Units.Pos2D origin = worktable.GetOffsetPosition(worktable.ActiveCameraCoordinates.Origin, deviceManager.Bot);
      Telvanex.Shared.Units.Pos2D camStagePos = origin.To(worktable.ActiveVideoCoordinates);
      stageX = camStagePos.X;
      stageY = camStagePos.Y;

      double nativeCameraCenterX = nativeVideoSize.Width / 2;
      double nativeCameraCenterY = nativeVideoSize.Height / 2;
      // The video centre is added, so a zero offset lands mid-frame: a 1280x720 feed gives (640,
      // 360) in Scaled mode, while Unscaled mode passes that centre through the actual-size
      // conversions. Any other mode throws.
      switch (parentScaleMode) {
        case VideoToolMode.Scaled:
          StageXPx = displayManager.DistanceToPxWidth(stageX * StageToSample) + nativeCameraCenterX;
          StageYPx = displayManager.DistanceToPxHeight(stageY * StageToSample * Y_UI) + nativeCameraCenterY;
          break;
        case VideoToolMode.Unscaled:
          StageXPx = displayManager.DistanceToActualPxWidth(stageX * StageToSample) + displayManager.PxWidthToActualWidth(nativeCameraCenterX);
          StageYPx = displayManager.DistanceToActualPxHeight(stageY * StageToSample * Y_UI) + displayManager.PxHeightToActualHeight(nativeCameraCenterY);
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(parentScaleMode));
      }
    }

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
      propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void video_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      // An empty property name signals that all properties changed, so it is treated like a size
      // change, and the new size is read from the sender.
      if (e.PropertyName == string.Empty || e.PropertyName == "VideoWidth" || e.PropertyName == "VideoHeight") {
        VideoFeed feed = sender as VideoFeed;
        nativeVideoSize = new Size(feed.VideoPixelWidth, feed.VideoPixelHeight);
        UpdateData();
      }
    }

    private void InstrumentController_CameraChanged(object sender, EventArgs e) {
      UpdateData();
    }

    private void OnPixelSizesChanged(object sender, PropertyChangedEventArgs e) {
      UpdateData();
    }

    private void OnXYZChanged(ChoppedInfo<Pos3D> newPos) {
      if (!HasObservers()) {
        return;
      }

      // Jitter filter: if X and Y are both within ±0.5 µm of the last accepted position, nothing
      // is recomputed. For example, a last X of 10.0 µm and a new X of 10.3 µm give a deviation of
      // -0.3 µm. latestPos changes only when an update is accepted, so slow drift builds up until
      // it crosses the limit.
      var updateRange = new Range<Length>(Length.FromMicrometer(-0.5), Length.FromMicrometer(+0.5));
      if (latestPos.HasValue) {
        var xDeviation = latestPos.Value.X - newPos.Value.X;
        var yDeviation = latestPos.Value.Y - newPos.Value.Y;
        if (updateRange.IsWithinRange(xDeviation) && updateRange.IsWithinRange(yDeviation)) {
          return;
        }
      }

      latestPos = newPos.Value;
      UpdateData();
    }

    protected virtual void UpdateData() {
      UpdateStagePositions();
      UpdateVisibleElements();
    }
    
    protected IList<T> GetVisibleElements<T>(IList<T> elements) where T : ScaledElement {
      if (!displayManager.HasValues) {
        return new List<T>();
      }

      // With a camera X of 100 µm and a visible width of 40 µm, viewLeft is 120 µm and viewRight
      // is 80 µm; they are passed as the maximum and minimum X respectively.
      Pos3D camStagePos = worktable.GetCurrentPositionBelow(worktable.ActiveVideoCoordinates, deviceManager.Bot).To(worktable.StageCoordinates);
      Length viewHeight = displayManager.VisibleAreaHeight;
      Length viewWidth = displayManager.VisibleAreaWidth;
      Length viewLeft = camStagePos.X + viewWidth / 2;
      Length viewRight = camStagePos.X - viewWidth / 2;
      Length viewTop = camStagePos.Y + viewHeight / 2;
      Length viewBottom = camStagePos.Y - viewHeight / 2;

      List<T> visibleElements = new List<T>();
      // The loop runs over a ToList copy, so the source list can change meanwhile without breaking
      // the enumeration.
      foreach (T annotation in elements.ToList()) {
        if (annotation.DoesIntersectView(viewRight, viewBottom, viewLeft, viewTop, worktable, displayManager)) {
          visibleElements.Add(annotation);
        }
      }

      return visibleElements;
    }
    
    protected abstract void UpdateVisibleElements();
  }
}
