/*
 * Counts the bytes the adapter's paging moved: filled, discarded, mapped into and out of the
 * aperture, and transferred between memory, MDLs and the aperture.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATSTICS_PAGING_TRANSFER
{
 internal ulong BytesFilled;
 internal ulong BytesDiscarded;
 internal ulong BytesMappedIntoAperture;
 internal ulong BytesUnmappedFromAperture;
 internal ulong BytesTransferredFromMdlToMemory;
 internal ulong BytesTransferredFromMemoryToMdl;
 internal ulong BytesTransferredFromApertureToMemory;
 internal ulong BytesTransferredFromMemoryToAperture;
}
