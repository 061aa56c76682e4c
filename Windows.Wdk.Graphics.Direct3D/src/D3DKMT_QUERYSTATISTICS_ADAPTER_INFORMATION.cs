/*
 * Receives adapter-wide scheduler and memory-manager counters when Type is
 * D3DKMT_QUERYSTATISTICS_ADAPTER, read through QueryResult.AdapterInformation.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION
{
 /// <summary>
 /// NbSegments and NodeCount bound the ids used by segment and node queries. For example,
 /// NbSegments = 3 allows SegmentId 0, 1 and 2.
 /// </summary>
 internal uint NbSegments;
 internal uint NodeCount;
 internal uint VidPnSourceCount;
 internal uint VSyncEnabled;
 internal uint TdrDetectedCount;
 internal long ZeroLengthDmaBuffers;
 internal ulong RestartedPeriod;
 internal D3DKMT_QUERYSTATSTICS_REFERENCE_DMA_BUFFER ReferenceDmaBuffer;
 internal D3DKMT_QUERYSTATSTICS_RENAMING Renaming;
 internal D3DKMT_QUERYSTATSTICS_PREPRATION Preparation;
 internal D3DKMT_QUERYSTATSTICS_PAGING_FAULT PagingFault;
 internal D3DKMT_QUERYSTATSTICS_PAGING_TRANSFER PagingTransfer;
 internal D3DKMT_QUERYSTATSTICS_SWIZZLING_RANGE SwizzlingRange;
 internal D3DKMT_QUERYSTATSTICS_LOCKS Locks;
 internal D3DKMT_QUERYSTATSTICS_ALLOCATIONS Allocations;
 internal D3DKMT_QUERYSTATSTICS_TERMINATIONS Terminations;
 internal D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION_FLAGS Flags;
 /// <summary>
 /// The reserved tail keeps the native size, so it must stay in place.
 /// </summary>
 internal __ulong_7 Reserved;
}
