/*
 * The native UINT64[8] inline array, laid out in place as 8 values with no header. It is used by
 * the reserved tails of the node, segment and display-source statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal unsafe struct __ulong_8
{
 internal fixed ulong Value[8];
}
