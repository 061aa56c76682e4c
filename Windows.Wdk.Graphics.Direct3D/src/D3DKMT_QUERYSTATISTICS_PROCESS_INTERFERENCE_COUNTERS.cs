/*
 * Holds per-process interference counts, embedded in per-process adapter statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_INTERFERENCE_COUNTERS
{
 internal __ulong_9 InterferenceCount;
}
