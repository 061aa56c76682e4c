/*
 * The native ULONG[16] inline array, laid out in place as 16 values with no header. It is used by
 * the preemption counters of D3DKMT_QUERYSTATISTICS_PREEMPTION_INFORMATION.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal unsafe struct __uint_16
{
 internal fixed uint Value[16];
}
