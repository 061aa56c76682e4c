/*
 * Returned for per-process segment queries. It holds committed bytes, working-set limits,
 * referenced evictions, video-memory residency and segment policy.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_SEGMENT_INFORMATION
{
 internal ulong BytesCommitted;
 internal ulong MaximumWorkingSet;
 internal ulong MinimumWorkingSet;
 internal uint NbReferencedAllocationEvictedInPeriod;
 internal uint Padding;
 internal D3DKMT_QUERYSTATISTICS_VIDEO_MEMORY VideoMemory;
 internal D3DKMT_QUERYSTATISTICS_PROCESS_SEGMENT_POLICY _Policy;
 internal __ulong_8 Reserved;
}
