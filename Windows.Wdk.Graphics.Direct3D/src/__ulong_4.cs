/*
 * The native UINT64[4] inline array, laid out in place as 4 values with no header. It is used by
 * D3DKMT_QUERYSTATISTICS_PROCESS_VIDPNSOURCE_INFORMATION.Reserved.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal unsafe struct __ulong_4
{
 internal fixed ulong Value[4];
}
