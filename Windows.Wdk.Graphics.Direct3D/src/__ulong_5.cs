/*
 * The native ULONGLONG[5] inline array, laid out in place as 5 values with no header. It is used by
 * the per-priority-class and per-segment-preference fields, one value per class.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal unsafe struct __ulong_5
{
 internal fixed ulong Value[5];
}
