/*
 * Mutable holder that pairs retention settings with a backup history manager in public fields.
 */
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Providers.Deduplication.Providers
{
  public sealed class InlineRetentionTargetContext
  {
    public RetentionSettings RetentionSettings;
    public IBackupHistoryManager BackupHistoryManager;
  }
}
