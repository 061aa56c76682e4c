/*
 * Receives a physical adapter's fixed limits next to its live readings in the physical-adapter
 * statistics result. The field order must match the native layout.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_ADAPTER_PERFDATACAPS
{
 internal uint PhysicalAdapterIndex;
 internal ulong MaxMemoryBandwidth;
 internal ulong MaxPCIEBandwidth;
 internal uint MaxFanRPM;
 internal uint TemperatureMax;
 internal uint TemperatureWarning;
}
