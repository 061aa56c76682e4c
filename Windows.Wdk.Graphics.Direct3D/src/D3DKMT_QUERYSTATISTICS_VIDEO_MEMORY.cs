/*
 * Reports a process's allocation residency in one segment: committed allocations, the
 * AllocsResidentInP counters, allocations resident in a non-preferred place, and bytes evicted due
 * to preparation.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_VIDEO_MEMORY
{
 internal uint AllocsCommitted;
 internal __D3DKMT_QUERYSTATISTICS_COUNTER_5 AllocsResidentInP;
 internal D3DKMT_QUERYSTATISTICS_COUNTER AllocsResidentInNonPreferred;
 internal ulong TotalBytesEvictedDueToPreparation;
}
