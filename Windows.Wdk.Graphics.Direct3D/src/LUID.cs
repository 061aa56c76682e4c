/*
 * Locally unique identifier of an adapter, as the statistics and open-adapter requests carry it:
 * the low half unsigned and the high half signed, 8 bytes in all.
 */
namespace Windows.Win32.Foundation;

internal struct LUID
{
 internal uint LowPart;
 internal int HighPart;
}
