/*
 * Returned for the process kind. It holds node and source counts and the process's system-memory
 * use, and Reserved pads it to the native size.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_INFORMATION
{
 internal uint NodeCount;
 internal uint VidPnSourceCount;
 internal D3DKMT_QUERYSTATISTICS_SYSTEM_MEMORY SystemMemory;
 internal __ulong_7 Reserved;
}
