/*
 * Input for the ADAPTER2 and PROCESS_ADAPTER2 kinds; it chooses a physical adapter by a ushort
 * index.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2
{
 internal ushort PhysicalAdapterIndex;
}
