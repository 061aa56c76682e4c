/*
 * Counts the queue packets of one type as submitted and completed, inside a node's packet
 * statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUEUE_PACKET_TYPE_INFORMATION
{
 internal uint PacketSubmited;
 internal uint PacketCompleted;
}
