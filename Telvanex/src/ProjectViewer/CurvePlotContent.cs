using System.Collections.Generic;
using System.Linq;
using CurveAnalysisAPI;
using Telvanex.Shared.Data;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// A spectroscopy curve in the curve plotter: time plots of height and deflection and, for a recording with
    /// approach and retract, force plots (raw, averaged, position-corrected, sensitivity fit).
    /// </summary>
    public class CurvePlotContent : PlotContent
    {
        /// <summary> True when the curve has one approach and one retract phase to analyse. </summary>
        internal bool isForceCapable;

        /// <summary> True once the force analysis ran with the current parameters. </summary>
        internal bool isForceLoaded;

        public CurvePlotContent(AcqCol acqcol, int i)
            : base(acqcol, i)
        {
            wrapper.LoadFromSharpAndInitCpp(HelperFunctions.LoadTXYPhase(acqCol, ref isForceCapable));
            plotRanges = new List<BetaPlotRanges>();
            Add(PlotterStrings.Unit_Time_x, PlotterStrings.Unit_TimeZ_y, PlotterStrings.DataName_TimeZ, CurvePlotterColors.Hue_TimeZ, CalcOptions.SubSampZ, PlotTypes.TimeZ);
            Add(PlotterStrings.Unit_Time_x, PlotterStrings.Unit_TimeV_y, PlotterStrings.DataName_TimeV, CurvePlotterColors.Hue_TimeV, CalcOptions.SubSampV, PlotTypes.TimeV);
            if (isForceCapable)
            {
                Add(PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y, PlotterStrings.DataName_Raw, CurvePlotterColors.Hue_Raw, CalcOptions.SubSampRaw, PlotTypes.ForceRaw);
                Add(PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y, PlotterStrings.DataName_Roll, CurvePlotterColors.Hue_Roll, CalcOptions.SubSampRoll, PlotTypes.ForceRoll);
                Add(PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y, PlotterStrings.DataName_Real, CurvePlotterColors.Hue_Real, CalcOptions.SubSampReal, PlotTypes.ForceReal);
                Add(PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y, PlotterStrings.DataName_Sens, CurvePlotterColors.Hue_Sens, CalcOptions.Sens, PlotTypes.Sensitivity);
            }
            foreach (CurvePlotInput input in plotInputs.Cast<CurvePlotInput>().Where(x => x.xUnit == PlotterStrings.Unit_Time_x))
            {
                plotRanges = wrapper.Calculate(input.calcOption, xUnit: input.xUnit, yUnit: input.yUnit).sharpPlotRangesList;
            }
        }

        /// <summary> Handles are the data name and the content id, e.g. "Unprocessed points (2)". </summary>
        private void Add(string xUnit, string yUnit, string name, HSVColor color, CalcOptions option, PlotTypes type)
        {
            plotInputs.Add(new CurvePlotInput(xUnit, yUnit, name, name, name + " (" + id + ")", color, true, RenderingTypes.Lines, option, type));
        }

        /// <summary> Runs the force analysis with the project's sensitivity and spring constant (SI). </summary>
        internal void LoadForce(double? sensitivity, double? springConstant)
        {
            if (!isForceCapable)
            {
                return;
            }
            plotRanges = wrapper.Calculate(CalcOptions.SubSampRaw, sensitivity, springConstant, PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y).sharpPlotRangesList;
            isForceLoaded = true;
        }

        internal override object SubSampleData(uint pxWidth, uint pxHeight, CoordSysInfo coordsys, string plothandle)
        {
            CurvePlotInput input = plotInputs.Cast<CurvePlotInput>().Single(x => x.plotHandle == plothandle);
            return wrapper.SubSample(input.calcOption, pxWidth, pxHeight, new List<BetaPlotRanges> { coordsys.displayedRanges }, input.xUnit, input.yUnit);
        }

        internal BetaResult SubSampleFourierData(uint pxWidth, uint pxHeight, CoordSysInfo coordsys, string handle)
        {
            CurvePlotInput input = plotInputs.Cast<CurvePlotInput>().Single(x => x.plotHandle == handle);
            return wrapper.SubSampleFourier(input.calcOption, pxWidth, pxHeight, new List<BetaPlotRanges> { coordsys.displayedRanges }, coordsys.displayedRanges.xUnit, coordsys.displayedRanges.yUnit);
        }

        internal IEnumerable<BetaPlotRanges> ComputeFourier(uint pxWidth, uint pxHeight, CoordSysInfo coordsys, string handle, string xunit, string yunit)
        {
            return wrapper.FourierRanges(plotInputs.Cast<CurvePlotInput>().Single(x => x.plotHandle == handle).calcOption, xunit, yunit);
        }
    }
}
