/*
 * Two-value enum, Mutable = 0 and Immutable = 1, marking whether a backup location is mutable.
 */
namespace Lannoto.Store.Contracts
{
    public enum BackupLocationMutability
    {
        Mutable,
        Immutable,
    }
}
