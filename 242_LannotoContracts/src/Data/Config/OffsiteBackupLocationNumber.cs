/*
 * Numbers an offsite backup location; Unknown (value 0) is the default.
 */
namespace Lannoto.Contracts.Data.Config
{
    public enum OffsiteBackupLocationNumber
    {
        Unknown,
        First,
        Second
    }
}
