/*
 * Input for SEGMENT_GROUP_USAGE; SegmentGroup takes a D3DKMT_MEMORY_SEGMENT_GROUP value stored as
 * a ushort.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_GROUP_USAGE
{
 internal ushort PhysicalAdapterIndex;
 internal ushort SegmentGroup;
}
