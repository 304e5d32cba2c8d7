/*
 * Shows streamed samples as scrolling curves in a WPF control and keeps axis rulers, a curve menu
 * and text summaries bound to it. Each AddAtCurves batch goes into the shared OscilloscopeModel
 * under its synchObj lock; then ranges are recomputed, points are rescaled to pixels and rulers
 * are refreshed. After that the time window advances by one sample period and OscInfo is
 * republished. Resizing sets how much time fits on screen. Checkbox events copy visibility back
 * into the model and refresh the rulers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System;
using System.Windows;
using Telvanex.Base.Resources;
using Telvanex.Tools;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Interaction logic for Oscillator.xaml
    /// </summary>
    public partial class Oscillator : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for DynOscTextInfo, replaced wholesale through the updateDynOscTextInfo
        /// callback that AddAtCurves hands to the model.
        /// </summary>
        private List<OscTextualSummary> dynOscTextInfo;    

        private List<OscillationInfo> oscInfo;
        private OscilloscopeModel oscilloscopeModel;
        public string X_axisUnit = PlotterStrings.Unit_s;

        /// <summary>
        /// Static captions for each zoom factor, shared by every instance; they are exposed through
        /// ZoomCaptions because the control is its own DataContext.
        /// </summary>
        private static readonly Dictionary<OscillatorZoomFactor, string> zoomCaptions = new Dictionary<OscillatorZoomFactor, string>()
        {
           {OscillatorZoomFactor.Auto, "auto"},
           {OscillatorZoomFactor.X1, "x1"},
           {OscillatorZoomFactor.X2, "x2"},
           {OscillatorZoomFactor.X5, "x5"},
           {OscillatorZoomFactor.X10, "x10"},
           {OscillatorZoomFactor.X20, "x20"},
           {OscillatorZoomFactor.X50, "x50"},
        };
        public event PropertyChangedEventHandler PropertyChanged;
        public Dictionary<OscillatorZoomFactor, string> ZoomCaptions
        {
            get { return zoomCaptions; }
        }

        /// <summary>
        /// Read in UpdateOscillatorRanges and chosen by the coordinate system's side; setting it
        /// raises no change notification and only affects the next batch.
        /// </summary>
        public OscillatorZoomFactor LeftZoom { get; set; }
        public OscillatorZoomFactor RightZoom { get; set; }
        public List<OscillationInfo> OscInfo
        {
            get { return oscInfo; }
            // Going from null to any list also counts as a change, because null?.Count is a null
            // int? and differs from any count.
            private set 
            { 
                // The menu is read again only when the curves came or went, not on every batch.
                bool curvesChanged = oscInfo?.Count != value?.Count;
                oscInfo = value;
                Notify();
                if (curvesChanged) Notify(nameof(MenuInfo));
            }
        }

        /// <summary>
        /// Work on shared model state happens inside the lock. If the range checks throw, the lock
        /// is still released, but the time shift and the OscInfo update below are skipped.
        /// </summary>
        public void AddAtCurves(IEnumerable<Tuple<string, double>> values)
        {
            lock (oscilloscopeModel.synchObj)
            {
                oscilloscopeModel.AddValuesToPointStreams(values);
                oscilloscopeModel.UpdateOscillatorText(updateDynOscTextInfo, values);
                UpdateOscillatorRanges();
            }

            // Each batch advances the window by one sample period, so at SampFreq 1000 both ends
            // move 0.001 s later.
            oscilloscopeModel.timeRange =
                new Interval(oscilloscopeModel.timeRange.Min + 1 / oscilloscopeModel.SampFreq,
                                oscilloscopeModel.timeRange.Max + 1 / oscilloscopeModel.SampFreq);
            // A new list is built from dynOscInfo in the same order, which is what lets
            // UpdateDisplayedCurves match entries by index.
            OscInfo = new List<OscillationInfo>(oscilloscopeModel.dynOscInfo);
        }

        /// <summary>
        /// For each coordinate system, recomputes the X and Y ranges once per non-empty source it
        /// handles and then rescales that source. Single throws unless exactly one dynOscInfo entry
        /// has the source's handle.
        /// </summary>
        private void UpdateOscillatorRanges()
        {
            foreach (var coordsys in oscilloscopeModel.coordSystems)
            {
                foreach (var pointstream in
                                oscilloscopeModel.sources.Where(x => x.rawPoints.Any() && coordsys.Handles.Contains(x.curveHandle)))
                {
                    var zoomFactor = coordsys.WhichSide == GraphSide.Left
                        ? LeftZoom : RightZoom;

                    coordsys.PlottedXRange = oscilloscopeModel.CalculateXRange(coordsys);
                    coordsys.PlottedYRange = oscilloscopeModel.CalculateYRange(coordsys, zoomFactor);
                    // A zero or NaN height cannot be mapped to pixels, so the batch is aborted
                    // with an exception instead.
                    if (coordsys.PlottedYRange.Range == 0) throw new InvalidOperationException("Null range in oscillator");
                    if (Double.IsNaN(coordsys.PlottedYRange.Range)) throw new InvalidOperationException("Invalid range in oscillator");
                    Rescale(pointstream, coordsys,
                        oscilloscopeModel.dynOscInfo.Single(x => x.Handle == pointstream.curveHandle));
                }
            }
        }

        private void Rescale(PointStream pointstream, OscCoordSys coordSys, OscillationInfo oscinfo)
        {
            // Rendering reads the pixel points stored here; they are recomputed from the raw
            // samples on every batch, not shifted.
            oscinfo.RenderingInfo.pointsToBeRendered =
               oscilloscopeModel.Scale(pointstream.rawPoints, coordSys.PlottedXRange, coordSys.PlottedYRange);

            UpdateRulers(coordSys);
        }

        /// <summary>
        /// Updates left and right side rulers, from the coordinate system
        /// </summary>
        /// <param name="coordsys"></param>
        private void UpdateRulers(OscCoordSys coordsys)
        {
            // The first call for a Name adds the coordinate system and notifies, so the view
            // re-reads the ruler list. Later calls only push the new Y range into the stored
            // entry.
            if (coordsys.WhichSide == GraphSide.Left)
            {
                if (!oscilloscopeModel.leftRulers.Any(x => x.Name == coordsys.Name))
                {
                    oscilloscopeModel.leftRulers.Add(coordsys);
                    Notify("LeftData");
                }
                else oscilloscopeModel.leftRulers.Single(x => x.Name == coordsys.Name).
                    UpdateRangeY(coordsys.PlottedYRange, coordsys.scalingFactorY);
            }
            if (coordsys.WhichSide == GraphSide.Right)
            {
                if (!oscilloscopeModel.rightRulers.Any(x => x.Name == coordsys.Name))
                {
                    oscilloscopeModel.rightRulers.Add(coordsys);
                    Notify("RightData");
                }
                else oscilloscopeModel.rightRulers.Single(x => x.Name == coordsys.Name).
                    UpdateRangeY(coordsys.PlottedYRange, coordsys.scalingFactorY);
            }
            // time (x - axis) rulers

            if (oscilloscopeModel.bottomRulers == null || !oscilloscopeModel.bottomRulers.Any())
            {
                // The bottom ruler is created once, from whichever coordinate system arrives
                // first. It stays a single entry, which the Single call below relies on.
                oscilloscopeModel.bottomRulers = new List<RulersInfo> { coordsys };
                Notify("BottomData");
            }

            // Time is shown relative to now: with displayedTime 0.8 the axis spans -0.8 to 0.
            oscilloscopeModel.bottomRulers.Single().UpdateRangeX(new Interval(-oscilloscopeModel.displayedTime, 0), 1);

        }

        /// <summary>
        /// Copies checkbox state into the model by index. A coordinate system stays visible while
        /// any of its curves is visible.
        /// </summary>
        private void UpdateDisplayedCurves()
        {
            for (int i = 0; i < OscInfo.Count; i++)
                oscilloscopeModel.dynOscInfo[i].IsVisible = OscInfo[i].IsVisible;                       

            foreach (var coordsys in oscilloscopeModel.coordSystems)
            {
                coordsys.IsVisible = oscilloscopeModel.dynOscInfo.Where(x => coordsys.Handles.Contains(x.Handle)).Any(x => x.IsVisible);

                UpdateRulers(coordsys);
            }

            // Both sides are notified unconditionally, because LeftData and RightData filter on
            // IsVisible and may have changed even when no ruler was added.
            Notify("LeftData");
            Notify("RightData");
        }

        public System.Collections.Generic.List<OscCoordSys> LeftData
        {
            get
            {
                // The negated comparison also catches NaN. Below 300 px no side rulers are
                // offered, and each call returns a new list.
                if (!(oscilloscopeModel.ActualWidth >= 300))
                {
                    return new List<OscCoordSys>();
                }
                if (oscilloscopeModel.leftRulers == null)
                {
                    return new List<OscCoordSys>();
                }
                return oscilloscopeModel.leftRulers.Where(x => x.IsVisible == true).ToList();
            }
        }

        public System.Collections.Generic.List<OscCoordSys> RightData
        {
            get
            {
                if (!(oscilloscopeModel.ActualWidth >= 300))
                {
                    return new List<OscCoordSys>();
                }
                if (oscilloscopeModel.rightRulers == null)
                {
                    return new List<OscCoordSys>();
                }
                return oscilloscopeModel.rightRulers.Where(x => x.IsVisible == true).ToList();
            }
        }

        public List<RulersInfo> BottomData
        {
            get
            {
                // Same cutoff for the time axis, at 100 px of height; unlike the side lists, the
                // stored list itself is returned.
                if (!(oscilloscopeModel.ActualHeight >= 100))
                {
                    return new List<RulersInfo>();
                }
                if (oscilloscopeModel.bottomRulers == null)
                {
                    return new List<RulersInfo>();
                }
                return oscilloscopeModel.bottomRulers;
            }
        }

        public List<OscillationInfo> MenuInfo
        {
            get
            {
                // Never null, so the menu binding always gets a list.
                return OscInfo == null ? new List<OscillationInfo>() : OscInfo;
            }
        }

        public Oscillator(OscilloscopeModel oscilloscopeModel)
        {
            // The model is assigned before InitializeComponent and DataContext, so property
            // getters evaluated by bindings find it set.
            this.oscilloscopeModel = oscilloscopeModel;            

            InitializeComponent();
            DataContext = this;
        }

        private void oscillationRenderer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            oscilloscopeModel.oscillatorWidth = oscilloscopeModel.oscillatorWidth != 0 ? Math.Max(0, e.NewSize.Width) : e.NewSize.Width;
            oscilloscopeModel.oscillatorHeight = oscilloscopeModel.oscillatorHeight != 0 ? Math.Max(0, e.NewSize.Height) : e.NewSize.Height;
            // One sample per pixel: 800 px at 1000 Hz shows 0.8 s.
            oscilloscopeModel.displayedTime = oscilloscopeModel.oscillatorWidth / oscilloscopeModel.SampFreq;

            // With no samples the window ends at 0. Otherwise it ends at the first source's last
            // X, so last X 5.0 and 0.8 s give 4.2 to 5.0.
            if (oscilloscopeModel?.sources is null || oscilloscopeModel.sources.Count == 0 || !oscilloscopeModel.sources.First().rawPoints.Any())
            {
                oscilloscopeModel.timeRange = new Interval(-1 * oscilloscopeModel.displayedTime, 0);
            }
            else
            {
                oscilloscopeModel.timeRange = new Interval(
                    -1 * oscilloscopeModel.displayedTime + oscilloscopeModel.sources.First().rawPoints.Last().X,
                    oscilloscopeModel.sources.First().rawPoints.Last().X);
            }
        }

        /// <summary>
        /// Checking and unchecking both resync every curve, not just the one that changed.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateDisplayedCurves();
        }
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateDisplayedCurves();
        }

        /// <summary>
        /// Called by the model while AddAtCurves holds the lock; assigning through the property
        /// raises the notification.
        /// </summary>
        private void updateDynOscTextInfo(List<OscTextualSummary> items)
        {
            DynOscTextInfo = items;
        }

        public List<OscTextualSummary> DynOscTextInfo
        {
            get { return dynOscTextInfo; }
            set { dynOscTextInfo = value; Notify(); }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call it bare and other
        /// callers pass names explicitly.
        /// </summary>
        private void Notify([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }

        private void ZoomComboBox_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The cast throws if the handler is attached to anything other than a ComboBox.
            UiBehaviors.ScrollComboBox((ComboBox)sender, e);
        }
    }
}
