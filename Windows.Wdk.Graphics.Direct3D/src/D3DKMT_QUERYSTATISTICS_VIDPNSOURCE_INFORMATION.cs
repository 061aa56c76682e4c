/*
 * Returned for the VIDPNSOURCE kind. It holds frame and vsync statistics for one display source,
 * for all processes and for the system.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_VIDPNSOURCE_INFORMATION
{
 internal D3DKMT_QUERYSTATISTICS_PROCESS_VIDPNSOURCE_INFORMATION GlobalInformation;
 internal D3DKMT_QUERYSTATISTICS_PROCESS_VIDPNSOURCE_INFORMATION SystemInformation;
 internal __ulong_8 Reserved;
}
