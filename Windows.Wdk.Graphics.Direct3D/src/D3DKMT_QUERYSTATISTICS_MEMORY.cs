/*
 * Holds evicted bytes along with counts of committed and resident allocations.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_MEMORY
{
 internal ulong TotalBytesEvicted;
 internal uint AllocsCommitted;
 internal uint AllocsResident;
}
