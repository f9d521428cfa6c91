/*
 * Lists the three reasons a PPF selection can fail.
 */
namespace Lannoto.Store.Foundation.Providers.Common.Exceptions
{
    public enum PPFSelectionErrorReason
    {
        PPFNotFound,
        PPFCorrupted,
        LockNotAcquired
    }
}
