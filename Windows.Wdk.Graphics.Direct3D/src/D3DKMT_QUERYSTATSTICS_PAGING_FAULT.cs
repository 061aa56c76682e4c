/*
 * Counts the adapter's paging faults by cause, the allocations reset and unreset, and the
 * evictions by cause, each as a count with a byte total.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal struct D3DKMT_QUERYSTATSTICS_PAGING_FAULT
{
 internal D3DKMT_QUERYSTATISTICS_COUNTER Faults;
 internal D3DKMT_QUERYSTATISTICS_COUNTER FaultsFirstTimeAccess;
 internal D3DKMT_QUERYSTATISTICS_COUNTER FaultsReclaimed;
 internal D3DKMT_QUERYSTATISTICS_COUNTER FaultsMigration;
 internal D3DKMT_QUERYSTATISTICS_COUNTER FaultsIncorrectResource;
 internal D3DKMT_QUERYSTATISTICS_COUNTER FaultsLostContent;
 internal D3DKMT_QUERYSTATISTICS_COUNTER FaultsEvicted;
 internal D3DKMT_QUERYSTATISTICS_COUNTER AllocationsMEM_RESET;
 internal D3DKMT_QUERYSTATISTICS_COUNTER AllocationsUnresetSuccess;
 internal D3DKMT_QUERYSTATISTICS_COUNTER AllocationsUnresetFail;
 internal uint AllocationsUnresetSuccessRead;
 internal uint AllocationsUnresetFailRead;
 internal D3DKMT_QUERYSTATISTICS_COUNTER Evictions;
 internal D3DKMT_QUERYSTATISTICS_COUNTER EvictionsDueToPreparation;
 internal D3DKMT_QUERYSTATISTICS_COUNTER EvictionsDueToLock;
 internal D3DKMT_QUERYSTATISTICS_COUNTER EvictionsDueToClose;
 internal D3DKMT_QUERYSTATISTICS_COUNTER EvictionsDueToPurge;
 internal D3DKMT_QUERYSTATISTICS_COUNTER EvictionsDueToSuspendCPUAccess;
}
