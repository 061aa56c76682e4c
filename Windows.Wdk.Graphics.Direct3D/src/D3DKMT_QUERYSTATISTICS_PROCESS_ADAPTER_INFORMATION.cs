/*
 * Returned for per-process adapter queries. It holds the process's segment, node and source
 * counts, its DMA, commitment, policy and interference data, and its client hint.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_ADAPTER_INFORMATION
{
 internal uint NbSegments;
 internal uint NodeCount;
 internal uint VidPnSourceCount;
 internal uint VirtualMemoryUsage;
 internal D3DKMT_QUERYSTATISTICS_DMA_BUFFER DmaBuffer;
 internal D3DKMT_QUERYSTATISTICS_COMMITMENT_DATA CommitmentData;
 internal D3DKMT_QUERYSTATISTICS_POLICY _Policy;
 internal D3DKMT_QUERYSTATISTICS_PROCESS_INTERFERENCE_COUNTERS ProcessInterferenceCounters;
 /// <summary>
 /// See D3DKMT_CLIENTHINT for the possible values.
 /// </summary>
 internal D3DKMT_CLIENTHINT ClientHint;
}
