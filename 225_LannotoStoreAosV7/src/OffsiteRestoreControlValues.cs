/*
 * Control codes for an offsite restore exchange, carried as int values.
 */
namespace Lannoto.Store.AosV7
{
    public enum OffsiteRestoreControlValues : int
    {
        Abort = 0,
        SendMapping = 1,
        End = 2
    };
}
