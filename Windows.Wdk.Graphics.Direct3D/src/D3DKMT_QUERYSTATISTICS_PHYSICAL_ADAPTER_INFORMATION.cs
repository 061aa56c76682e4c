/*
 * Returned for the physical-adapter kind. It holds one physical adapter's current readings, their
 * limits and its version text, in that order.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PHYSICAL_ADAPTER_INFORMATION
{
 internal D3DKMT_ADAPTER_PERFDATA AdapterPerfData;
 internal D3DKMT_ADAPTER_PERFDATACAPS AdapterPerfDataCaps;
 internal D3DKMT_GPUVERSION GpuVersion;
}
