/*
 * Counts frames, cancelled frames and queued presents for one display source. It also holds the
 * vsync state and the time in milliseconds spent in each vsync mode.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_VIDPNSOURCE_INFORMATION
{
 internal uint Frame;
 internal uint CancelledFrame;
 internal uint QueuedPresent;
 internal uint Padding;
 internal ulong IsVSyncEnabled;
 internal ulong VSyncOnTotalTimeMs;
 internal ulong VSyncOffKeepPhaseTotalTimeMs;
 internal ulong VSyncOffNoPhaseTotalTimeMs;
 internal __ulong_4 Reserved;
}
