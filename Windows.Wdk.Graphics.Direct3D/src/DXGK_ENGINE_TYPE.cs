/*
 * Names what kind of engine a GPU node is, in DXGK_NODEMETADATA.EngineType.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal enum DXGK_ENGINE_TYPE
{
 /// <summary>
 /// The engine is described only by the FriendlyName text.
 /// </summary>
 DXGK_ENGINE_TYPE_OTHER=0,
 DXGK_ENGINE_TYPE_3D=1,
 DXGK_ENGINE_TYPE_VIDEO_DECODE=2,
 DXGK_ENGINE_TYPE_VIDEO_ENCODE=3,
 DXGK_ENGINE_TYPE_VIDEO_PROCESSING=4,
 DXGK_ENGINE_TYPE_SCENE_ASSEMBLY=5,
 DXGK_ENGINE_TYPE_COPY=6,
 DXGK_ENGINE_TYPE_OVERLAY=7,
 DXGK_ENGINE_TYPE_CRYPTO=8,
 DXGK_ENGINE_TYPE_MAX=9,
}
