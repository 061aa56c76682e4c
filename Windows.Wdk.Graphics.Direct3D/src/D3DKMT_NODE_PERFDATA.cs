/*
 * Receives one engine node's current frequency and voltage, their limits and its transition
 * latency. It is embedded in node statistics, so its field order must stay native.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_NODE_PERFDATA
{
 internal uint NodeOrdinal;
 internal uint PhysicalAdapterIndex;
 internal ulong Frequency;
 internal ulong MaxFrequency;
 internal ulong MaxFrequencyOC;
 internal uint Voltage;
 internal uint VoltageMax;
 internal uint VoltageMaxOC;
 internal ulong MaxTransitionLatency;
}
