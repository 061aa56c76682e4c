/*
 * Reports per-process memory-manager policy: aperture preferences, plus reset, working-set and
 * migration switches stored as 64-bit values.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_POLICY
{
 internal __ulong_5 PreferApertureForRead;
 internal __ulong_5 PreferAperture;
 internal ulong MemResetOnPaging;
 internal ulong RemovePagesFromWorkingSetOnPaging;
 internal ulong MigrationEnabled;
}
