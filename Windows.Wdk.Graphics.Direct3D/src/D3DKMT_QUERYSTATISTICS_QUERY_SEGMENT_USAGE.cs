/*
 * Input for SEGMENT_USAGE; the answer arrives in QueryResult.SegmentUsageInformation.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_USAGE
{
 internal ushort PhysicalAdapterIndex;
 internal ushort SegmentId;
}
