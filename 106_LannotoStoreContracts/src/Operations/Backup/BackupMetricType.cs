/*
 * Backup metric kinds; SanityCheckedBlocks is the only member.
 */
namespace Lannoto.Store.Contracts.Operations.Backup
{
    public enum BackupMetricType
    {
        SanityCheckedBlocks
    }
}
