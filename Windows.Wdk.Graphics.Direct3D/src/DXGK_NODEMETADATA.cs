/*
 * Describes one GPU engine node: its kind, a name for engines of kind OTHER, its scheduling flags
 * and whether it supports the GpuMmu and IoMmu models. The header packs it to 1 byte, 78 bytes in
 * all.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct DXGK_NODEMETADATA
{
 internal DXGK_ENGINE_TYPE EngineType;
 internal __char_32 FriendlyName;
 internal DXGK_NODEMETADATA_FLAGS Flags;
 internal uint Reserved;
 internal Windows.Win32.Foundation.BOOLEAN GpuMmuSupported;
 internal Windows.Win32.Foundation.BOOLEAN IoMmuSupported;
}
