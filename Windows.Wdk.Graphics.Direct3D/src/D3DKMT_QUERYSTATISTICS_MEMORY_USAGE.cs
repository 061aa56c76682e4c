/*
 * Splits a segment's or segment group's memory into allocated, free, zeroed, modified and standby
 * bytes. Both usage query kinds return this layout.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_MEMORY_USAGE
{
 internal ulong AllocatedBytes;
 internal ulong FreeBytes;
 internal ulong ZeroBytes;
 internal ulong ModifiedBytes;
 internal ulong StandbyBytes;
}
