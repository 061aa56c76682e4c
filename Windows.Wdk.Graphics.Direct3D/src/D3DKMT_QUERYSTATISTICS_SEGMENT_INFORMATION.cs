/*
 * Returned for the SEGMENT kind. It holds one segment's commit limit, committed and resident bytes,
 * its allocations, the bytes evicted per priority class, and its power and property bits.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATISTICS_SEGMENT_INFORMATION
{
 internal ulong CommitLimit;
 internal ulong BytesCommitted;
 internal ulong BytesResident;
 internal D3DKMT_QUERYSTATISTICS_MEMORY Memory;
 /// <summary>
 /// Nonzero when the segment is an aperture segment.
 /// </summary>
 internal uint Aperture;
 internal __ulong_5 TotalBytesEvictedByPriority;
 internal ulong SystemMemoryEndAddress;
 /// <summary>
 /// Bit 0 preserved during standby, bit 1 preserved and bit 2 partly preserved during hibernate.
 /// </summary>
 internal ulong PowerFlags;
 /// <summary>
 /// Bit 0 system memory, bit 1 reserved by firmware, bits 2 to 5 the segment type, bits 6 and 7
 /// the segment group, bit 8 fully CPU-visible.
 /// </summary>
 internal ulong SegmentProperties;
 internal __ulong_5 Reserved;
}
