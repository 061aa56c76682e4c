/*
 * Holds the preemption counters kept in a node's scheduling statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PREEMPTION_INFORMATION
{
 internal __uint_16 PreemptionCounter;
}
