/*
 * The native UINT64[7] inline array, laid out in place as 7 values with no header. It is used by
 * the reserved tails of the adapter and process statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal unsafe struct __ulong_7
{
 internal fixed ulong Value[7];
}
