using System;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// Fixed values shared by the data transfer parts.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The salt added to a backup password before the dedup encryption key is derived from it
        /// (EncryptionKey.Create with 100000 iterations), so the same password always gives the
        /// same key. The shipped product's value is not part of this code base: keys made here
        /// match each other, not those of backups encrypted by the shipped product.
        /// </summary>
        public static readonly byte[] DedupPwdPepper = Encoding.ASCII.GetBytes("Lannoto.DedupPwd");

        // Defaults of the dedup provider's configuration (ConfigurationProvider fills each unset
        // setting with the one of the same name and caps every timeout at DedupTimeoutMax). The
        // shipped product's values are not part of this code base; these are working values
        // chosen from each setting's name and use.
        public static readonly TimeSpan DedupTimeoutMax = TimeSpan.FromDays(30);
        public static readonly TimeSpan DedupPerBlockTimeout = TimeSpan.FromMinutes(10);
        // As the tubes' own DataTransferConstants.DedupGetBlockTimeout.
        public static readonly TimeSpan DedupGetBlockTimeout = TimeSpan.FromHours(12);
        public static readonly TimeSpan DedupConsecutiveFailedConnectionAttemptsDelay = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan DedupConsecutiveFailedConnectionAttemptsTimeout = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan DedupSecondaryRemoteOffsiteInitStateChangeTime = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan DedupRestoreBlockTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan DedupSecondaryBlockTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan DedupFileLockShortTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan DedupFileLockLongTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan DedupRealmDbLockTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan DedupDbQueryTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan DedupDbCloseTimeout = TimeSpan.FromMinutes(5);
        // How long the offsite server's bus server (264) waits for its listening thread to end; this build's value.
        public static readonly TimeSpan DedupBusServiceCloseTimeout = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan DedupKeepAliveDeafTimeout = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan DedupSecondaryBackupInitTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan DedupEndSecondaryBackupTimeout = TimeSpan.FromHours(2);
        public static readonly TimeSpan DedupEndWaitBeforeBusDispose = TimeSpan.FromSeconds(5);
        // The bus sends frames of at most 16 MiB (Lannoto.Providers.Buses BusStream.MaxPayloadLength).
        public const int DedupBusMaxPayloadSize = 16 * 1024 * 1024;
        public static readonly TimeSpan DedupSecondaryRemoteOffsiteInitTime = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan V7MigrateTimeout = TimeSpan.FromHours(24);
        public static readonly TimeSpan MergeVhdWaitTimeoutDefault = TimeSpan.FromHours(2);
        public static readonly TimeSpan MergeVhdWaitTimeoutCdp = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan TimeInBetweenMilestones = TimeSpan.FromDays(1);
        public static readonly TimeSpan VssSnapshotNewerThan = TimeSpan.FromHours(1);
        public static readonly TimeSpan VssMaximumTimeout2012 = TimeSpan.FromMinutes(20);
        public static readonly TimeSpan VssMaximumTimeout2008 = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan VssMaximumOperationTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ReplicationQueueBlockTimeout = TimeSpan.FromMinutes(10);
        public const int ReplicationSendingThreadCount = 4;
        public const int ReplicationSendingMaxConcurrentConnections = 4;
        public static readonly TimeSpan ReplicationDeQueueBlockTimeout = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan ReplicationEndFileTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ReplicationWaitResourceTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ReplicationEndSessionTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ReplicationEndSessionTimeout2012 = TimeSpan.FromHours(1);
        public static readonly TimeSpan ReplicationEndSessionShortTimeout = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan ReplicationAttachDiscardTimeout = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan ReplicationAttachTimeout2012 = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ReplicationWaitLockTimeout = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan ReplicationMakeVmLiveTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ReplicationRollbackTimeout = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ReplicationRollbackTimeout2012 = TimeSpan.FromHours(1);
        public static readonly TimeSpan ReplicationSeedImportKeepAliveSourceInterval = TimeSpan.FromMinutes(1);
        // Fixed waits of the dedup service clients, the tracking file and the free space
        // database lock.
        public static readonly TimeSpan DedupServerEnqueueTimeout = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan DedupServerJoinTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan DedupAdminClientAddOrRemoveTokenTimeout = TimeSpan.FromMinutes(1);
        // How long EnableSuperParanoid turns the mode on when no duration is given.
        public static readonly TimeSpan DedupSuperParanoidInterval = TimeSpan.FromDays(1);
        public static readonly TimeSpan DedupFreeSpaceReleaseTimeout = TimeSpan.FromMinutes(30);
        // The pause between two polls of a realm's rebuild status.
        public static readonly TimeSpan RebuildWaitSleepTimeSeconds = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan DedupTrackingFileReleaseTimeout = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan DedupTrackingFileReleaseRetryInterval = TimeSpan.FromSeconds(1);
        // Threads of ChannelExpress when it compresses a single small file.
        public const int ChannelExpressBufferDegreeOfParallelism = 2;
        // Time of day at which retention runs; it must lie in [0, 24h).
        public static readonly TimeSpan DefaultRetentionTime = TimeSpan.FromHours(1);
        // The dedup service (TCP server): how long closing waits for its listener thread, the
        // default cap on a realm's kill list (entries), how long a changed realm must be idle
        // before the maintenance timer saves it and how long an unused one stays loaded, and how
        // long a rebuild may go without progress before it is marked as failed (as the store
        // service's DeduplicationManager).
        public static readonly TimeSpan DedupServiceCloseTimeout = TimeSpan.FromSeconds(30);
        public const ulong KillListCapValue = 100000000;
        public static readonly TimeSpan SaveHashDbAfterMinutes = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan UnloadHashDbAfterMinutes = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan RebuildProgressMinutesTimeout = TimeSpan.FromMinutes(60);
    }
}
