/*
 * Chooses local or non-local memory when a query asks for a process's segment-group statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal enum D3DKMT_MEMORY_SEGMENT_GROUP
{
 D3DKMT_MEMORY_SEGMENT_GROUP_LOCAL=0,
 D3DKMT_MEMORY_SEGMENT_GROUP_NON_LOCAL=1,
}
