/*
 * Pairs a number of events with their total bytes; many statistics reuse it.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_COUNTER
{
 internal uint Count;
 internal ulong Bytes;
}
