/*
 * Input for the PHYSICAL_ADAPTER kind. Unlike the inputs for the 2 kinds, its index is a uint.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_PHYSICAL_ADAPTER
{
 internal uint PhysicalAdapterIndex;
}
