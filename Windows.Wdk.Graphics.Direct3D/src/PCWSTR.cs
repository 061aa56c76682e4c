/*
 * A pointer to a constant, NUL-terminated UTF-16 string, such as the device name an adapter is
 * opened by. The string must stay at a fixed address while the call that reads it runs.
 */
namespace Windows.Win32.Foundation;

internal unsafe struct PCWSTR
{
 internal char* Value;
}
