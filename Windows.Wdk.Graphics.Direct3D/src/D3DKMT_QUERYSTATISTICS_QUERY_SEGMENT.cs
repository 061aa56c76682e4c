/*
 * Input for the SEGMENT and PROCESS_SEGMENT kinds; it chooses a segment by id.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT
{
 internal uint SegmentId;
}
