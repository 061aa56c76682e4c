/*
 * Counts what the adapter's DMA buffer references did: calls, allocations referenced, renamed,
 * locked and prepatched allocations, and overflows.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATSTICS_REFERENCE_DMA_BUFFER
{
 internal uint NbCall;
 internal uint NbAllocationsReferenced;
 internal uint MaxNbAllocationsReferenced;
 internal uint NbNULLReference;
 internal uint NbWriteReference;
 internal uint NbRenamedAllocationsReferenced;
 internal uint NbIterationSearchingRenamedAllocation;
 internal uint NbLockedAllocationReferenced;
 internal uint NbAllocationWithValidPrepatchingInfoReferenced;
 internal uint NbAllocationWithInvalidPrepatchingInfoReferenced;
 internal uint NbDMABufferSuccessfullyPrePatched;
 internal uint NbPrimariesReferencesOverflow;
 internal uint NbAllocationWithNonPreferredResources;
 internal uint NbAllocationInsertedInMigrationTable;
}
