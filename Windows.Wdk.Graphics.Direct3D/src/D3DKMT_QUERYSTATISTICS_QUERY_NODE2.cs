/*
 * Input for NODE2 and PROCESS_NODE2; it chooses a node by physical adapter index and node ordinal.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_NODE2
{
 internal ushort PhysicalAdapterIndex;
 internal ushort NodeOrdinal;
}
