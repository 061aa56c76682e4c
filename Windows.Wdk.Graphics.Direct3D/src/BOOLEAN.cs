/*
 * The one-byte Win32 boolean: 0 is false and any other value true.
 */
namespace Windows.Win32.Foundation;

internal struct BOOLEAN
{
 internal byte Value;
}
