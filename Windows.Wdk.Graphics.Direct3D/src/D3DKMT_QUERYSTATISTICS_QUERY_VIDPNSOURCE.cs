/*
 * Input for VIDPNSOURCE and PROCESS_VIDPNSOURCE; it chooses a display source by id.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE
{
 internal uint VidPnSourceId;
}
