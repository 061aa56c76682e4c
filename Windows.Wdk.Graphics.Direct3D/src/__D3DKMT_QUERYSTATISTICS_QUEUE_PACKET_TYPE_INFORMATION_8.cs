/*
 * The native D3DKMT_QUERYSTATISTICS_QUEUE_PACKET_TYPE_INFORMATION[8] inline array, one entry per
 * queue packet type, in a node's packet statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct __D3DKMT_QUERYSTATISTICS_QUEUE_PACKET_TYPE_INFORMATION_8
{
 internal D3DKMT_QUERYSTATISTICS_QUEUE_PACKET_TYPE_INFORMATION _0, _1, _2, _3, _4, _5, _6, _7;
}
