/*
 * Counts adapter lock operations in total and by lock flag, plus complex locks, as part of the
 * adapter-wide statistics.
 */
namespace Windows.Wdk.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
internal struct D3DKMT_QUERYSTATSTICS_LOCKS
{
 internal uint NbLocks;
 internal uint NbLocksWaitFlag;
 internal uint NbLocksDiscardFlag;
 internal uint NbLocksNoOverwrite;
 internal uint NbLocksNoReadSync;
 internal uint NbLocksLinearization;
 internal uint NbComplexLocks;
}
