/*
 * Input for SEGMENT2 and PROCESS_SEGMENT2; it chooses a segment on one physical adapter.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2
{
 internal ushort PhysicalAdapterIndex;
 internal ushort SegmentId;
}
