/*
 * The native D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION[4] inline array, one entry per DMA
 * packet type, in a node's packet statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct __D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION_4
{
 internal D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION _0, _1, _2, _3;
}
