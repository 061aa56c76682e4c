/*
 * Holds one node's running time, context switches, and preemption and packet counts, either for
 * one process or, inside node results, for all processes or for the system.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION
{
 internal long RunningTime;
 internal uint ContextSwitch;
 internal D3DKMT_QUERYSTATISTICS_PREEMPTION_INFORMATION PreemptionStatistics;
 internal D3DKMT_QUERYSTATISTICS_PACKET_INFORMATION PacketStatistics;
 internal __ulong_8 Reserved;
}
