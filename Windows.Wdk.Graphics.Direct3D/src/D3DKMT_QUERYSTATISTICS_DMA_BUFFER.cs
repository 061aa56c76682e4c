/*
 * Reports a process's DMA buffer count and byte size, plus the bytes of its allocation and
 * patch-location lists.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_DMA_BUFFER
{
 internal D3DKMT_QUERYSTATISTICS_COUNTER Size;
 internal uint AllocationListBytes;
 internal uint PatchLocationListBytes;
}
