/*
 * Declares file-level restore over backed-up virtual disks. A caller lists the disks in a backup
 * and opens one, which returns a string. The other calls take a virtualDiskId to mount, open
 * partitions, list, extract or stream files, and close again. Listing has both synchronous and
 * asynchronous variants, and SynchronousListAvailable and FileStreamSupported answer which forms
 * apply. GetResults, EndOperation and Skip also work per disk id.
 */
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Contracts.Interfaces.FileLevelRestore
{
    public interface IFileLevelRestoreProvider
    {
        string[] ListVirtualDisks(BackupLocation backupLocation, Guid realmId, string storeServiceAddress, string customerId, string clusterId,
            string vmId, DateTime version, EncryptionKey password, HostType hostType, ServiceAuthDetails serviceAuthDetails, IBackupHistoryManager bdata = null);
        /// <summary>
        /// lockvm defaults to true and the history manager to null, so callers that leave them out
        /// get those values.
        /// </summary>
        string OpenVirtualDisk(BackupLocation backupLocation, Guid realmId, string customerId, string clusterId, string vmId,
            DateTime version, string platformFilePath,
            EncryptionKey password, HostType hostType, ServiceAuthDetails serviceAuthDetails, bool lockvm = true, IBackupHistoryManager bdata = null);

		List<BackupFile> GetBackupLocationDriveList(BackupLocation backupLocation, Guid realmId, string customerId, string clusterId,
			string vmId, DateTime version, EncryptionKey password, HostType hostType, ServiceAuthDetails serviceAuthDetails, IBackupHistoryManager bdata = null);
		FileLevelRestoreMountResult MountVirtualDisk(string virtualDiskId, int iscsiPort, MountedDriveStatus status);
        List<MountedDriveStatus> GetMountedDiskStatuses();
        void AddErrorReport(MountedDriveStatus status);
        bool DiskAlreadyMounted(string customerId, string clusterId, string virtualMachineSystemId, string fileName);
        bool CloseVirtualDisk(string virtualDiskId);
        /// <summary>
        /// Returns partition numbers as ints, the same type that OpenPartition and ClosePartition
        /// take.
        /// </summary>
        int[] ListValidPartitions(string virtualDiskId);
        FileLevelRestoreOpenPartitionResult OpenPartition(string virtualDiskId, int partitionNumber);
        bool ClosePartition(string virtualDiskId, int partitionNumber);
        bool SynchronousListAvailable();
        string[] ListFiles(string virtualDiskId, string directoryPath);
        string[] ListDirectories(string virtualDiskId, string directoryPath);
        bool ListFilesAsync(string virtualDiskId, string directoryPath);
        bool ListDirectoriesAsync(string virtualDiskId, string directoryPath);
        /// <summary>
        /// Takes no disk id, so the batch limit belongs to the provider as a whole, not to a single
        /// disk.
        /// </summary>
        int MaxBatchSize();
        bool ExtractFiles(string virtualDiskId, string[] paths, string destinationPath);
        bool ExtractDirectory(string virtualDiskId, string path, string destinationPath);
        bool EndOperation(string virtualDiskId);
        FileLevelRestoreResult GetResults(string virtualDiskId);
        /// <summary>
        /// The ruleset is a SortedList keyed by string with a bool per entry, and the call carries
        /// its own domain, user name and password.
        /// </summary>
        bool ExtractRuleset(string virtualDiskId, SortedList<string, bool> ruleset, string destination,
            string domain, string username, string password);
        bool FileStreamSupported();
        Stream GetFileStream(string virtualDiskId, string path);
        bool DisposeFileStream(string virtualDiskId);
        bool Skip(string virtualDiskId);
        Stream GetVirtualDiskStream(string virtualDiskId);
    }
}
