/*
 * Receives a physical adapter's BIOS version and architecture text inside the physical-adapter
 * statistics result.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_GPUVERSION
{
 internal uint PhysicalAdapterIndex;
 internal __char_32 BiosVersion;
 internal __char_32 GpuArchitecture;
}
