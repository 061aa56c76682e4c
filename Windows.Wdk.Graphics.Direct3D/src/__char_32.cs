/*
 * The native WCHAR[32] inline array: 32 UTF-16 code units, 64 bytes, holding a NUL-terminated
 * string such as a BIOS version or an engine name. CharSet.Unicode keeps each unit 2 bytes when the
 * marshaller copies it.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
internal unsafe struct __char_32
{
 internal fixed char Value[32];
}
