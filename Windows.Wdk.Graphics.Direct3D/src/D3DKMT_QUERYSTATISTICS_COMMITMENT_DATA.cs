/*
 * Reports the bytes evicted from a process and the bytes committed per segment preference, inside
 * per-process adapter results.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_COMMITMENT_DATA
{
 internal ulong TotalBytesEvictedFromProcess;
 internal __ulong_5 BytesBySegmentPreference;
}
