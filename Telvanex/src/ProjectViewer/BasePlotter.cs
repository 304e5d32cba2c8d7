/*
 * Keeps curve plotting off the UI thread. Property changes and toolbar or mouse actions call
 * Queue, which takes a state snapshot on the calling thread and adds a task to TaskWaitingList
 * only when the plotter is ready. The single worker thread takes tasks in order, skips any task
 * that a later waiting task of the same kind replaces, and runs the matching Do* hook on the
 * displayed curves. It then stores the curves and coordinate systems and hands them to the
 * renderer, rulers, legend and context menu through the Dispatcher. The mouse handlers change the
 * displayed ranges of the shown coordinate systems on the UI thread and queue a redraw. Dispose
 * queues ShutDown, which ends the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CurveAnalysisAPI;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Common part of the curve and sweep plotters. A worker thread takes the queued tasks one by one, lets the
    /// derived plotter compute the curves (the Do* hooks) and hands them to the <see cref="PlotRenderer"/> on the
    /// UI thread. The mouse zooms (wheel, region), drags, measures and shows the position in the plot; the named
    /// elements of the derived XAML (rulers, legend, loading indicator, error box) are found by name.
    /// </summary>
    public abstract class BasePlotter : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// A change goes through the virtual ChangeContents, so a derived plotter can react to it
        /// before or instead of queuing ChangeContents.
        /// </summary>
        public static readonly DependencyProperty PlottedContentsProperty = DependencyProperty.Register(nameof(PlottedContents),
            typeof(IList<PlotContent>), typeof(BasePlotter), new PropertyMetadata(null, (d, e) => ((BasePlotter)d).ChangeContents()));

        /// <summary>
        /// Binds two-way by default, so a parameters object set here also reaches the bound source;
        /// a change queues ChangeParameters.
        /// </summary>
        public static readonly DependencyProperty ComputableParametersProperty = DependencyProperty.Register(nameof(ComputableParameters),
            typeof(ComputableParameters), typeof(BasePlotter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((BasePlotter)d).ChangeParameters()));

        /// <summary>
        /// A change queues ChangeProperties through the virtual ChangeProperties.
        /// </summary>
        public static readonly DependencyProperty CantileverPropertiesProperty = DependencyProperty.Register(nameof(CantileverProperties),
            typeof(ICantileverProperties), typeof(BasePlotter), new PropertyMetadata(null, (d, e) => ((BasePlotter)d).ChangeProperties()));

        /// <summary> Smallest region (px²) a rectangle zoom accepts. </summary>
        private const int MinZoomRegion = 100;

        /// <summary>
        /// Rulers of both sides; UpdateSideRuler replaces one side's entries after each worker
        /// pass.
        /// </summary>
        protected List<RulersInfo> SideRulers = new List<RulersInfo>();
        /// <summary>
        /// The same list object goes into every state snapshot, and the worker replaces this field
        /// with state.newCoordSys after each task; the mouse handlers read it through Shown.
        /// </summary>
        protected IList<CoordSysInfo> CoordSysInfo = new List<CoordSysInfo>();
        /// <summary>
        /// The UI thread adds tasks through Queue and Dispose, and the worker thread is the only
        /// consumer.
        /// </summary>
        protected BlockingCollection<BasePlotterTasks> TaskWaitingList = new BlockingCollection<BasePlotterTasks>();
        /// <summary>
        /// Zero until Loaded, and IsReadyForTask refuses every task while its width or height is 0.
        /// </summary>
        protected Size plotRendererSize;
        protected Button compactModeBtn;
        protected StackPanel toolbarSp;
        protected PlotRenderer plotRenderer;

        /// <summary>
        /// A background thread, so it does not keep the process alive; it ends at a ShutDown task
        /// or when the queue is completed and empty.
        /// </summary>
        private readonly Thread worker;
        /// <summary>
        /// Curves of the last completed pass; the next hook starts from this list.
        /// </summary>
        private List<CurveInfo> displayed = new List<CurveInfo>();
        /// <summary>
        /// Common x interval set by UpdateOneXaxis and used by FillCoordSystems for the x range of
        /// new systems; null when no content range matched the unit.
        /// </summary>
        private Interval? xAxis;
        private bool compactMode;
        /// <summary>
        /// Position of the current press; null when no press is going on, and MouseMove treats the
        /// left button as pressed only while it is set.
        /// </summary>
        private Point? clickPos;
        /// <summary>
        /// Last pointer position in renderer pixels: the anchor of the wheel zoom and the second
        /// corner of the zoom region.
        /// </summary>
        private Point mousePos;
        /// <summary>
        /// At most one adorner is shown; every mouse move removes it before a new one may be made.
        /// </summary>
        private Adorner adorner;

        public event PropertyChangedEventHandler PropertyChanged;

        protected BasePlotter()
        {
            // Started at once, so the worker waits on the empty queue until the first task
            // arrives.
            worker = new Thread(Work) { IsBackground = true, Name = GetType().Name };
            worker.Start();
            Loaded += OnLoaded;
        }

        /// <summary> Takes the renderer's size (its first SizeChanged came before Loaded), plots the contents and follows the size. </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes a later Loaded (for example after the control is re-parented)
            // leave the SizeChanged handler attached only once.
            Loaded -= OnLoaded;
            plotRendererSize = plotRenderer.RenderSize;
            // If the renderer still has no size this is refused by IsReadyForTask, and the
            // SizeChanged handler below catches up.
            Queue(WorkerTasks.ChangeContents);
            plotRenderer.SizeChanged += (s, a) =>
            {
                plotRendererSize = a.NewSize;
                // While nothing is displayed yet (for example because the first ChangeContents was
                // refused at size 0), a resize runs the full contents change instead of a
                // resample.
                Queue(displayed.Count == 0 ? WorkerTasks.ChangeContents : WorkerTasks.ChangeSize);
            };
        }

        public IList<PlotContent> PlottedContents
        {
            get => (IList<PlotContent>)GetValue(PlottedContentsProperty);
            set => SetValue(PlottedContentsProperty, value);
        }

        public ComputableParameters ComputableParameters
        {
            get => (ComputableParameters)GetValue(ComputableParametersProperty);
            set => SetValue(ComputableParametersProperty, value);
        }

        public ICantileverProperties CantileverProperties
        {
            get => (ICantileverProperties)GetValue(CantileverPropertiesProperty);
            set => SetValue(CantileverPropertiesProperty, value);
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property when none is given.
        /// </summary>
        protected void Notify([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // The guard makes a second Dispose do nothing. ShutDown is added before
            // CompleteAdding, so tasks queued earlier still run before the worker returns at it.
            if (!TaskWaitingList.IsAddingCompleted)
            {
                TaskWaitingList.Add(new BasePlotterTasks(null, WorkerTasks.ShutDown));
                TaskWaitingList.CompleteAdding();
            }
        }

        #region Hooks of the derived plotters

        /// <summary>
        /// Empty here; derived plotters wire it up when they need double-click handling.
        /// </summary>
        protected virtual void ToggleButton_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        protected virtual void ChangeContents() => Queue(WorkerTasks.ChangeContents);

        protected virtual void ChangeParameters() => Queue(WorkerTasks.ChangeParameters);

        protected virtual void ChangeProperties() => Queue(WorkerTasks.ChangeProperties);

        /// <summary> Tasks are queued only once the renderer has a size and something is to be plotted. </summary>
        protected virtual bool IsReadyForTask(WorkerTasks task)
        {
            // The base ignores which task is asked for; overrides can decide per kind.
            return plotRenderer != null && plotRendererSize.Width > 0 && plotRendererSize.Height > 0 && PlottedContents != null;
        }

        protected virtual WpfBaseState SetCurrentState()
        {
            // PlottedContents is copied into a new list, so later changes to that collection do
            // not reach the queued task. The coordinate systems go in as the same list object, and
            // the click position falls back to the pointer position when no press is going on.
            return new WpfBaseState(compactMode, PlottedContents?.ToList() ?? new List<PlotContent>(), CoordSysInfo,
                displayed.Select(x => x.StaticInfo).ToList(), ZoomOrientation.None, mousePos, clickPos ?? mousePos, new Point());
        }

        protected virtual WpfBaseState InitCurrentState()
        {
            return new WpfBaseState(false, new List<PlotContent>(), new List<CoordSysInfo>(), new List<StaticInfo>(), ZoomOrientation.None, new Point(), new Point(), new Point());
        }

        /// <summary>
        /// The hooks that take a ref may hand back a different list, which the worker then
        /// displays; the others change the list they are given. By default each one only resamples.
        /// </summary>
        protected virtual void DoParametersChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed) => ProcessAllZoomedCurves(state, toBeDisplayed);

        protected virtual void DoPropertiesChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed) => ProcessAllZoomedCurves(state, toBeDisplayed);

        protected virtual void DoContentsChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed) => ProcessAllZoomedCurves(state, toBeDisplayed);

        protected virtual void DoShapeChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed) => ProcessAllZoomedCurves(state, toBeDisplayed);

        protected virtual void DoSizeChange(WpfBaseState state, List<CurveInfo> toBeDisplayed) => ProcessAllZoomedCurves(state, toBeDisplayed);

        protected virtual void DoDomainChange(WpfBaseState state, List<CurveInfo> toBeDisplayed) => ProcessAllZoomedCurves(state, toBeDisplayed);

        protected virtual void DoVisibilityChange(WpfBaseState state, List<CurveInfo> toBeDisplayed) => ProcessAllZoomedCurves(state, toBeDisplayed);

        protected virtual void InitStaticInfo(List<CurveInfo> toBeDisplayed, PlotInput plotinput)
        {
            // Builds the fixed curve description from a plot input; a SweepPlotInput gives
            // PlotTypes.Sweeping, any other input PlotTypes.Any.
            CurveInfo info = new CurveInfo();
            info.StaticInfo.Handle = plotinput.plotHandle;
            info.StaticInfo.DataName = plotinput.name;
            info.StaticInfo.RenderingType = plotinput.renderingType;
            info.StaticInfo.RenderingColor = ColorHelpers.HueToBrush(plotinput.hsvColor);
            info.StaticInfo.IsVisible = plotinput.isVisible;
            info.StaticInfo.PlotType = plotinput is SweepPlotInput ? PlotTypes.Sweeping : PlotTypes.Any;
            toBeDisplayed.Add(info);
        }

        /// <summary> Samples every visible curve into its coordinate system and lets PlotSwitcher draw it. </summary>
        protected virtual void ProcessAllZoomedCurves(WpfBaseState state, List<CurveInfo> toBeDisplayed)
        {
            // Only visible curves are sampled; a curve with no coordinate system or no content
            // holding its handle is passed over.
            foreach (CurveInfo info in toBeDisplayed.Where(x => x.StaticInfo.IsVisible))
            {
                CoordSysInfo coordsys = state.newCoordSys.FirstOrDefault(x => x.Handles.Contains(info.StaticInfo.Handle));
                PlotContent content = state.newContents.FirstOrDefault(x => x.plotInputs.Any(y => y.plotHandle == info.StaticInfo.Handle));
                if (coordsys != null && content != null)
                {
                    // Sampled at the renderer's pixel size; the uint cast drops the fraction, e.g.
                    // a width of 640.6 gives 640 samples across.
                    PlotSwitcher(state.compactMode, info, (BetaResult)content.SubSampleData((uint)plotRendererSize.Width, (uint)plotRendererSize.Height, coordsys, info.StaticInfo.Handle));
                }
            }
        }

        protected abstract void PlotSwitcher(bool compactmode, CurveInfo curveinfo, BetaResult result);

        #endregion

        #region Helpers of the derived plotters

        /// <summary> Rebuilds the rulers of one side from the coordinate systems shown there. </summary>
        protected void UpdateSideRuler(ref List<RulersInfo> rulers, IList<CoordSysInfo> coordsys, GraphSide side)
        {
            // Keeps the other side's rulers and rebuilds this side's; a system whose displayed y
            // minimum is null gets no ruler.
            rulers = rulers.Where(x => x.WhichSide != side).Concat(coordsys.Where(x => x.WhichSide == side && x.displayedRanges?.PlotYmin != null).Select(x => new RulersInfo(x))).ToList();
            List<RulersInfo> shown = rulers.Where(x => x.WhichSide == side).ToList();
            // FindName looks the element up in the derived XAML; without it the rulers are still
            // stored but not shown.
            if (FindName(side == GraphSide.Left ? "LeftDataRulers" : "RightDataRulers") is ItemsControl items)
            {
                items.ItemsSource = shown;
            }
        }

        /// <summary> Takes the common x range of all contents for the x unit; the coordinate systems share it. </summary>
        protected void UpdateOneXaxis(List<PlotContent> contents, IList<CoordSysInfo> coordsys, string xUnit)
        {
            // Only ranges with this x unit and both x limits set count; e.g. [0, 2] and [1, 5]
            // give the axis [0, 5].
            List<BetaPlotRanges> ranges = contents.Where(c => c.plotRanges != null).SelectMany(c => c.plotRanges)
                .Where(r => r.xUnit == xUnit && r.PlotXmin.HasValue && r.PlotXmax.HasValue).ToList();
            xAxis = ranges.Any() ? new Interval(ranges.Min(r => r.PlotXmin.Value), ranges.Max(r => r.PlotXmax.Value)) : null;
            // When xAxis is null no system changes. Full and displayed x ranges are both
            // overwritten, so any x zoom of these systems is undone.
            foreach (CoordSysInfo c in coordsys.Where(c => c.GraphUnitX == xUnit && xAxis != null))
            {
                c.fullRanges.PlotXmin = c.displayedRanges.PlotXmin = xAxis.Value.Min;
                c.fullRanges.PlotXmax = c.displayedRanges.PlotXmax = xAxis.Value.Max;
            }
        }

        /// <summary>
        /// Puts each shown curve without a coordinate system into the one of its unit pair, making one where there
        /// is none yet (sides alternate left, right); the ranges cover all its curves.
        /// </summary>
        protected void FillCoordSystems(List<CurveInfo> toBeDisplayed, IList<PlotContent> contents, IList<CoordSysInfo> coordsys)
        {
            // Only curves that are in no system yet are handled; a curve whose content has no
            // matching range is skipped and tried again on the next call.
            foreach (CurveInfo info in toBeDisplayed.Where(x => !coordsys.Any(c => c.Handles.Contains(x.StaticInfo.Handle))))
            {
                PlotContent content = contents.FirstOrDefault(x => x.plotInputs.Any(y => y.plotHandle == info.StaticInfo.Handle));
                // First cannot miss here, because the content was found through the same handle.
                PlotInput input = content?.plotInputs.First(y => y.plotHandle == info.StaticInfo.Handle);
                BetaPlotRanges range = content?.plotRanges?.FirstOrDefault(r => r.xUnit == input.xUnit && r.yUnit == input.yUnit && r.PlotYmin.HasValue && r.PlotXmin.HasValue);
                if (range == null)
                {
                    continue;
                }
                CoordSysInfo target = coordsys.FirstOrDefault(c => c.GraphUnitX == input.xUnit && c.GraphUnitY == input.yUnit);
                if (target == null)
                {
                    // A new system takes its x range from the common axis when there is one,
                    // otherwise from this curve's range. Its displayed ranges start as a separate
                    // copy, so zooming never changes the full ranges.
                    BetaPlotRanges full = new BetaPlotRanges(xAxis?.Min ?? range.PlotXmin, xAxis?.Max ?? range.PlotXmax, range.PlotYmin, range.PlotYmax, input.xUnit, input.yUnit);
                    // Sides alternate by the number of existing systems: 0 gives Left, 1 Right, 2
                    // Left.
                    target = new CoordSysInfo(input.xUnit, input.yUnit, full, new BetaPlotRanges(full.PlotXmin, full.PlotXmax, full.PlotYmin, full.PlotYmax, input.xUnit, input.yUnit),
                        new List<string>(), input.name, coordsys.Count % 2 == 0 ? GraphSide.Left : GraphSide.Right, info.StaticInfo.RenderingColor);
                    coordsys.Add(target);
                }
                // The y range is widened to cover this curve too, e.g. [-1, 2] and [0, 3] give
                // [-1, 3]; the displayed range is reset to it as well.
                target.fullRanges.PlotYmin = target.displayedRanges.PlotYmin = Math.Min(target.fullRanges.PlotYmin.Value, range.PlotYmin.Value);
                target.fullRanges.PlotYmax = target.displayedRanges.PlotYmax = Math.Max(target.fullRanges.PlotYmax.Value, range.PlotYmax.Value);
                target.Handles.Add(info.StaticInfo.Handle);
            }
        }

        /// <summary>
        /// The pixel points of two components of a phase, y counting upwards as the analyser gives it: the
        /// renderer turns curves, special points and offset lines alike to count from the top.
        /// </summary>
        protected List<Point> DrawPhase(SharpPhase phase, PhaseComponent component)
        {
            // With the tValues flag t is horizontal, otherwise x; with the yValues flag y is
            // vertical, otherwise x. Zip stops at the shorter list.
            List<double> h = component.HasFlag(PhaseComponent.tValues) ? phase.tValues : phase.xValues;
            List<double> v = component.HasFlag(PhaseComponent.yValues) ? phase.yValues : phase.xValues;
            return h.Zip(v, (a, b) => new Point(a, b)).ToList();
        }

        /// <summary> Legend name of the n-th curve of a phase, e.g. "Approach 2". </summary>
        protected string NameGenerator(string phaseName, int n) => phaseName + " " + n;

        /// <summary> Letter of the i-th marked point: A..Z, then AA, AB... </summary>
        protected string CharGenerator(int i) => i < 26 ? ((char)('A' + i)).ToString() : CharGenerator(i / 26 - 1) + CharGenerator(i % 26);

        #endregion

        #region Worker

        private void Queue(WorkerTasks task)
        {
            // A task is dropped without notice when the queue is shut down or the plotter is not
            // ready; the snapshot is taken here, on the calling thread.
            if (!TaskWaitingList.IsAddingCompleted && IsReadyForTask(task))
            {
                TaskWaitingList.Add(new BasePlotterTasks(SetCurrentState(), task));
            }
        }

        private void Work()
        {
            // Blocks until a task is added or the queue is completed and empty.
            foreach (BasePlotterTasks task in TaskWaitingList.GetConsumingEnumerable())
            {
                if (task.Task == WorkerTasks.ShutDown)
                {
                    return;
                }
                // Only the latest of a run of waiting tasks of the same kind counts.
                if (TaskWaitingList.Any(x => x.Task == task.Task))
                {
                    continue;
                }
                Show("isLoadingIndicator", null);
                try
                {
                    WpfBaseState state = task.State;
                    // Starts as the displayed list itself, so hooks without ref change it in
                    // place.
                    List<CurveInfo> curves = displayed;
                    switch (task.Task)
                    {
                        case WorkerTasks.ChangeContents: DoContentsChange(state, ref curves); break;
                        case WorkerTasks.ChangeParameters: DoParametersChange(state, ref curves); break;
                        case WorkerTasks.ChangeProperties: DoPropertiesChange(state, ref curves); break;
                        case WorkerTasks.ChangeShape: DoShapeChange(state, ref curves); break;
                        case WorkerTasks.ChangeSize: DoSizeChange(state, curves); break;
                        case WorkerTasks.ChangeDomain: DoDomainChange(state, curves); break;
                        case WorkerTasks.ChangeVisibility: DoVisibilityChange(state, curves); break;
                        default: ProcessAllZoomedCurves(state, curves); break;
                    }
                    // Reached only when the hook returned without an exception; otherwise
                    // displayed and CoordSysInfo keep their previous values.
                    displayed = curves;
                    CoordSysInfo = state.newCoordSys;
                    // Invoke waits until the UI is updated, so the next task starts after this
                    // display is done.
                    Dispatcher.Invoke(() =>
                    {
                        // A fresh list every pass, so the DataContext value changes even when the
                        // hook changed the list in place.
                        plotRenderer.DataContext = new List<CurveInfo>(curves);
                        UpdateSideRuler(ref SideRulers, CoordSysInfo, GraphSide.Left);
                        UpdateSideRuler(ref SideRulers, CoordSysInfo, GraphSide.Right);
                        if (FindName("BottomDataRulers") is ItemsControl bottom)
                        {
                            // The bottom ruler comes from the first coordinate system only.
                            bottom.ItemsSource = CoordSysInfo.Take(1).Where(x => x.displayedRanges?.PlotXmin != null).Select(x => new RulersInfo(x)).ToList();
                        }
                        List<StaticInfo> legendItems = curves.Select(x => x.StaticInfo).ToList();
                        if (FindName("LegendPanel") is ItemsControl legend)
                        {
                            legend.ItemsSource = legendItems;
                        }
                        // The root element's context menu lists the same legend items, whose check
                        // boxes call CheckBox_Checked and CheckBox_Unchecked.
                        if (Content is FrameworkElement { ContextMenu: ContextMenu menu })
                        {
                            menu.ItemsSource = legendItems;
                        }
                    });
                    // Hides both the loading indicator and the error box.
                    Show(null, null);
                }
                catch (Exception ex)
                {
                    // The message is shown and the worker goes on with the next task.
                    Show("ErrorBox", ex.Message);
                }
            }
        }

        /// <summary> Shows one of loading indicator and error box (or neither), on the UI thread. </summary>
        private void Show(string element, string error)
        {
            // BeginInvoke does not wait, so the worker can call this without blocking on the UI
            // thread.
            Dispatcher.BeginInvoke(() =>
            {
                foreach (string name in new[] { "isLoadingIndicator", "ErrorBox" })
                {
                    if (FindName(name) is FrameworkElement e)
                    {
                        e.Visibility = name == element ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                // Cleared when there is no error.
                if (FindName("ErrorBox") is TextBox box)
                {
                    box.Text = error ?? string.Empty;
                }
            });
        }

        #endregion

        #region Mouse and toolbar (the handlers of the plotter XAML)

        private bool IsChecked(string name) => FindName(name) is System.Windows.Controls.Primitives.ToggleButton b && b.IsChecked == true;

        /// <summary>
        /// Only systems with both displayed minima set; the handlers read .Value of these minima on
        /// this filter.
        /// </summary>
        private List<CoordSysInfo> Shown => CoordSysInfo.Where(x => x.displayedRanges?.PlotXmin != null && x.displayedRanges.PlotYmin != null).ToList();

        /// <summary> Applies a change of the displayed ranges and queues the redraw. </summary>
        private void ChangeRanges(Action<BetaPlotRanges> change, WorkerTasks task)
        {
            // The displayedRanges objects are changed in place; since CoordSysInfo goes into the
            // snapshot as the same list, the queued task sees the change.
            foreach (CoordSysInfo c in Shown)
            {
                change(c.displayedRanges);
            }
            Queue(task);
        }

        /// <summary> Zooms all systems about the pointer: in by 20 % per notch, out alike. </summary>
        protected void plotRenderer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The point under the pointer stays fixed: with the range [0, 10] and the pointer in
            // the middle, x is 5, and zooming in gives [1, 9], zooming out [-1.25, 11.25].
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            // fy is flipped because pixel y counts downward and data y upward; Math.Max(…, 1)
            // avoids dividing by zero.
            double fx = mousePos.X / Math.Max(plotRendererSize.Width, 1), fy = 1 - mousePos.Y / Math.Max(plotRendererSize.Height, 1);
            ChangeRanges(r =>
            {
                double x = r.PlotXmin.Value + fx * (r.PlotXmax.Value - r.PlotXmin.Value), y = r.PlotYmin.Value + fy * (r.PlotYmax.Value - r.PlotYmin.Value);
                r.PlotXmin = x - (x - r.PlotXmin) * factor;
                r.PlotXmax = x + (r.PlotXmax - x) * factor;
                r.PlotYmin = y - (y - r.PlotYmin) * factor;
                r.PlotYmax = y + (r.PlotYmax - y) * factor;
            }, WorkerTasks.ChangeZoom);
            e.Handled = true;
        }

        protected void plotRenderer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Position in renderer coordinates, the same space as mousePos.
            clickPos = e.GetPosition(plotRenderer);
        }

        /// <summary> Drags the plot, or draws the measurement, zoom region or position read-out while the pointer moves. </summary>
        protected void plotRenderer_MouseMove(object sender, MouseEventArgs e)
        {
            // The previous position gives the drag step of this single move event.
            Point last = mousePos;
            mousePos = e.GetPosition(plotRenderer);
            RemoveAdorner();
            bool pressed = e.LeftButton == MouseButtonState.Pressed && clickPos.HasValue;
            if (pressed && IsChecked("dragbtn"))
            {
                // The step as a fraction of the renderer; moving 64 px right on a 640 px plot
                // shifts the x range by 10 % of its width to lower values, so the curves follow
                // the pointer. The y sign is opposite because pixel y counts downward.
                double dx = (mousePos.X - last.X) / Math.Max(plotRendererSize.Width, 1), dy = (mousePos.Y - last.Y) / Math.Max(plotRendererSize.Height, 1);
                ChangeRanges(r =>
                {
                    double w = r.PlotXmax.Value - r.PlotXmin.Value, h = r.PlotYmax.Value - r.PlotYmin.Value;
                    r.PlotXmin -= dx * w;
                    r.PlotXmax -= dx * w;
                    r.PlotYmin += dy * h;
                    r.PlotYmax += dy * h;
                }, WorkerTasks.ChangeDrag);
            }
            else if (pressed && IsChecked("mesurebtn"))
            {
                adorner = new MeasurementAdorner(plotRenderer, Shown, clickPos.Value, mousePos, plotRendererSize.Width, plotRendererSize.Height);
            }
            else if (pressed && IsChecked("regionzoombtn"))
            {
                // The adorner gets MinZoomRegion so it can tell an accepted region from a too
                // small one.
                adorner = new RectangleZoomAdorner(plotRenderer, new Rect(clickPos.Value, mousePos), Shown, plotRendererSize.Width, plotRendererSize.Height, MinZoomRegion);
            }
            else if (IsChecked("posbtn") && Shown.Any())
            {
                adorner = new PositionAdorner(plotRenderer, Shown, PlotDomains.Absolute, mousePos, plotRendererSize.Width, plotRendererSize.Height);
            }
            // Non-null only when one branch above made a new adorner, since RemoveAdorner cleared
            // it.
            if (adorner != null)
            {
                AdornerLayer.GetAdornerLayer(plotRenderer)?.Add(adorner);
            }
        }

        /// <summary> Ends a press: a large enough zoom region becomes the displayed range. </summary>
        protected void plotterGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (clickPos.HasValue && IsChecked("regionzoombtn"))
            {
                Rect rect = new Rect(clickPos.Value, mousePos);
                // Area in px²: a 20 × 4 drag (80) is ignored, 20 × 6 (120) zooms.
                if (rect.Width * rect.Height > MinZoomRegion)
                {
                    // Edges as fractions of the renderer; y is flipped so the bottom edge gives
                    // the lower data limit. On a 640 × 480 plot, top 120 and bottom 240 give y0 =
                    // 0.5 and y1 = 0.75.
                    double x0 = rect.Left / plotRendererSize.Width, x1 = rect.Right / plotRendererSize.Width;
                    double y0 = 1 - rect.Bottom / plotRendererSize.Height, y1 = 1 - rect.Top / plotRendererSize.Height;
                    ChangeRanges(r =>
                    {
                        double w = r.PlotXmax.Value - r.PlotXmin.Value, h = r.PlotYmax.Value - r.PlotYmin.Value, xmin = r.PlotXmin.Value, ymin = r.PlotYmin.Value;
                        r.PlotXmin = xmin + x0 * w;
                        r.PlotXmax = xmin + x1 * w;
                        r.PlotYmin = ymin + y0 * h;
                        r.PlotYmax = ymin + y1 * h;
                    }, WorkerTasks.ChangeRectangle);
                }
            }
            // Every press ends here, whether or not it zoomed.
            clickPos = null;
            RemoveAdorner();
        }

        /// <summary>
        /// Nothing in this class hides the toolbar again.
        /// </summary>
        protected void plotRenderer_MouseEnter(object sender, MouseEventArgs e)
        {
            if (toolbarSp != null)
            {
                toolbarSp.Visibility = Visibility.Visible;
            }
        }

        /// <summary> Compact mode hides the toolbar and the marked points. </summary>
        protected void compactmodebtn_Click(object sender, RoutedEventArgs e)
        {
            compactMode = !compactMode;
            // The manipulation panel is collapsed in compact mode.
            if (FindName("manipsp") is FrameworkElement manipulation)
            {
                manipulation.Visibility = compactMode ? Visibility.Collapsed : Visibility.Visible;
            }
            // The snapshot carries the new compactMode to the hooks and PlotSwitcher.
            Queue(WorkerTasks.ChangeMode);
        }

        protected void resetbtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (CoordSysInfo c in Shown)
            {
                // A fresh object with the full ranges' values, so later zooms still leave
                // fullRanges unchanged.
                c.displayedRanges = new BetaPlotRanges(c.fullRanges.PlotXmin, c.fullRanges.PlotXmax, c.fullRanges.PlotYmin, c.fullRanges.PlotYmax, c.GraphUnitX, c.GraphUnitY);
            }
            Queue(WorkerTasks.ChangeReset);
        }

        /// <summary> Ends the manipulation mode: no tool stays selected. </summary>
        protected void cancelbtn_Click(object sender, RoutedEventArgs e)
        {
            // Unchecking all four tools leaves MouseMove with no drag, measurement, zoom region or
            // position read-out.
            foreach (string name in new[] { "posbtn", "dragbtn", "mesurebtn", "regionzoombtn" })
            {
                if (FindName(name) is System.Windows.Controls.Primitives.ToggleButton b)
                {
                    b.IsChecked = false;
                }
            }
            clickPos = null;
            RemoveAdorner();
        }

        /// <summary> Legend menu items show or hide the curve of their StaticInfo. </summary>
        protected void CheckBox_Checked(object sender, RoutedEventArgs e) => SetVisible(sender, true);

        protected void CheckBox_Unchecked(object sender, RoutedEventArgs e) => SetVisible(sender, false);

        private void SetVisible(object sender, bool visible)
        {
            // The flag is changed on the item's StaticInfo, and ProcessAllZoomedCurves draws only
            // curves whose IsVisible is true.
            if (sender is FrameworkElement { DataContext: StaticInfo info })
            {
                info.IsVisible = visible;
                Queue(WorkerTasks.ChangeVisibility);
            }
        }

        private void RemoveAdorner()
        {
            if (adorner != null)
            {
                // GetAdornerLayer returns null when there is no adorner layer above the renderer,
                // hence the ?. call.
                AdornerLayer.GetAdornerLayer(plotRenderer)?.Remove(adorner);
                adorner = null;
            }
        }

        #endregion
    }
}
