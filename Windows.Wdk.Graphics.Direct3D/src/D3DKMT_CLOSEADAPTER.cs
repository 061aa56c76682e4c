/*
 * Carries the hAdapter handle to release, as returned by the open-from-device-name request.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_CLOSEADAPTER
{
 internal uint hAdapter;
}
