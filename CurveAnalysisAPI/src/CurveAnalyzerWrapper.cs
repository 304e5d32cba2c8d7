/*
 * Wraps a native curve analyzer and result object, each allocated through NativeModule and
 * constructed in place by the constructor, then destroyed and freed when disposed. Two managed
 * BetaResult objects sit alongside them. The range helpers look up or store plot bounds keyed by
 * the pair of x and y unit strings. Both release paths null each pointer after freeing it, so a
 * second release does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace CurveAnalysisAPI
{
    public partial class CurveAnalyzerWrapper : IDisposable
    {
        /// <summary>
        /// Each size is passed to both the allocation and the matching delete, so new and delete of
        /// one object use the same byte count.
        /// </summary>
        private const ulong AnalyzerSize = 168ul;
        private const ulong ResultSize = 592ul;

        private unsafe CurveAnalyzer* analyzer;
        private unsafe CurveResult* cppResults;
        private BetaResult betaResult;
        private BetaResult betaFourierResult;
        private readonly APIConverters converters;

        public unsafe CurveAnalyzerWrapper()
        {
            converters = new APIConverters();

            // The raw block is allocated first and then constructed in place. If construction
            // throws, the finally block frees the block so it does not leak. If allocation returns
            // null, construction is skipped and the pointer stays null.
            CurveAnalyzer* analyzerMemory = (CurveAnalyzer*)NativeModule.@new(AnalyzerSize);
            bool analyzerConstructed = false;
            CurveAnalyzer* newAnalyzer;
            try
            {
                newAnalyzer = analyzerMemory != null ? NativeModule.ConstructCurveAnalyzer(analyzerMemory) : null;
                analyzerConstructed = true;
            }
            finally
            {
                if (!analyzerConstructed)
                {
                    NativeModule.delete(analyzerMemory, AnalyzerSize);
                }
            }
            analyzer = newAnalyzer;

            // Uses the same allocate, construct, or free-on-failure pattern as the analyzer.
            CurveResult* resultMemory = (CurveResult*)NativeModule.@new(ResultSize);
            bool resultConstructed = false;
            CurveResult* newResult;
            try
            {
                newResult = resultMemory != null ? NativeModule.ConstructCurveResult(resultMemory) : null;
                resultConstructed = true;
            }
            finally
            {
                if (!resultConstructed)
                {
                    NativeModule.delete(resultMemory, ResultSize);
                }
            }
            cppResults = newResult;

            betaResult = new BetaResult();
            betaFourierResult = new BetaResult();
        }

        /// <summary>
        /// Destroys each native object before freeing its memory, then nulls the pointer.
        /// </summary>
        private unsafe void ReleaseNativeOnFinalize()
        {
            if (analyzer != null)
            {
                var native = analyzer;
                NativeModule.DestroyCurveAnalyzer(native);
                NativeModule.delete(native, AnalyzerSize);
                analyzer = null;
            }
            if (cppResults != null)
            {
                var native = cppResults;
                NativeModule.DestroyCurveResult(native);
                NativeModule.delete(native, ResultSize);
                cppResults = null;
            }
        }

        private unsafe void ReleaseNative()
        {
            if (analyzer != null)
            {
                var native = analyzer;
                NativeModule.DestroyCurveAnalyzer(native);
                NativeModule.delete(native, AnalyzerSize);
                analyzer = null;
            }
            if (cppResults != null)
            {
                var native = cppResults;
                NativeModule.DestroyCurveResult(native);
                NativeModule.delete(native, ResultSize);
                cppResults = null;
            }
        }

        /// <summary>
        /// A true disposing flag comes from Dispose(), and false selects the finalize-time release;
        /// both branches free the same two objects.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseNative();
            }
            else
            {
                ReleaseNativeOnFinalize();
            }
        }

        /// <summary>
        /// Returns the first entry whose unit strings both match exactly. Otherwise it returns a
        /// new BetaPlotRanges that is not added to the list. For example, a list holding ("mm","N")
        /// queried with ("mm","kN") yields a fresh object.
        /// </summary>
        private BetaPlotRanges GetRanges(List<BetaPlotRanges> ranges, string xunit, string yunit)
        {
            for (int i = 0; i < ranges.Count; i++)
            {
                if (ranges[i].xUnit == xunit && ranges[i].yUnit == yunit)
                {
                    return ranges[i];
                }
            }
            return new BetaPlotRanges(xunit, yunit);
        }

        /// <summary>
        /// Replaces the first entry with matching units, or appends one when none matches.
        /// </summary>
        private void UpdateRangesNew(BetaPlotRanges plotBounds, List<BetaPlotRanges> ranges)
        {
            for (int i = 0; i < ranges.Count; i++)
            {
                if (ranges[i].xUnit == plotBounds.xUnit && ranges[i].yUnit == plotBounds.yUnit)
                {
                    ranges[i] = plotBounds;
                    return;
                }
            }
            ranges.Add(plotBounds);
        }

        /// <summary>
        /// Finalization is suppressed after release so the native objects are not released again at
        /// finalize time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
