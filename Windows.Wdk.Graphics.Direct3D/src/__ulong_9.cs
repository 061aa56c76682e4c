/*
 * The native ULONGLONG[9] inline array, laid out in place as 9 values with no header. It is used by
 * the interference counts of D3DKMT_QUERYSTATISTICS_PROCESS_INTERFERENCE_COUNTERS.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal unsafe struct __ulong_9
{
 internal fixed ulong Value[9];
}
