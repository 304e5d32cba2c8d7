/*
 * Lets the user pick measurement positions in one of four modes: a single crosshair, a list of
 * crosshair picks, a rectangular grid, or a free-form region, and turns the pick into a
 * PointSequence on the worktable when the action ends. PrepareUI stores the worktable, tool pool
 * and devices, registers three bot commands, may seed the multi-crosshair list from unconsumed
 * worktable points, and then switches on the mode held in lastActiveMode. Each Use* setter shows
 * or hides the selector, preview, grid or free-form tools for its mode. ResetUI checks which mode
 * is on, builds the sequence only if executedAction is set, then switches the mode off and clears
 * the preview. The Use* setters rely on fields that PrepareUI fills, so PrepareUI must run before
 * any mode is switched on.
 */
using Telvanex.Base.Commands;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace Telvanex.Actions
{
    public class SelectPositions : SelectPosition
    {
        /// <summary>
        /// Although marked as flags, lastActiveMode only ever holds one of these values at a time;
        /// None only appears as the default of an unset field.
        /// </summary>
        [Flags]
        private enum ActiveMode
        {
            None = 0,
            CrossHair = 1,
            MultiCrossHair = 2,
            Grid = 4,
            FreeForm = 8,
        }

        /// <summary>
        /// Video tool that hosts a FreeFormSelector view bound to a FreeFormSelectorVM. Prepare
        /// must be called before the tool builds its visual, because GetVisual returns null while
        /// no view model exists. Hide discards both the view model and the view, so Prepare can be
        /// called again afterwards.
        /// </summary>
        private class FreeModeSelectionTool : VideoTool
        {
            private readonly DisplayManager displayManager;
            private FreeFormSelector freeFormSelector;

            public FreeModeSelectionTool(ToolPool toolPool, DisplayManager displayManager)
                : base(toolPool, VideoToolMode.Scaled, "FreeModeSelection", false)
            {
                this.displayManager = displayManager;
            }

            public override void Hide()
            {
                base.Hide();

                // Undoes the subscription made in GetVisual; otherwise pixel-size updates would
                // keep reaching a selector that is no longer shown.
                displayManager.PropertyChanged -= this.OnDisplayManagerPropertyChanged;

                FreeFormSelectorVM = null;
                freeFormSelector = null;
            }

            internal FreeFormSelectorVM Prepare()
            {
                // A second Prepare without a Hide in between throws instead of silently replacing
                // the view model that handlers are attached to.
                if (this.FreeFormSelectorVM != null)
                {
                    throw new InvalidOperationException("FreeModeSelectionTool cannot be prepared prepared twice without cleanup in between.");
                }

                this.FreeFormSelectorVM = new FreeFormSelectorVM();
                return FreeFormSelectorVM;
            }

            internal override System.Windows.UIElement GetVisual()
            {
                if (FreeFormSelectorVM == null)
                {
                    return null;
                }

                // Each call builds a new selector with the current actual pixel height and width
                // in micrometers and binds it to the prepared view model.
                freeFormSelector = new FreeFormSelector(pixelHeight: displayManager.ActualPixelHeight.ToMicrometer(), pixelWidth: displayManager.ActualPixelWidth.ToMicrometer())
                {
                    DataContext = FreeFormSelectorVM
                };

                // listen for changes in pixel size
                displayManager.PropertyChanged += this.OnDisplayManagerPropertyChanged;

                return freeFormSelector;
            }

            private void OnDisplayManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Any display manager property change re-sends both pixel sizes; the null check
                // skips the update before a visual exists or after Hide.
                freeFormSelector?.UpdatePixelSize(
                    pixelHeight: displayManager.ActualPixelHeight.ToMicrometer(),
                    pixelWidth: displayManager.ActualPixelWidth.ToMicrometer());
            }

            public FreeFormSelectorVM FreeFormSelectorVM { get; private set; }
        }

        /// <summary>
        /// Created once on first access and then reused; it captures toolPool and displayManager at
        /// that moment, so it must not be accessed before PrepareUI has set them.
        /// </summary>
        private SelectPositions.FreeModeSelectionTool FreeModeTool
        {
            get
            {
                if (this.freeModeTool == null)
                {
                    this.freeModeTool = new SelectPositions.FreeModeSelectionTool(this.toolPool, this.displayManager);
                }

                return this.freeModeTool;
            }
        }

        /// <summary>
        /// Sets defaults of a 100 µm square grid with 3 × 3 points at 50 µm spacing and a free-form
        /// distance of 25. The initial mode is only recorded here, and nothing is shown until
        /// PrepareUI runs. Passing SelectorMode.All as the initial mode throws.
        /// </summary>
        public SelectPositions(SelectorMode supportedModes, SelectorMode initialMode, CameraPositions? requiredCamera, bool showMoveButton = true)
            : base("Select Positions", requiredCamera)
        {
            this.GridHeight = new QuantifiedValueLength("Height", Length.FromMicrometer(100), SynchStrategies.None);
            this.GridWidth = new QuantifiedValueLength("Width", Length.FromMicrometer(100), SynchStrategies.None);
            // The allowed range starts at 1, and a count of exactly 1 is handled separately when
            // spacing is derived, so the divisor count − 1 is never zero there.
            this.PointCountX = new QuantifiedValueType<ushort>("Point Count along X axis", 3, new Range<ushort>(1, ushort.MaxValue), SynchStrategies.None);
            this.PointCountY = new QuantifiedValueType<ushort>("Point Count along Y axis", 3, new Range<ushort>(1, ushort.MaxValue), SynchStrategies.None);
            // 50 µm matches 100 µm spread over 3 points, which leaves 2 gaps. These values are
            // recomputed only when a grid parameter changes while grid mode is on.
            this.PointDistanceX = Length.FromMicrometer(50);
            this.PointDistanceY = Length.FromMicrometer(50);
            this.FreeFormDistance = new QuantifiedValueType<double>("Distance Between Points [µm]", 25, new Range<double>(0.1, 100000), SynchStrategies.None);
            this.FreeFormArea = new QuantifiedDisplayValue("Freeform Area", 0);
            this.ActualFreeFormPointCount = new QuantifiedDisplayValue("Measurement Points", 0);
            this.FreeFormTooManyPoints = false;
            this.MultiCrossHairPositions = new ObservableCollection<PreviewPoint>();
            this.ClearMultiPointsCmd = new DelegateCommand((_) => this.ClearMultiCrossHairPositions());
            this.SetInitialMode(initialMode);

            // The parameter is cast with "as", so anything that is not a PreviewPoint becomes
            // null, and RemoveFromMultiCrossHairPositions ignores null.
            this.RemoveFromMultiPointsCmd = new DelegateCmd(param =>
            {
                var point = param as PreviewPoint;
                this.RemoveFromMultiCrossHairPositions(point);
            });

            this.SelectorMode = supportedModes;
            this.ShowMoveButton = showMoveButton;
        }

        public bool UseCrossHair
        {
            get
            {
                return this.useCrossHair;
            }

            set
            {
                // The early return keeps a repeated assignment from re-running the tool show and
                // hide side effects.
                if (this.useCrossHair == value)
                {
                    return;
                }
                this.useCrossHair = value;

                this.SetActiveMode(ActiveMode.CrossHair, value);
                if (value)
                {
                    // Clears preview points and the selection left by the previous mode before the
                    // single selector is shown.
                    this.RemoveAllPreviewData();
                    this.ShowOkButton = true;
                    var s = this.toolPool.GetTool<SelectorTool>();
                    s.SetSelectionStyle(SelectorStyle.Single);
                    s.Show();
                }
                else
                {
                    // Switching MultiCrossHair on sets lastActiveMode first. If CrossHair is
                    // switched off afterwards, the shared selector tool stays visible for the
                    // other mode.
                    if (lastActiveMode != ActiveMode.MultiCrossHair)
                    {
                        // do not hide the selector, if MultiCrossHair mode remained active after toggling CrossHair mode off
                        this.toolPool.GetTool<SelectorTool>().Hide();
                    }
                }

                this.NotifyPropertyChanged("UseCrossHair");
            }
        }

        public bool UseMultiCrossHair
        {
            get
            {
                return this.useMultiCrossHair;
            }

            set
            {
                if (this.useMultiCrossHair == value)
                {
                    return;
                }
                this.useMultiCrossHair = value;
                
                this.SetActiveMode(ActiveMode.MultiCrossHair, value);
                if (value)
                {
                    this.RemoveAllPreviewData();
                    var s = this.toolPool.GetTool<SelectorTool>();
                    // An already active selector is hidden before its style changes and is shown
                    // again, so it restarts in Multiple style.
                    if (s.IsActive)
                    {
                        s.Hide();
                    }
                    s.SetSelectionStyle(SelectorStyle.Multiple);
                    s.Show();

                    // Every PositionSelected from the selector appends one point; the else branch
                    // detaches this handler again.
                    s.PositionSelected += Selector_PositionSelected;
                    // The whole collection is handed to the worktable's preview data. Points
                    // appended later are also added individually in
                    // AppendToMultiCrossHairPositions.
                    this.worktable.AddPreviewData(this.MultiCrossHairPositions);
                    // OK stays hidden until at least one point exists, as UpdateShowOkButton
                    // requires for this mode.
                    UpdateShowOkButton();
                }
                else
                {
                    var s = this.toolPool.GetTool<SelectorTool>();
                    s.SetSelectionStyle(SelectorStyle.Single);
                    s.PositionSelected -= Selector_PositionSelected;
                    if (lastActiveMode != ActiveMode.CrossHair)
                    {
                        // do not hide the selector, if CrossHair mode remained active after toggling MultiCrossHair mode off
                        s.Hide();
                    }
                }

                this.NotifyPropertyChanged("UseMultiCrossHair");
            }
        }

        /// <summary>
        /// Event arguments are ignored, and the position is read back from the selector tool inside
        /// AppendToMultiCrossHairPositions.
        /// </summary>
        private void Selector_PositionSelected(object sender, SelectorTool.PositionSelectedEventArgs e)
        {
            this.AppendToMultiCrossHairPositions();
        }

        public bool UseGrid
        {
            get
            {
                return this.useGrid;
            }

            set
            {
                if (this.useGrid == value)
                {
                    return;
                }
                this.useGrid = value;

                this.SetActiveMode(ActiveMode.Grid, value);

                if (value)
                {
                    this.RemoveAllPreviewData();
                }

                if (value)
                {
                    // Subscribing before the first draw lets later edits of size, counts or
                    // display settings redraw the grid through OnGridRelevantParameterChanged.
                    this.RegisterGridRelevantChanges();
                    this.DrawGrid();
                    this.ShowOkButton = true;
                }
                else
                {
                    this.UnregisterGridRelevantChanges();
                    this.HideGrid();
                }

                this.NotifyPropertyChanged("UseGrid");
            }
        }

        public bool UseFreeForm
        {
            get
            {
                return this.useFreeForm;
            }

            set
            {
                if (this.useFreeForm == value)
                {
                    return;
                }
                this.useFreeForm = value;

                this.SetActiveMode(ActiveMode.FreeForm, value);

                if (value)
                {
                    this.RemoveAllPreviewData();
                    // OK stays hidden until the free-form view model reports at least one point
                    // and not too many, as handled in OnFreeFormSelectorVMChanged.
                    this.ShowOkButton = false;
                }

                this.HandleFreeFormSelector(value);
                this.NotifyPropertyChanged("UseFreeForm");
            }
        }

        public QuantifiedValueLength GridWidth { get; }
        public QuantifiedValueLength GridHeight { get; }

        /// <summary>
        /// Spacing derived from grid size and point count; apart from the constructor it is only
        /// written by OnGridRelevantParameterChanged.
        /// </summary>
        public Length PointDistanceX
        {
            get
            {
                return this.pointDistanceX;
            }
            private set
            {
                this.pointDistanceX = value;
                this.NotifyPropertyChanged("PointDistanceX");
            }
        }

        public Length PointDistanceY
        {
            get
            {
                return this.pointDistanceY;
            }
            private set
            {
                this.pointDistanceY = value;
                this.NotifyPropertyChanged("PointDistanceY");
            }
        }

        public QuantifiedValueType<ushort> PointCountX { get; }
        public QuantifiedValueType<ushort> PointCountY { get; }
        public QuantifiedDisplayValue FreeFormArea { get; }
        public QuantifiedValueType<double> FreeFormDistance { get; }
        public QuantifiedDisplayValue ActualFreeFormPointCount { get; }

        /// <summary>
        /// Mirrors the free-form view model's TooManyPoints flag so the description view can bind
        /// to it.
        /// </summary>
        public bool FreeFormTooManyPoints
        {
            get
            {
                return this.freeFormTooManyPoints;
            }
            private set
            {
                this.freeFormTooManyPoints = value;
                this.NotifyPropertyChanged("FreeFormTooManyPoints");
            }
        }

        /// <summary>
        /// Null until the first PrepareUI; from then on the same command instance is reused and
        /// stays registered with the bot.
        /// </summary>
        public AfmCmd AppendToMultiPointsCmd { get; private set; }
        public ICommand ClearMultiPointsCmd { get; }
        public ICommand RemoveFromMultiPointsCmd { get; }
        public IList<PreviewPoint> MultiCrossHairPositions { get; }

        public AfmCmd MoveToPointCmd { get; private set; }
        public AfmCmd MoveToCenterCmd { get; private set; }

        public SelectorMode SelectorMode { get; }

        public bool ShowMoveButton { get; }

        public PreviewPoint SelectedPoint
        {
            get
            {
                return this.selectedPoint;
            }

            set
            {
                // The equality check ends the round trip: setting the worktable selection raises
                // Worktable_PropertyChanged, which assigns the same value back here and returns at
                // once.
                if (object.Equals(this.selectedPoint, value))
                {
                    return;
                }

                this.selectedPoint = value;
                this.worktable.SelectedPreviewPoint = selectedPoint;

                this.NotifyPropertyChanged(nameof(SelectedPoint));
            }
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            this.worktable = e.Worktable;
            this.toolPool = e.ToolPool;
            this.displayManager = e.EnvironmentModel.DisplayManager;
            this.deviceManager = e.DeviceManager;
            this.instrumentController = e.InstrumentController;
            
            e.ToolPool.GetTool<AccessiblePlateAreaTool>().Show();
            
            // ResetUI builds a point sequence only when this flag is true, so every preparation
            // starts as not executed.
            this.executedAction = false;
            // ResetUI does nothing beyond hiding range lines while this is false, which covers a
            // reset without a preceding PrepareUI.
            this.initializedDependencies = true;

            // Commands are created and registered with the bot only once per instance, even if
            // PrepareUI runs again.
            if (this.MoveToPointCmd == null)
            {
                this.MoveToPointCmd = new AfmCmd(prepare: null, execute: (point) => this.PerformStageMove((PreviewPoint)point), undo: null);
                e.DeviceManager.Bot.AddExternalCmd(this.MoveToPointCmd);
            }

            if (this.AppendToMultiPointsCmd == null)
            {
                // Invoke runs the append synchronously on the application dispatcher, so the
                // command finishes only after the point is added; its result is null.
                Func<object, IResult> func = (object _) =>
                {
                    (Application.Current).Dispatcher.Invoke(AppendToMultiCrossHairPositions);
                    return null;
                };

                this.AppendToMultiPointsCmd = new AfmCmd(prepare: null,
                    execute: func,
                    undo: null);
                
                e.DeviceManager.Bot.AddExternalCmd(AppendToMultiPointsCmd);
            }

            if (this.MoveToCenterCmd == null)
            {
                this.MoveToCenterCmd = new AfmCmd(prepare: null, execute: (_) => this.MoveToPrintChamberCenter(), undo: null);
                e.DeviceManager.Bot.AddExternalCmd(this.MoveToCenterCmd);
            }

            this.Description = new SelectPositionsDescription
            {
                DataContext = this,
            };

            // Keeps SelectedPoint in step when the selection changes on the worktable side.
            e.Worktable.PropertyChanged += this.Worktable_PropertyChanged;

            // initialize MultiCrossHairPositions with point sequence in worktable in case it exists
            var ps = e.Worktable.ActivePointSequence;
            // Seeding happens only when multi-crosshair is supported, the list is empty and the
            // worktable sequence still has unconsumed points. For example, with two points left
            // from an earlier run, both are added back and multi-crosshair mode reopens,
            // overriding the initial mode.
            if (this.SelectorMode.HasFlag(SelectorMode.MultiCrossHair) &&
                this.MultiCrossHairPositions.Count == 0 &&
                ps != null &&
                ps.HasUnconsumedPoints)
            {
                this.lastActiveMode = ActiveMode.MultiCrossHair;
                foreach (var point in ps.GetUnconsumedPoints())
                {
                    this.MultiCrossHairPositions.Add(point);
                }
            }

            // Clears any selection left from a previous run; the setter also clears it on the
            // worktable.
            this.SelectedPoint = null;

            // Switches on the mode last used, which on first use is the one mapped by
            // SetInitialMode. None or any other value throws.
            switch (this.lastActiveMode)
            {
                case ActiveMode.CrossHair:
                    this.UseCrossHair = true;
                    return;
                case ActiveMode.MultiCrossHair:
                    this.UseMultiCrossHair = true;
                    return;
                case ActiveMode.Grid:
                    this.UseGrid = true;
                    return;
                case ActiveMode.FreeForm:
                    this.UseFreeForm = true;
                    return;
                default:
                    throw new ArgumentException("Unknown mode " + this.lastActiveMode.ToString());
            }
        }

        private void Worktable_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // nameof yields only the member name "SelectedPreviewPoint", which is what the
            // worktable raises.
            if (e.PropertyName == nameof(PreviewData.SelectedPreviewPoint))
            {
                this.SelectedPoint = this.worktable.SelectedPreviewPoint;
            }
        }

        /// <summary>
        /// Reads the selector's position relative to the screen center, converts it with the bot
        /// into a worktable offset position, and records it both as preview data and in the list.
        /// </summary>
        private void AppendToMultiCrossHairPositions()
        {
            var selectedPosRelativeToCenter = GetSelectedPosition(this.deviceManager.Microscope, this.toolPool, this.worktable);
            var point = new PreviewPoint(this.worktable.GetOffsetPosition(selectedPosRelativeToCenter, this.deviceManager.Bot));
            this.worktable.AddPreviewData(point);
            this.MultiCrossHairPositions.Add(point);
            UpdateShowOkButton();
        }

        private void RemoveFromMultiCrossHairPositions(PreviewPoint point)
        {
            // Null comes from the remove command when its parameter is not a PreviewPoint.
            if (point == null)
            {
                return;
            }

            this.worktable.RemovePreviewData(point);
            this.MultiCrossHairPositions.Remove(point);
            UpdateShowOkButton();
        }

        private void ClearMultiCrossHairPositions()
        {
            // RemoveAllPreviewData clears every preview entry on the worktable, not only the
            // multi-crosshair points.
            this.MultiCrossHairPositions.Clear();
            this.worktable.RemoveAllPreviewData();
            UpdateShowOkButton();
        }

        private void UpdateShowOkButton()
        {
            // the MultiCrossHair mode should only be able to 
            // exit using the OK button when at least one position is selected
            if (this.lastActiveMode == ActiveMode.MultiCrossHair)
            {
                // In multi-crosshair mode OK is shown only with at least one point, for example
                // hidden at 0 and shown at 1. Every other mode always shows it.
                this.ShowOkButton = this.MultiCrossHairPositions.Count > 0;
            }
            else
            {
                this.ShowOkButton = true;
            }
        }

        protected override void ResetUI(Environment e)
        {
            // Range lines are hidden even when PrepareUI never ran.
            if (e.ToolPool.TryGetTool<RangeLinesTool>(out var linesTool))
            {
                linesTool.SetVisibilityScope(RangeLinesTool.VisibilityScope.None);
            }

            if (!this.initializedDependencies)
            {
                // Without PrepareUI, the tool and worktable fields are unset, so the rest is
                // skipped, including base.ResetUI.
                return;
            }

            PointSequence ps = null;

            // Modes are checked in the order free-form, grid, multi-crosshair, crosshair, and only
            // the first that is on is handled. That mode is switched off whether or not the action
            // executed.
            if (this.UseFreeForm)
            {
                if (this.executedAction)
                {
                    var microscopeMagnification = e.DeviceManager.Microscope.TotalMagnification.Value;
                    // The zoom percent becomes a factor, for example 200 % gives 2.
                    var digitalZoom = e.InstrumentController.DigitalZoom.QuantifiedValue.Percent / 100;
                    // For example, a video width of 1000 with magnification 10 and zoom 2 gives
                    // 50, and a height of 800 gives 40. A relative point (0.5, −0.2) is then
                    // translated by (25, −8) from the center position.
                    var halfWidth = (this.deviceManager.VideoFeed.VideoWidth / microscopeMagnification / digitalZoom);
                    var halfHeight = (this.deviceManager.VideoFeed.VideoHeight / microscopeMagnification / digitalZoom);

                    var visionPos = e.Worktable.ActiveVideoCoordinates.Origin;
                    var centerPos = e.Worktable.GetOffsetPosition(visionPos, e.DeviceManager.Bot);

                    // The view model must be read here, before UseFreeForm is set to false,
                    // because hiding the tool sets FreeFormSelectorVM to null.
                    ps = new PointSequence(FreeModeTool.FreeFormSelectorVM.GetPointsRelativeToScreenCenter()
                        .Select(p => new PreviewPoint(centerPos.Translate(halfWidth * p.X, halfHeight * p.Y))));
                }

                this.UseFreeForm = false;
            }
            else if (this.UseGrid)
            {
                if (this.executedAction)
                {
                    // Grid points are computed before UseGrid is cleared, while the grid
                    // parameters and worktable coordinates are still current.
                    ps = new PointSequence(this.GetGridPoints());
                }

                this.UseGrid = false;
            }
            else if (this.UseMultiCrossHair)
            {
                if (this.executedAction)
                {
                    // The sequence is built from the list before ClearMultiCrossHairPositions
                    // empties it and the worktable preview data.
                    ps = new PointSequence(this.MultiCrossHairPositions);
                    ClearMultiCrossHairPositions();
                }
                this.UseMultiCrossHair = false;
            }
            else if (this.UseCrossHair)
            {
                if (this.executedAction)
                {
                    // The crosshair position is read at the moment of reset, so it is wherever the
                    // selector is when the action ends.
                    var pos = GetSelectedPosition(e.DeviceManager.Microscope, e.ToolPool, e.Worktable);
                    ps = new PointSequence(new PreviewPoint(e.Worktable.GetOffsetPosition(pos, e.DeviceManager.Bot)));
                }

                this.UseCrossHair = false;
            }

            if (this.executedAction)
            {
                // When the action did not execute, the worktable keeps its previous point
                // sequence.
                e.Worktable.ActivePointSequence = ps;
            }
            this.RemoveAllPreviewData();
            toolPool.GetTool<AccessiblePlateAreaTool>().Hide();

            base.ResetUI(e);
        }

        /// <summary>
        /// Centers the grid on the current video origin converted to a worktable position, then
        /// shifts by half the size to get the grid origin. For example, with center (0, 0) and a
        /// 100 × 100 µm grid, the origin is (−50, −50). The offsets from RunGrid then give (−50,
        /// 50), (0, 50) and (50, 50) in the first row, and each point is converted to stage
        /// coordinates.
        /// </summary>
        private IEnumerable<PreviewPoint> GetGridPoints()
        {
            Pos2D visionPos = worktable.ActiveVideoCoordinates.Origin;
            Pos2D centerPos = worktable.GetOffsetPosition(visionPos, deviceManager.Bot);

            Pos2D gridOrigin = centerPos
                + new Vector2D(dx: GridWidth.QuantifiedValue / -2d, dy: GridHeight.QuantifiedValue / -2d);

            return RunGrid()
                .Select(offset => gridOrigin + offset)
                .Select(p => new PreviewPoint(p.To(worktable.StageCoordinates)));
        }

        /// <summary>
        /// Yields lazily, row by row, with X inside Y. The X offset grows from 0, while the Y
        /// offset starts at GridHeight and shrinks by PointDistanceY per row. For example, 3 × 3 at
        /// 50 µm on a 100 µm grid gives Y offsets of 100, 50 and 0.
        /// </summary>
        private IEnumerable<Vector2D> RunGrid()
        {
            for (int yj = 0; yj < this.PointCountY.QuantifiedValue; yj++)
            {
                for (int xi = 0; xi < this.PointCountX.QuantifiedValue; xi++)
                {
                    yield return new Vector2D(this.PointDistanceX * xi, this.GridHeight.QuantifiedValue - this.PointDistanceY * yj);
                }
            }
        }

        private void DrawGrid()
        {
            // The config receives the lazy RunGrid sequence, so the point offsets are computed
            // whenever the preview tool enumerates it.
            var config = new GridPreviewTool.GridConfig(
                    this.GridWidth.QuantifiedValue,
                    this.GridHeight.QuantifiedValue,
                    this.PointCountX.QuantifiedValue,
                    this.PointCountY.QuantifiedValue,
                    this.RunGrid()
                );

            // The preview tool is created and shown on the first draw; later draws only update its
            // panel. Both calls run synchronously on the dispatcher.
            if (this.gridPreview == null)
            {
                this.gridPreview = new GridPreviewTool(this.toolPool, this.displayManager, config);
                Application.Current.Dispatcher.Invoke<bool>(this.gridPreview.Show);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    gridPreview.UpdateGridPanel(config);
                });
            }
        }

        private void HideGrid()
        {
            this.gridPreview?.Hide();
            // Dropping the reference makes the next DrawGrid create and show a fresh preview tool.
            this.gridPreview = null;
        }

        private void HandleFreeFormSelector(bool doShow)
        {
            if (doShow)
            {
                // Prepare must come before Show, or GetVisual would find no view model and return
                // null.
                var fmvm = this.FreeModeTool.Prepare();
                // Handlers are attached before DesiredPoints is set, so changes the view model
                // raises in response are already caught.
                fmvm.PropertyChanged += this.OnFreeFormSelectorVMChanged;
                this.FreeFormDistance.PropertyChanged += this.OnFreeFormPointsCountChanged;
                fmvm.DesiredPoints = this.FreeFormDistance.QuantifiedValue;
                this.FreeModeTool.Show();
            }
            else
            {
                this.FreeFormDistance.PropertyChanged -= this.OnFreeFormPointsCountChanged;
                // The view model may already be null if the tool was hidden earlier, and in that
                // case there is nothing to detach.
                if (this.FreeModeTool.FreeFormSelectorVM != null)
                {
                    this.FreeModeTool.FreeFormSelectorVM.PropertyChanged -= this.OnFreeFormSelectorVMChanged;
                }
                this.FreeModeTool.Hide();
            }
        }

        private void OnFreeFormPointsCountChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Forwards each FreeFormDistance change to the view model's DesiredPoints, ignoring it
            // while no view model exists.
            if (this.FreeModeTool.FreeFormSelectorVM != null)
            {
                this.FreeModeTool.FreeFormSelectorVM.DesiredPoints = this.FreeFormDistance.QuantifiedValue;
            }
        }

        private void OnFreeFormSelectorVMChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // For example, 12 points with TooManyPoints false shows OK; 0 points or TooManyPoints
            // true hides it.
            if (e.PropertyName == nameof(FreeFormSelectorVM.Points) || e.PropertyName == nameof(FreeFormSelectorVM.TooManyPoints))
            {
                var points = this.FreeModeTool.FreeFormSelectorVM.Points;
                var tooManyPoints = this.FreeModeTool.FreeFormSelectorVM.TooManyPoints;

                this.ActualFreeFormPointCount.QuantifiedValue = points;
                this.FreeFormTooManyPoints = tooManyPoints;
                this.ShowOkButton = points > 0 && !tooManyPoints;
            }
            else if (e.PropertyName == nameof(FreeFormSelectorVM.SurfacePx))
            {
                var surfacePx = this.FreeModeTool.FreeFormSelectorVM.SurfacePx;
                if (surfacePx == 0)
                {
                    // A surface of zero shows an empty area value rather than 0 µm².
                    this.FreeFormArea.QuantifiedValue = "";
                    return;
                }

                var pixelHeight = displayManager.PixelHeight.ToMicrometer();
                var pixelWidth = displayManager.PixelWidth.ToMicrometer();

                // The area in µm² is the pixel count times the pixel height times the pixel width.
                // For example, 1000 px × 0.5 µm × 0.5 µm gives 250 µm².
                var freeFormArea = surfacePx * pixelHeight * pixelWidth;

                this.FreeFormArea.QuantifiedValue = Area.FromMicrometer(freeFormArea);
            }
        }

        /// <summary>
        /// The preview tool is shown only for multi-crosshair and grid. When a mode is switched
        /// off, the preview is hidden only if that mode is still the last active one, so a mode
        /// switched on in between keeps its preview. lastActiveMode is never reset on deactivation,
        /// so PrepareUI can restore it.
        /// </summary>
        private void SetActiveMode(ActiveMode mode, bool isActive)
        {
            if (isActive)
            {
                this.lastActiveMode = mode;
                if (mode == ActiveMode.MultiCrossHair || mode == ActiveMode.Grid)
                {
                    this.toolPool.GetTool<PreviewTool>().Show();
                }
                else
                {
                    this.toolPool.GetTool<PreviewTool>().Hide();
                }
            }
            else
            {
                if (mode == this.lastActiveMode)
                {
                    this.toolPool.GetTool<PreviewTool>().Hide();
                }
            }
        }

        private void RegisterGridRelevantChanges()
        {
            this.GridHeight.PropertyChanged += this.OnGridRelevantParameterChanged;
            this.GridWidth.PropertyChanged += this.OnGridRelevantParameterChanged;
            this.PointCountX.PropertyChanged += this.OnGridRelevantParameterChanged;
            this.PointCountY.PropertyChanged += this.OnGridRelevantParameterChanged;
            // Display manager changes also trigger a grid recompute and redraw, not only edits of
            // the four parameters.
            this.displayManager.PropertyChanged += this.OnGridRelevantParameterChanged;
        }

        private void UnregisterGridRelevantChanges()
        {
            this.GridHeight.PropertyChanged -= this.OnGridRelevantParameterChanged;
            this.GridWidth.PropertyChanged -= this.OnGridRelevantParameterChanged;
            this.PointCountX.PropertyChanged -= this.OnGridRelevantParameterChanged;
            this.PointCountY.PropertyChanged -= this.OnGridRelevantParameterChanged;
            this.displayManager.PropertyChanged -= this.OnGridRelevantParameterChanged;
        }

        /// <summary>
        /// Recomputes spacing from size and count, then redraws. For example, width 100 µm with 3
        /// points gives 50 µm, and a count of 1 gives zero spacing, which avoids dividing by zero.
        /// </summary>
        private void OnGridRelevantParameterChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.PointCountX.QuantifiedValue == 1)
            {
                this.PointDistanceX = Length.Zero;
            }
            else
            {
                this.PointDistanceX = this.GridWidth.QuantifiedValue / (this.PointCountX.QuantifiedValue - 1);
            }

            if (this.PointCountY.QuantifiedValue == 1)
            {
                this.PointDistanceY = Length.Zero;
            }
            else
            {
                this.PointDistanceY = this.GridHeight.QuantifiedValue / (this.PointCountY.QuantifiedValue - 1);
            }

            DrawGrid();
        }

        private void RemoveAllPreviewData()
        {
            // worktable is null until PrepareUI has run, and then this does nothing.
            if (this.worktable != null)
            {
                this.worktable.RemoveAllPreviewData();
                this.worktable.SelectedPreviewPoint = null;
            }
        }

        private IResult PerformStageMove(PreviewPoint point)
        {
            // Moves the current camera to the point within the same well, passing MoveToPointCmd
            // as the lock command. The command result is null.
            BotChauffeur.CurrentCamToXYSameWell(sc: deviceManager.Bot, wt: worktable, pos: point.Position, lockCmd: MoveToPointCmd);
            return null;
        }

        /// <summary>
        /// Maps the public mode to the internal one. All throws, and any other value, including
        /// None, falls back to Grid.
        /// </summary>
        private void SetInitialMode(SelectorMode initialMode)
        {
            ActiveMode mode;
            switch (initialMode)
            {
                case SelectorMode.CrossHair:
                    mode = ActiveMode.CrossHair;
                    break;
                case SelectorMode.MultiCrossHair:
                    mode = ActiveMode.MultiCrossHair;
                    break;
                case SelectorMode.Grid:
                    mode = ActiveMode.Grid;
                    break;
                case SelectorMode.FreeForm:
                    mode = ActiveMode.FreeForm;
                    break;
                case SelectorMode.All:
                    throw new ArgumentOutOfRangeException(nameof(initialMode));
                default:
                    mode = ActiveMode.Grid;
                    break;
            }
            this.lastActiveMode = mode;
        }

        private IResult MoveToPrintChamberCenter()
        {
            try
            {
                // Find print plate on left plate
                if (this.worktable.LeftPlate is Base.Plates.UserPlate lPlate && lPlate.Layers.SingleOrDefault()?.Patterns.SingleOrDefault() is Base.Plates.Pattern pattern && pattern.XRepetition == 1 && pattern.YRepetition == 1)
                {
                    // cache results and protect from any changes during move
                    var bot = this.deviceManager.Bot;
                    var activeCamera = this.instrumentController.ActiveCamera;
                    // Switches to the top camera first when the bottom one is active, because the
                    // move below targets the top camera.
                    if (activeCamera == CameraPositions.Bottom)
                    {
                        this.instrumentController.ToTopCam();
                    }

                    using (bot.Lock())
                    {
                        // Under the bot lock, resolves the absolute position of pattern cell (1,
                        // 1) and moves the top camera there with the cantilever retracted.
                        var origin = this.worktable.GetAbsolutePosition(lPlate, pattern.GetOrigin(1, 1));
                        BotChauffeur.CamToXY(sc: bot, wt: this.worktable, cameraPos: CameraPositions.Top, pos: origin, retractOption: RetractCantileverOptions.Retract);
                    }
                }
                else
                {
                    this.CurrentState = "Left plate is not a valid print plate.";
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown as the current state and logged as a warning instead of
                // propagating, and the command still returns null.
                this.CurrentState = ex.Message;
                this.logger.Warn(ex);
            }

            return null;
        }

        private bool useGrid;
        private bool useCrossHair;
        private bool useFreeForm;
        private bool useMultiCrossHair;
        private Length pointDistanceX;
        private Length pointDistanceY;
        private bool initializedDependencies;
        /// <summary>
        /// The most recently activated mode. Deactivation does not clear it, so PrepareUI can
        /// reopen that mode, and the setters use it to decide whether shared tools stay visible.
        /// </summary>
        private ActiveMode lastActiveMode;

        private DisplayManager displayManager;
        private FreeModeSelectionTool freeModeTool;
        private PreviewPoint selectedPoint;
        private GridPreviewTool gridPreview;
        private bool freeFormTooManyPoints;
        private Worktable.Worktable worktable;
        private ToolPool toolPool;
        private DeviceManager deviceManager;
        private InstrumentController.InstrumentController instrumentController;
    }
}
