/*
 * Builds one statistics request and holds its answer. Type picks which Anonymous member is read as
 * input and which QueryResult member comes back filled. AdapterLuid names the adapter. For
 * example, Type = D3DKMT_QUERYSTATISTICS_SEGMENT reads Anonymous.QuerySegment.SegmentId and fills
 * QueryResult.SegmentInformation.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS
{
 /// <summary>
 /// Must match the Anonymous member that was written, because the union is interpreted by Type and
 /// not by which field the code set.
 /// </summary>
 internal D3DKMT_QUERYSTATISTICS_TYPE Type;
 internal Windows.Win32.Foundation.LUID AdapterLuid;
 /// <summary>
 /// Names the process for the PROCESS_ query kinds.
 /// </summary>
 internal Windows.Win32.Foundation.HANDLE hProcess;
 /// <summary>
 /// Overwritten by the query. It comes before Anonymous, so its size fixes where the input union
 /// starts, and every result member must stay for the offsets to hold.
 /// </summary>
 internal D3DKMT_QUERYSTATISTICS_RESULT QueryResult;
 internal _Anonymous_e__Union Anonymous;

 [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
 [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
 internal struct _Anonymous_e__Union
 {
  /// <summary>
  /// All members share offset 0, so writing one overwrites the others, and the union is as large as
  /// its largest member.
  /// </summary>
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT QuerySegment;
  /// <summary>
  /// Has the same type as QuerySegment; the separate name matches the PROCESS_SEGMENT kind.
  /// </summary>
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT QueryProcessSegment;
  /// <summary>
  /// This member is an enum, so the input for this kind is only the local or non-local group.
  /// </summary>
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_MEMORY_SEGMENT_GROUP QueryProcessSegmentGroup;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_NODE QueryNode;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_NODE QueryProcessNode;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE QueryVidPnSource;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE QueryProcessVidPnSource;
  /// <summary>
  /// Takes PhysicalAdapterIndex as a uint, while the inputs for the 2 kinds below take it as a
  /// ushort.
  /// </summary>
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_PHYSICAL_ADAPTER QueryPhysAdapter;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2 QueryAdapter2;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2 QuerySegment2;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2 QueryProcessAdapter2;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2 QueryProcessSegment2;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_PROCESS_SEGMENT_GROUP2 QueryProcessSegmentGroup2;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_USAGE QuerySegmentUsage;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_GROUP_USAGE QuerySegmentGroupUsage;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_NODE2 QueryNode2;
  [global::System.Runtime.InteropServices.FieldOffset(0)]
  internal D3DKMT_QUERYSTATISTICS_QUERY_NODE2 QueryProcessNode2;
 }
}
