/*
 * Counts the DMA packets of one type as submitted, completed, preempted and faulted.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION
{
 internal uint PacketSubmited;
 internal uint PacketCompleted;
 internal uint PacketPreempted;
 internal uint PacketFaulted;
}
