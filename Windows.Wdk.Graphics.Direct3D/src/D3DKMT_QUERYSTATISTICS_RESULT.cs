/*
 * Holds whatever a statistics query returns. Every member overlaps at offset 0, so only the one
 * matching the request's Type holds valid data, and the struct is as large as its largest member.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_RESULT
{
 /// <summary>
 /// Read for the ADAPTER kind.
 /// </summary>
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION AdapterInformation;
 /// <summary>
 /// Read for the PHYSICAL_ADAPTER kind.
 /// </summary>
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_PHYSICAL_ADAPTER_INFORMATION PhysAdapterInformation;
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_SEGMENT_INFORMATION SegmentInformation;
 /// <summary>
 /// Read for the node kinds; it embeds the per-process node layout twice.
 /// </summary>
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_NODE_INFORMATION NodeInformation;
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_VIDPNSOURCE_INFORMATION VidPnSourceInformation;
 /// <summary>
 /// Read for the PROCESS kind.
 /// </summary>
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_PROCESS_INFORMATION ProcessInformation;
 /// <summary>
 /// Read for the per-process adapter kinds.
 /// </summary>
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_PROCESS_ADAPTER_INFORMATION ProcessAdapterInformation;
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_PROCESS_SEGMENT_INFORMATION ProcessSegmentInformation;
 /// <summary>
 /// Read for PROCESS_NODE, holding one process's share of a node.
 /// </summary>
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION ProcessNodeInformation;
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_PROCESS_VIDPNSOURCE_INFORMATION ProcessVidPnSourceInformation;
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_PROCESS_SEGMENT_GROUP_INFORMATION ProcessSegmentGroupInformation;
 /// <summary>
 /// Both usage kinds return the same layout: SEGMENT_USAGE through SegmentUsageInformation and
 /// SEGMENT_GROUP_USAGE through SegmentGroupUsageInformation.
 /// </summary>
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_MEMORY_USAGE SegmentUsageInformation;
 [global::System.Runtime.InteropServices.FieldOffset(0)]
 internal D3DKMT_QUERYSTATISTICS_MEMORY_USAGE SegmentGroupUsageInformation;
}
