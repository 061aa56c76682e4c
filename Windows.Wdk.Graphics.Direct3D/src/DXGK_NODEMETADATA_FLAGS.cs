/*
 * Holds a node's scheduling flags as one 32-bit value: bit 0 context scheduling, bit 1 ring buffer
 * fence release, bit 2 tracked workloads, and bits 16 to 31 the most hardware queue buffers in
 * flight.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct DXGK_NODEMETADATA_FLAGS
{
 internal uint Value;
}
