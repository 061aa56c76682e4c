/*
 * Pairs NodeOrdinalAndAdapterIndex with the node's DXGK_NODEMETADATA. Pack = 1 places NodeData at
 * byte offset 4, with no padding after the uint.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_NODEMETADATA
{
 internal uint NodeOrdinalAndAdapterIndex;
 internal DXGK_NODEMETADATA NodeData;
}
