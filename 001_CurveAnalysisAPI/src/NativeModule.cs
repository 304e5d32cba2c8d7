// Stand-in for the native half of the curve analyser: the original assembly was C++/CLI with the C++ analyser
// compiled into it, and that code is not in the tree. These members only allocate and free the blocks the
// wrapper holds; the analysis itself is done by the managed stand-in CurveEngine.
using System.Runtime.InteropServices;

namespace CurveAnalysisAPI
{
    [StructLayout(LayoutKind.Sequential, Size = 168)]
    internal struct CurveAnalyzer
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 592)]
    internal struct CurveResult
    {
    }

    internal static unsafe class NativeModule
    {
        internal static void* @new(ulong size) => NativeMemory.AllocZeroed((nuint)size);

        internal static void delete(void* block, ulong size) => NativeMemory.Free(block);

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
