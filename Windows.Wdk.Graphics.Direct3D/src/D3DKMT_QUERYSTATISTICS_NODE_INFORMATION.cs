/*
 * Returned for node queries. It holds scheduling statistics for all processes and for the system,
 * followed by the node's performance data.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_NODE_INFORMATION
{
 internal D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION GlobalInformation;
 internal D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION SystemInformation;
 internal D3DKMT_NODE_PERFDATA NodePerfData;
 internal __uint_3 Reserved;
}
