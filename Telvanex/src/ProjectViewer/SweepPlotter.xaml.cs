/*
 * Code-behind for a plot control that shows sweep data and turns each change of parameters or
 * cantilever properties into a queued work item. ChangeParameters and ChangeProperties take a
 * WpfSweepState snapshot of the UI and add it to TaskWaitingList once IsReadyForTask passes. The
 * Do…Change handlers cast that snapshot back, load sweeps where needed, and reprocess the zoomed
 * curves. A sweep reload yields a fit whose metadata goes into a new ComputableParameters, which
 * is then assigned on the UI thread. PlotSwitcher fills each curve's render package, and a
 * double-click cycles the scalable Y axes between mV, nm and nN.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CurveAnalysisAPI;
using static Telvanex.ProjectViewer.PlotterStrings;

using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Shared.Data;

namespace Telvanex.ProjectViewer
{
    /// <summary> Interaction logic for SweepPlotter. </summary>
    public partial class SweepPlotter
    {

        public SweepPlotter()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the named XAML elements passed here are
            // only created by that call.
            InitXamlObjects(plotrenderer, toolbarsp, compactmodebtn);
        }

        void InitXamlObjects(PlotRenderer plotrenderer, StackPanel toolbarsp , Button compactmodebtn)
        {
            compactModeBtn = compactmodebtn;
            toolbarSp = toolbarsp;
            plotRenderer = plotrenderer;
        }


        /// <summary>
        /// Cycles each scalable Y axis one step: mV goes to nm only with a sensitivity, nm goes to
        /// nN only with both sensitivity and spring constant, and nm without a spring constant, or
        /// nN, falls back to mV. An mV axis stays mV while the sensitivity is missing.
        /// </summary>
        protected override void ToggleButton_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            foreach (var info in CoordSysInfo.Where(x => x.isScalable))
            {
                if (info.GraphUnitY.Equals(Unit_mV) && ComputableParameters.ProjSensitivity.HasValue)
                {// mV -> nm
                    info.GraphUnitY = Unit_nm;
                    // With an SI sensitivity of 5e-8 the factor is 1e9 * 5e-8 = 50.
                    info.scalingFactorY = 1e9 * ComputableParameters.ProjSensitivity.Value.ToSI();
                }
                else if (info.GraphUnitY.Equals(Unit_nm)
                    && ComputableParameters.ProjSensitivity.HasValue
                    && ComputableParameters.ProjSpringConst.HasValue)
                {// nm -> nN
                    info.GraphUnitY = Unit_nN;
                    info.scalingFactorY =
                        1e9
                        * ComputableParameters.ProjSensitivity.Value.ToSI()
                        * ComputableParameters.ProjSpringConst.Value.ToSI();
                }
                else if (info.GraphUnitY.Equals(Unit_nm) || info.GraphUnitY.Equals(Unit_nN))
                {// nm/nN -> mV
                    info.GraphUnitY = Unit_mV;
                    info.scalingFactorY = 1000;
                }
            }

            // The rulers of both sides are rebuilt so their labels match the new units and
            // factors.
            UpdateSideRuler(ref SideRulers, CoordSysInfo, GraphSide.Left);
            UpdateSideRuler(ref SideRulers, CoordSysInfo, GraphSide.Right);
            // Marks the event handled so it goes no further.
            e.Handled = true;
        }



        protected override bool IsReadyForTask(WorkerTasks task)
        {
            // The base check always runs, and both the parameters and the properties must also be
            // set before any sweep work is queued.
            bool ready = base.IsReadyForTask(task);
            return ComputableParameters != null && CantileverProperties != null && ready;
        }


        /// <summary>
        /// Gets the state of the current UI.
        /// </summary>
        /// <returns> <see cref="WpfSweepState"/> object containing all relevant ui info </returns>
        protected override WpfBaseState SetCurrentState()
        {
            // Cast throws InvalidCastException if any plotted content is not a SweepPlotContent.
            return new WpfSweepState(
                base.SetCurrentState(),
                PlottedContents.Cast<SweepPlotContent>().ToList(),
                ComputableParameters,
                CantileverProperties);
        }


        protected override void ChangeParameters()
        {
            if (IsReadyForTask(WorkerTasks.ChangeParameters))
            {
                // The state is captured now, so the queued task works on the values as they were
                // at this moment.
                TaskWaitingList.Add(new(SetCurrentState(), WorkerTasks.ChangeParameters));
            }
        }
        
        protected override void ChangeProperties()
        {
            if (IsReadyForTask(WorkerTasks.ChangeProperties))
            {
                TaskWaitingList.Add(new(SetCurrentState(), WorkerTasks.ChangeProperties));
            }
        }



        /// <summary>
        /// Loads only the sweeps not loaded yet, using the properties in the snapshot, and leaves
        /// the parameters untouched.
        /// </summary>
        protected override void DoParametersChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed)
        {
            var casted = CastToSweepState(state);

            foreach (var content in casted.newContents.Where(x => !x.isSweepLoaded))
                content.LoadSweep(casted.newProperties);
            ProcessAllZoomedCurves(casted, toBeDisplayed);
        }

        protected override void DoPropertiesChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed)
        {
            var casted = CastToSweepState(state);
            // Without parameters nothing is refit or redrawn.
            if (casted.newParameters == null) return;
            SweepUpdate(casted, toBeDisplayed);
            ProcessAllZoomedCurves(casted, toBeDisplayed);
        }



        /// <summary>
        /// Rebuilds the display from scratch: fresh CurveInfo entries, rulers and coordinate
        /// systems come first, so they stay empty or reset even when the method returns early.
        /// </summary>
        protected override void DoContentsChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed)
        {
            toBeDisplayed = new List<CurveInfo>();
            foreach (var input in state.newContents.SelectMany(x => x.plotInputs))
            {
                InitStaticInfo(toBeDisplayed, input);
            }
            SideRulers = new List<RulersInfo>();
            state.newCoordSys = new List<CoordSysInfo>();

            var casted = CastToSweepState(state);
            if (casted.newParameters == null) return;
            // A refit runs only while some content still lacks a loaded sweep.
            if (casted.newContents.Any(x => !x.isSweepLoaded))
            {
                SweepUpdate(casted, toBeDisplayed);
            }

            var newContents = casted.newContents.Cast<PlotContent>().ToList();
            // All contents share a single X axis in the thermal unit.
            UpdateOneXaxis(newContents, state.newCoordSys, Unit_Thermal_x);
            FillCoordSystems(toBeDisplayed, newContents, state.newCoordSys);
            ProcessAllZoomedCurves(casted, toBeDisplayed);
        }

        /*
         *   new stuff for sweeps
         */

        private WpfSweepState CastToSweepState(WpfBaseState state)
        {
            // Any other state type throws an ArgumentException.
            if (state is WpfSweepState casted)
                return casted;
            else
                throw new ArgumentException("Cast failed; state wasn't WpfState", nameof(state));
        }

        /// <summary>
        /// The order matters: ProcessReSweep replaces state.newParameters, and TransmitSpringConst
        /// then publishes that new instance.
        /// </summary>
        private void SweepUpdate(WpfSweepState state, List<CurveInfo> toBeDisplayed)
        { 
            ProcessReSweep(state, toBeDisplayed);
            TransmitSpringConst(state);
        }

        private void ProcessReSweep(WpfSweepState state, List<CurveInfo> toBeDisplayed)
        {
            // Single throws unless there is exactly one displayed curve, and exactly one content
            // whose inputs carry its handle.
            var staticInfo = toBeDisplayed.Single();
            BetaResult output = state.newContents.Single(x => x.plotInputs.Any(y => y.plotHandle == staticInfo.StaticInfo.Handle)).LoadSweep(state.newProperties);
            
            // The fit goes into a copy: handing the bound object back unchanged in reference raises
            // no change, so the view model would never see the values.
            state.newParameters = new ComputableParameters(state.newParameters, output.sharpMetaData);
        }

        /// <summary> Applies the updated parameters on the UI thread. </summary>
        private void TransmitSpringConst(WpfSweepState state)
        {
            // Invoke blocks the calling thread until the UI thread has made the assignment, so the
            // property is never set off the UI thread.
            Application.Current.Dispatcher.Invoke(() => ComputableParameters = state.newParameters);
        }



        /// <summary>
        /// Replaces the curve's package and points on every call. In the phase loop, arguments are
        /// evaluated left to right, so the colour uses fitCount before NameGenerator increments it.
        /// The first phase therefore gets a saturation shift of (0-1)*25 = -25 and name index 1,
        /// and the second gets 0 and index 2.
        /// </summary>
        protected override void PlotSwitcher(bool compactmode, CurveInfo curveinfo, BetaResult result)
        {
            curveinfo.DynamicInfo.PlotPackage = new();
            curveinfo.DynamicInfo.DisplayedPoints = new();
            PlotPackage package = new();
            int fitCount = 0;
            foreach (SharpPhase phase in result.sharpSubSampledCurves.SubSampSweep)
            {
                /// add measurementCurve
                package.AddCurveToRendering(
                    DrawPhase(phase,
                        PhaseComponent.tValues |
                        PhaseComponent.yValues),
                    ColorHelpers.ChangeSat(CurvePlotterColors.Hue_Thermal, (fitCount - 1) * 25),
                    curveinfo.StaticInfo.RenderingType,
                    NameGenerator(phase.phaseName, fitCount += 1),
                    false);
            }

            // Lettered markers for the result points are added only outside compact mode.
            if (!compactmode)
            {
                // Hue is 20 + (int)(i^0.2 * 20): point 0 gets 20, point 1 gets 40 and point 32
                // gets 60, so hues spread out slowly as the index grows.
                for (int i = 0; i < result.sharpPoints.Count; i++)
                {
                    curveinfo.DynamicInfo.DisplayedPoints.Add(
                        new PointPacket(
                            result.sharpPoints[i],
                            CharGenerator(i),
                            ColorHelpers.HueToByte(
                                new HSVColor(20 + (int)(Math.Pow(i, 0.2) * 20), 80, 100))));
                }
            }

            // The package is attached only after all phases are added.
            curveinfo.DynamicInfo.PlotPackage = package;
        }
    }
}
