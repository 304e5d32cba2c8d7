namespace Telvanex.ProjectViewer
{
    #region Using directives.
    using System.Collections.Generic;
    using System.Linq;
    using CurveAnalysisAPI;
    using Telvanex.Shared.Data;
    #endregion

    /// <summary>
    /// Class for sweeping data plots in the project viewer.
    /// </summary>
    public class SweepPlotContent : PlotContent
    {
        /// <summary>
        /// Value for checking whether the sweeping has been loaded until a define point.
        /// </summary>
        internal bool isSweepLoaded;

        /// <summary>
        /// Initializes a new instance of the <see cref="SweepPlotContent"/> class.
        /// </summary>
        /// <param name="acqcol">The value parameter for the data as acquired.</param>
        /// <param name="i">The value parameter for the pixel amounts.</param>
        public SweepPlotContent(AcqCol acqcol, int i)
            : base(acqcol, i)
        {
            // For the first time only at initialization
            this.LoadToApi();
        }

        /// <summary>
        /// For loading data to api.
        /// </summary>
        private void LoadToApi()
        {
            // Runs once, from the constructor. All later Thermal and SubSample calls on the
            // wrapper use the phases loaded here.
            List<SharpPhase> phases = HelperFunctions.LoadSweepPhase(this.acqCol);

            this.wrapper.LoadFromSharpAndInitCpp(phases);

            // This is the only plot input. LoadSweep finds it with Single, so adding another input
            // makes LoadSweep throw. Its handle is DataName_Therm plus the id in brackets, and
            // SubSampleData must be passed exactly that string.
            this.plotInputs.Add(new SweepPlotInput(PlotterStrings.Unit_Thermal_x, PlotterStrings.Unit_Thermal_y, "thermal", "V(Hz)", PlotterStrings.DataName_Therm + " (" + this.id + ")", CurvePlotterColors.Hue_Thermal, true, RenderingTypes.Lines, PlotInputTypes.Curve));
        }

        /// <summary>
        /// For loading a sweep.
        /// </summary>
        /// <param name="props">The value parameter for the props.</param>
        /// <returns>The value for the sweeping.</returns>
        internal BetaResult LoadSweep(ICantileverProperties props)
        {
            // plot ranges will be recalculated at thermal
            this.plotRanges = new List<BetaPlotRanges>();

            // at one time only one plot has beeb loaded
            SweepPlotInput scf = this.plotInputs.Single() as SweepPlotInput;

            // Tip Parameters from Instrument
            SharpTuningParameters tuningParameters = InterfaceHelpers.ConvertParameters(props);

            // plotRanges is replaced and the loaded flag is set only after Thermal returns. If
            // Thermal throws, plotRanges stays the empty list.
            BetaResult results = this.wrapper.Thermal(tuningParameters, scf.xUnit, scf.yUnit);

            this.plotRanges = results.sharpPlotRangesList;
            this.isSweepLoaded = true;

            return results;
        }

        /// <summary>
        /// For subsampling the data.
        /// </summary>
        /// <param name="pxWidth">The value parameter for the px width.</param>
        /// <param name="pxHeight">The value parameter for the px height.</param>
        /// <param name="coordsys">The value parameter for the coordinate system.</param>
        /// <param name="plothandle">The value parameter for the plot handle.</param>
        /// <returns>The sub sampled data.</returns>
        internal override object SubSampleData(uint pxWidth, uint pxHeight, CoordSysInfo coordsys, string plothandle)
        {
            // Throws if any input is not a SweepPlotInput, or if no input or more than one input
            // has this handle.
            SweepPlotInput scf = this.plotInputs.Cast<SweepPlotInput>().Single(x => x.plotHandle == plothandle);
            // Only the currently displayed range is passed, so subsampling follows the visible
            // region.
            List<BetaPlotRanges> ranges = new () { coordsys.displayedRanges };

            return this.wrapper.SubSample(CalcOptions.Sweeping, pxWidth, pxHeight, ranges, scf.xUnit, scf.yUnit);
        }
    }
}
