/*
 * Counts shared and non-shared allocations terminated and destroyed, each with a byte total.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATSTICS_TERMINATIONS
{
 internal D3DKMT_QUERYSTATISTICS_COUNTER TerminatedShared;
 internal D3DKMT_QUERYSTATISTICS_COUNTER TerminatedNonShared;
 internal D3DKMT_QUERYSTATISTICS_COUNTER DestroyedShared;
 internal D3DKMT_QUERYSTATISTICS_COUNTER DestroyedNonShared;
}
