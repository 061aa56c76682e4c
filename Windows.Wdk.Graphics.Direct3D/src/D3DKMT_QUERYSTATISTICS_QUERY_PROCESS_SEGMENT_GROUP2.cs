/*
 * Input for PROCESS_SEGMENT_GROUP2; it chooses a physical adapter and a segment group, both stored
 * as ushorts.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_PROCESS_SEGMENT_GROUP2
{
 internal ushort PhysicalAdapterIndex;
 internal ushort SegmentGroup;
}
