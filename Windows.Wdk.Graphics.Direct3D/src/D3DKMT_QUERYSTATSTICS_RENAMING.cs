/*
 * Counts allocation renaming on the adapter, with the failures split by cause.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATSTICS_RENAMING
{
 internal uint NbAllocationsRenamed;
 internal uint NbAllocationsShrinked;
 internal uint NbRenamedBuffer;
 internal uint MaxRenamingListLength;
 internal uint NbFailuresDueToRenamingLimit;
 internal uint NbFailuresDueToCreateAllocation;
 internal uint NbFailuresDueToOpenAllocation;
 internal uint NbFailuresDueToLowResource;
 internal uint NbFailuresDueToNonRetiredLimit;
}
