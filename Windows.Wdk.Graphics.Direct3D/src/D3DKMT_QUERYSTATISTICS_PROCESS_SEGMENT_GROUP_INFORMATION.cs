/*
 * Returned for process segment-group queries. It holds budget, requested and used bytes, and the
 * Demoted counts.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_SEGMENT_GROUP_INFORMATION
{
 internal ulong Budget;
 internal ulong Requested;
 internal ulong Usage;
 internal __ulong_5 Demoted;
}
