/*
 * Gathers the fixed names, limits and timings that the Azure storage provider shares: table and
 * blob names, container name prefixes, retry, lease and parallelism settings, execution time
 * limits, and the metadata key sets written on data and info containers.
 */
namespace RenvaNor.Providers.Azure.Data
{
    using System;

    public static class AzureConstants
    {
        public const int ContainerVersion = 1;

        /// <summary>
        /// 10 * 1000 gives 10000 milliseconds.
        /// </summary>
        public const int RetryBackoffMilliseconds = 10 * 1000; // 10 seconds

        public const int MaxRetriesDefault = 3;

        /// <summary>
        /// 3 * 2 gives 6; it is written as literals, so changing MaxRetriesDefault does not change
        /// it.
        /// </summary>
        public const int BlocksManualMaxRetries = 3 * 2;

        public const int LeaseSeconds = 60;

        /// <summary>
        /// Follows LeaseSeconds: 60 - 20 gives 40, so it stays 20 below the lease length if that
        /// changes.
        /// </summary>
        public const int AutoLeaseDelay = LeaseSeconds - 20;

        public const int ClearContainerMaxDegreeOfParallelism = 32;

        public const int DeleteBlocksMaxDegreeOfParallelism = 32;

        public const int StartSessionRenewLeaseTimerSeconds = 20000;

        public const string FilesTable = "FilesTable";

        public const string RetentionPoliciesTable = "RetentionPoliciesTable";

        public const string TestConnectionContainerName = "lannoto-connection-testing";

        /// <summary>
        /// Same text as the literal prefixes that Extension.ToVmContainerPrefix and
        /// ToDataContainerName put on hashed names; those methods do not read these constants, so
        /// editing one side leaves the other unchanged.
        /// </summary>
        public const string InfoContainerPrefix = "vm-";

        public const string DataContainerPrefix = "data-";

        public const string RetentionContainerPrefix = "retention-";

        public const string ArchiveContainerPrefix = "archive-";

        public const string RealmSelectorBlob = "_Realm.altj";

        public const string RealmIdBlob = "_RealmId.altj";

        public const string LastRetentionBlob = "LastRetention.altj";

        public const string VirtualMachineDetailsBlob = "_VirtualMachineDetails.altj";

        public const string ContainerVersionMetaKey = "Version";

        /// <summary>
        /// TimeSpan values cannot be const, so these are static readonly fields, set once when the
        /// class is first used.
        /// </summary>
        public static readonly TimeSpan LongMaxExecutionTime = TimeSpan.FromHours(3);

        public static readonly TimeSpan ShortMaxExecutionTime = TimeSpan.FromMinutes(5);

        public static readonly TimeSpan MaxBlockTransferTime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Metadata keys of a realm's data container; read through nameof, written by
        /// SetupRealmMetadata under the same names.
        /// </summary>
        public enum DataMetadataKeys
        {
            Version,
            RealmId,
            DedupServiceId,
            Compression,
            EncryptionAlgo,
            KeyCheckValue,
            RealmSelectorString,
            EncodedPartition
        }

        /// <summary>
        /// Metadata keys of a VM's info container: the realm keys plus the VM identity.
        /// </summary>
        public enum InfoMetadataKeys
        {
            Version,
            RealmId,
            DedupServiceId,
            Compression,
            EncryptionAlgo,
            KeyCheckValue,
            RealmSelectorString,
            EncodedPartition,
            CustomerId,
            ClusterId,
            VirtualMachineSystemId
        }
    }
}
