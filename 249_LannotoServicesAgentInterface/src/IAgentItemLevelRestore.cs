/*
 * Defines a WCF service contract for browsing and restoring individual items from backed-up
 * virtual disks on a connected host. Every operation takes a session token and a host id, and
 * returns a ServiceReturn along with its real output in out parameters. Opening a disk yields a
 * string id, and the disk, partition, listing, result and extraction operations each take a
 * virtualDiskId string.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// Only members marked OperationContract are exposed to clients; their out values are sent back
    /// in the reply message.
    /// </summary>
    [ServiceContract]
    public interface IAgentItemLevelRestore
    {
        /// <summary>
        /// The backup point is picked by location, extra information, path and timestamp, and the
        /// password and encrypted flag are passed along with it.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreListVirtualDisksV7(string sessionToken, string connectedHostId, BackupLocation restoreFromLocation, string restoreAdditionalInformation, string path, DateTime timestamp, string password, bool encrypted, out List<VirtualDiskInfo> virtualDisks, HostType hostType, string customerId, string clusterId, string vmSystemId);

        /// <summary>
        /// Takes the same backup-point arguments plus a directory, and outputs the opened disk's id
        /// as a string.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreOpenVirtualDiskV7(string sessionToken, string connectedHostId, BackupLocation restoreFromLocation, string restoreAdditionalInformation, string path, DateTime timestamp, string password, string directory, bool encrypted, out string openedVirtualDiskId, HostType hostType, string customerId, string clusterId, string vmSystemId);

        [OperationContract]
        ServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, string connectedHostId, string virtualDiskId, out bool isClosed);

        [OperationContract]
        ServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken, string connectedHostId, string virtualDiskId, out List<PartitionInfo> partitions);

        /// <summary>
        /// Partitions are addressed by an int number, the form that ListValidPartitions'
        /// PartitionInfo results feed into.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreOpenPartition(string sessionToken, string connectedHostId, string virtualDiskId, int partitionNumber, out FileLevelRestoreOpenPartitionResult isOpened);

        [OperationContract]
        ServiceReturn ItemLevelRestoreClosePartition(string sessionToken, string connectedHostId, string virtualDiskId, int partitionNumber, out bool isClosed);

        /// <summary>
        /// Returns only a success flag, with no listing data in its parameters.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, string connectedHostId, string virtualDiskId, string directoryPath, out bool success);

        [OperationContract]
        ServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, string connectedHostId, string virtualDiskId, string directoryPath, out bool success);

        [OperationContract]
        ServiceReturn ItemLevelRestoreEndOperation(string sessionToken, string connectedHostId, string virtualDiskId, out bool success);

        /// <summary>
        /// The one operation whose output is a FileLevelRestoreResult.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreGetResults(string sessionToken, string connectedHostId, string virtualDiskId, out FileLevelRestoreResult ilrRes);

        /// <summary>
        /// The ruleset maps string keys to bools, kept sorted by key, and the UNC domain, user and
        /// password go with the destination.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreExtractRuleset(string sessionToken, string connectedHostId, string virtualDiskId, SortedList<string, bool> ruleset, string dest, string uncDomain, string uncUsername, string uncPassword, out bool success);
    }
}
