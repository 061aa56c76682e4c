/*
 * Counts the adapter's allocations created, destroyed, opened, closed and migrated, each as a
 * count with a byte total. The three migration counters separate success, failure and abandonment.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATSTICS_ALLOCATIONS
{
 internal D3DKMT_QUERYSTATISTICS_COUNTER Created;
 internal D3DKMT_QUERYSTATISTICS_COUNTER Destroyed;
 internal D3DKMT_QUERYSTATISTICS_COUNTER Opened;
 internal D3DKMT_QUERYSTATISTICS_COUNTER Closed;
 internal D3DKMT_QUERYSTATISTICS_COUNTER MigratedSuccess;
 internal D3DKMT_QUERYSTATISTICS_COUNTER MigratedFail;
 internal D3DKMT_QUERYSTATISTICS_COUNTER MigratedAbandoned;
}
