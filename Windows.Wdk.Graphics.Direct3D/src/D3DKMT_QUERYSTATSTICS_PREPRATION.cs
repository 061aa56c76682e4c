/*
 * Counts DMA buffer preparation on the adapter: broadcast stalls, prepared buffers, the highest
 * immediate pass and the allocations trimmed.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATSTICS_PREPRATION
{
 internal uint BroadcastStall;
 internal uint NbDMAPrepared;
 internal uint NbDMAPreparedLongPath;
 internal uint ImmediateHighestPreparationPass;
 internal D3DKMT_QUERYSTATISTICS_COUNTER AllocationsTrimmed;
}
