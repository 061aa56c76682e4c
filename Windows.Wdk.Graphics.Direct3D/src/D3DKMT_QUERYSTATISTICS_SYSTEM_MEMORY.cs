/*
 * Reports a process's system-memory use. It gives allocated and reserved bytes overall and split
 * into write-combined, cached and section memory, along with small and large block counts and
 * zeroed bytes.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATISTICS_SYSTEM_MEMORY
{
 internal ulong BytesAllocated;
 internal ulong BytesReserved;
 internal uint SmallAllocationBlocks;
 internal uint LargeAllocationBlocks;
 internal ulong WriteCombinedBytesAllocated;
 internal ulong WriteCombinedBytesReserved;
 internal ulong CachedBytesAllocated;
 internal ulong CachedBytesReserved;
 internal ulong SectionBytesAllocated;
 internal ulong SectionBytesReserved;
 internal ulong BytesZeroed;
}
