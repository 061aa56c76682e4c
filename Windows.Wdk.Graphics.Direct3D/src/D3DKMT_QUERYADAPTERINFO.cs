/*
 * Asks for adapter information of the given Type into a caller buffer. PrivateDriverDataSize must
 * be that buffer's byte length, and the buffer must stay at a fixed address until the call
 * returns.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYADAPTERINFO
{
 internal uint hAdapter;
 internal KMTQUERYADAPTERINFOTYPE Type;
 internal unsafe void* pPrivateDriverData;
 internal uint PrivateDriverDataSize;
}
