/*
 * Sends pDeviceName in and gets back hAdapter, which adapter-info and close requests take, and
 * AdapterLuid, which statistics queries take.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_OPENADAPTERFROMDEVICENAME
{
 internal Windows.Win32.Foundation.PCWSTR pDeviceName;
 internal uint hAdapter;
 internal Windows.Win32.Foundation.LUID AdapterLuid;
}
