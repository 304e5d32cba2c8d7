// Stand-in for the native half of the curve analyser: the original assembly was C++/CLI with the C++ analyser
// compiled into it, and that code is not in the tree. The analysis is done by the managed stand-in CurveEngine,
// so no native object is made: the wrapper's calls stay, and its native pointers stay null.
namespace CurveAnalysisAPI
{
    internal struct CurveAnalyzer
    {
    }

    internal struct CurveResult
    {
    }

    internal static unsafe class NativeModule
    {
        /// <summary> Allocates nothing: nothing reads the native objects. </summary>
        internal static void* @new(ulong size) => null;

        internal static void delete(void* block, ulong size)
        {
        }

        internal static CurveAnalyzer* ConstructCurveAnalyzer(CurveAnalyzer* block) => block;

        internal static CurveResult* ConstructCurveResult(CurveResult* block) => block;

        internal static void DestroyCurveAnalyzer(CurveAnalyzer* analyzer)
        {
        }

        internal static void DestroyCurveResult(CurveResult* result)
        {
        }
    }
}
