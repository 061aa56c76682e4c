/*
 * Receives one physical adapter's current performance readings inside the physical-adapter
 * statistics result. The fields keep their native order, so reordering them breaks marshalling.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_ADAPTER_PERFDATA
{
 internal uint PhysicalAdapterIndex;
 internal ulong MemoryFrequency;
 internal ulong MaxMemoryFrequency;
 internal ulong MaxMemoryFrequencyOC;
 internal ulong MemoryBandwidth;
 internal ulong PCIEBandwidth;
 internal uint FanRPM;
 internal uint Power;
 internal uint Temperature;
 internal byte PowerStateOverride;
}
