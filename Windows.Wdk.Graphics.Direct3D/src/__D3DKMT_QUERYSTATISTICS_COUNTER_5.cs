/*
 * The native D3DKMT_QUERYSTATISTICS_COUNTER[5] inline array, one counter per allocation priority
 * class, as in D3DKMT_QUERYSTATISTICS_VIDEO_MEMORY.AllocsResidentInP.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct __D3DKMT_QUERYSTATISTICS_COUNTER_5
{
 internal D3DKMT_QUERYSTATISTICS_COUNTER _0, _1, _2, _3, _4;
}
