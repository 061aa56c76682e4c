/*
 * Holds adapter-wide flags as one 64-bit value: bits 0 and 1 the number of memory segment groups,
 * bit 2 whether the adapter supports demotion.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION_FLAGS
{
 internal ulong Value;
}
