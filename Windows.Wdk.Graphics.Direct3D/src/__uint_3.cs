/*
 * The native UINT32[3] inline array, laid out in place as 3 values with no header. It is used by
 * D3DKMT_QUERYSTATISTICS_NODE_INFORMATION.Reserved.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal unsafe struct __uint_3
{
 internal fixed uint Value[3];
}
