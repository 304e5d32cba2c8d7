/*
 * Wraps a curve analyser around one acquisition collection and serves its plot data. The
 * constructor converts the collection to phases and loads them into the analyser, so every getter
 * reads what was loaded then. Raw, force and adhesion packages come straight from the analyser.
 * Sampled data takes a second pass: the analyser calculates, the matching plot ranges are widened
 * by 5% of their span on each side, and the widened ranges drive pixel subsampling. Disposal
 * releases the analyser once.
 */
using System;
using System.Collections.Generic;
using CurveAnalysisAPI;
using Telvanex.ProjectViewer;
using Telvanex.Shared.Data;

namespace Telvanex.Export
{
    public class SpecExportHelper : IDisposable
    {
        private bool disposed = false;
        private AcqCol acqCol;
        private readonly CurveAnalyzerWrapper wrapper;
        /// <summary>
        /// A public field rather than a property, because the constructor passes it by ref to the
        /// loader.
        /// </summary>
        public bool IsForceCapable;

        public SpecExportHelper(AcqCol timeData)
        {
            acqCol = timeData;
            wrapper = new CurveAnalyzerWrapper();

            // IsForceCapable is set here through the ref parameter, before the wrapper is loaded.
            List<SharpPhase> data = HelperFunctions.LoadTXYPhase(acqCol, ref IsForceCapable);
            // Loading happens only here, so all later calls work on the phases read at
            // construction.
            wrapper.LoadFromSharpAndInitCpp(data);
        }

        public SharpPackage GetRawData()
        {
            return wrapper.GetData(CalcOptions.Psi);
        }
        public SharpPackage GetForceData(double? refSensitivity)
        {
            return wrapper.GetData(CalcOptions.Force, refSensitivity);
        }
        public SharpPackage GetAdhesionData(double? refSensitivity, double? refSpringConstant)
        {
            // Only the spring constant is required; a null sensitivity is passed through as it is.
            if(!refSpringConstant.HasValue){
                throw new ApplicationException("Impossible to compute adhesion values without an initialized spring constant.");
            }

            return wrapper.GetData(CalcOptions.Adhesion, refSensitivity, refSpringConstant);
        }

        public BetaResult GetSampledData(uint pixelwidth, uint pixellength, CalcOptions option, string xunit, string yunit)
        {
            if (wrapper is null) {
                throw new NullReferenceException("Wrapper is uninitialized in GraphExportHelper.");
            }

            BetaResult Initialdata = wrapper.Calculate(option, xUnit: xunit, yUnit: yunit);
            // The padded range, not the calculated one, goes to SubSample. A range of 0 to 10
            // becomes -0.5 to 10.5. Only the entry just calculated is padded: the list is the
            // analyser's own, and entries of earlier calls are padded already.
            AddSpaceToRanges(ref Initialdata.sharpPlotRangesList, xunit, yunit);

            return wrapper.SubSample(option, pixelwidth, pixellength, Initialdata.sharpPlotRangesList, xUnit: xunit, yUnit: yunit);
        }

        private void AddSpaceToRanges(ref List<BetaPlotRanges> ranges, string xunit, string yunit)
        {
            for (int i = 0; i < ranges.Count; i++)
            {
                // Entries with any other unit pair are left untouched.
                if (ranges[i].xUnit != xunit || ranges[i].yUnit != yunit)
                {
                    continue;
                }
                // Lifted arithmetic: if either bound is null, the size is null and all four padded
                // bounds become null. Ymin 2 and Ymax 4 give a size of 2, so 1.9 to 4.1.
                double? sizex = ranges[i].PlotXmax - ranges[i].PlotXmin;
                double? sizey = ranges[i].PlotYmax - ranges[i].PlotYmin;

                double? Xmin = ranges[i].PlotXmin - 0.05 * sizex;
                double? Xmax = ranges[i].PlotXmax + 0.05 * sizex;
                double? Ymin = ranges[i].PlotYmin - 0.05 * sizey;
                double? Ymax = ranges[i].PlotYmax + 0.05 * sizey;

                // Units are copied over, so a later call with the same units matches this entry
                // again.
                ranges[i] = new BetaPlotRanges(Xmin, Xmax, Ymin, Ymax, ranges[i].xUnit, ranges[i].yUnit);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SpecExportHelper()
        {
            // The finalizer passes false, so the analyser is not touched from the finalizer
            // thread.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.wrapper?.Dispose();
            }

            disposed = true;
        }
    }
}
