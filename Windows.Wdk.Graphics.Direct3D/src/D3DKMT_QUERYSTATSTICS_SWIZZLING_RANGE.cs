/*
 * Counts the swizzling ranges the adapter acquired and released.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATSTICS_SWIZZLING_RANGE
{
 internal uint NbRangesAcquired;
 internal uint NbRangesReleased;
}
