/*
 * Verifies block data for cloud storage. The rerun idle time comes from the cloud option, and the
 * healing mode is chosen from whether the backup location is mutable. Only missing-file errors are
 * tolerated during block checks, and healed blocks are recorded in the blacklist database.
 */
using System;
using System.Runtime.ExceptionServices;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common;

public class CloudDataVerificationManager : BaseDataVerificationManager
{
    protected override TimeSpan IdleTimeBeforeRerun => DataVerificationOptions.CloudPPFIdleTimeBeforeHealthMonitor;

    protected override HealingMode HealingMode { get; }

    public CloudDataVerificationManager(
            IStore store,
            IDeduplicationService dedupService,
            IDataVerificationOptions dataVerificationOptions,
            ILocalFolderProvider localFolderProvider,
            IBlockManager blockManager,
            BackupLocationMutability backupLocationMutability)
        : base(store, dedupService, dataVerificationOptions, localFolderProvider, blockManager)
    {
        HealingMode = GetHealingMode(backupLocationMutability);
    }

    /// <summary>
    /// A missing file returns null so verification goes on. Any other exception is traced as fatal
    /// and rethrown with its original stack trace through ExceptionDispatchInfo.
    /// </summary>
    protected override string CheckExceptionForBlock(Exception ex, int ppfId)
    {
        if (ex is not StoreFileNotFoundException)
        {
            Tracer.Fatal(
                $"Unexpected error while verifying PPF {ppfId}, stopping operation",
                ex,
                this
            );
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
        return null;
    }

    protected override void UpdateBlocksToHealedCore(BlacklistDatabase bldb, BlockBlack block)
    {
        // When the good copy is the block's own PPF and address, the blacklist entry is deleted.
        // Otherwise the entry keyed by the plaintext checksum is pointed at the good PPF and
        // address.
        if (block.PPFId == block.GoodPPFId && block.BlockAddress.Equals(block.GoodBlockAddress))
        {
            bldb.DeleteBlackBlock(block);
        }
        else
        {
            bldb.UpdateBlacklist(block.PlaintextChecksum, block.GoodPPFId,
                block.GoodBlockAddress);
        }
    }

    private static HealingMode GetHealingMode(BackupLocationMutability mutability)
    {
        // Mutable gives ContinuedLifetime. Every other value gives SeparateLifetime.
        return mutability == BackupLocationMutability.Mutable
        ? HealingMode.ContinuedLifetime
        : HealingMode.SeparateLifetime;
    }
}
