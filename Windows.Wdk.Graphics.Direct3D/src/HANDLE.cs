/*
 * A kernel object handle of pointer size, such as the process handle of a statistics request.
 */
namespace Windows.Win32.Foundation;

internal struct HANDLE
{
 internal global::System.IntPtr Value;
}
