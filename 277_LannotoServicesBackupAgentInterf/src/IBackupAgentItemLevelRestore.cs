/*
 * Declares the WCF service contract for browsing and restoring individual items from a backed-up
 * virtual disk. A client locates a backup and opens a virtual disk, receiving a string identifier
 * through an out parameter. Every later operation except the ruleset extraction pairs that
 * identifier with a session token. Partitions, files and directories are then listed, opened or
 * extracted, and each operation hands its data back through out parameters alongside a
 * ServiceReturn.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.BackupAgent.Interface
{
    /// <summary>
    /// Only members marked OperationContract are exposed, and their out parameters are carried back
    /// to the caller in the reply message.
    /// </summary>
    [ServiceContract]
    public interface IBackupAgentItemLevelRestore
    {
        /// <summary>
        /// The backup is chosen by location, extra information, path and timestamp, with the
        /// password and encrypted flag for protected backups; the disks found come back in
        /// virtualDisks.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreListVirtualDisksV7(string sessionToken,
                                                         BackupLocation restoreFromLocation,
                                                         string restoreAdditionalInformation,
                                                         string path,
                                                         System.DateTime timestamp,
                                                         string password,
                                                         bool encrypted,
                                                         out List<VirtualDiskInfo> virtualDisks, 
                                                         HostType hostType,
                                                         string customerId,
                                                         string clusterId,
                                                         string vmSystemId);

        /// <summary>
        /// Takes the same backup-selecting arguments as the listing call plus a directory, and
        /// yields the identifier that the partition, file and extraction calls take as
        /// virtualDiskId.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreOpenVirtualDiskV7(string sessionToken,
                                                        BackupLocation restoreFromLocation,
                                                        string restoreAdditionalInformation,
                                                        string path,
                                                        System.DateTime timestamp,
                                                        string password,
                                                        string directory,
                                                        bool encrypted,
                                                        out string openedVirtualDiskid,
                                                        HostType hostType,
                                                        string customerId,
                                                        string clusterId,
                                                        string vmSystemId);

        /// <summary>
        /// Releases a disk opened by ItemLevelRestoreOpenVirtualDiskV7; isClosed reports the
        /// outcome.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, string virtualDiskId, out bool isClosed);

        [OperationContract]
        ServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken,
                                                          string virtualDiskId,
                                                          out List<PartitionInfo> partitions);

        /// <summary>
        /// A partition is addressed by the disk identifier plus an integer number, as listed by
        /// ItemLevelRestoreListValidPartitions; the outcome comes back as a
        /// FileLevelRestoreOpenPartitionResult rather than a bool.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreOpenPartition(string sessionToken,
                                                    string virtualDiskId,
                                                    int partitionNumber,
                                                    out FileLevelRestoreOpenPartitionResult isOpened);

        /// <summary>
        /// Closes the partition named by the same disk and number pair used to open it.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreClosePartition(string sessionToken, string virtualDiskId, int partitionNumber, out bool isClosed);

        /// <summary>
        /// Returns the entries of directoryPath directly in the reply.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreListFiles(string sessionToken,
                                                string virtualDiskId,
                                                string directoryPath,
                                                out List<FileInfo> files);

        [OperationContract]
        ServiceReturn ItemLevelRestoreListDirectories(string sessionToken,
                                                      string virtualDiskId,
                                                      string directoryPath,
                                                      out List<DirectoryInfo> subDirectories);

        /// <summary>
        /// Unlike ItemLevelRestoreListFiles, this variant hands back only a success flag, not the
        /// file list.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken,
                                                     string virtualDiskId,
                                                     string directoryPath,
                                                     out bool success);

        /// <summary>
        /// Counterpart of ItemLevelRestoreListDirectories that returns only a success flag.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken,
                                                           string virtualDiskId,
                                                           string directoryPath,
                                                           out bool success);

        /// <summary>
        /// Extracts several paths to destinationPath in one call, whereas
        /// ItemLevelRestoreExtractDirectory takes a single path.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreExtractFiles(string sessionToken, string virtualDiskId, string[] paths, string destinationPath, out bool success);

        [OperationContract]
        ServiceReturn ItemLevelRestoreExtractDirectory(string sessionToken, string virtualDiskId, string path, string destinationPath, out bool success);

        [OperationContract]
        ServiceReturn ItemLevelRestoreEndOperation(string sessionToken, string virtualDiskId, out bool success);

        /// <summary>
        /// Results for the disk identifier come back as one FileLevelRestoreResult.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreGetResults(string sessionToken, string virtualDiskId, out FileLevelRestoreResult ilrRes);

        /// <summary>
        /// The only operation in this contract without a session token. Ruleset keys are unique and
        /// kept sorted by the default string comparer; the destination comes with a UNC domain,
        /// user name and password.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreExtractRuleset(string virtualDiskId,
                                                     SortedList<string, bool> ruleset,
                                                     string dest,
                                                     string uncDomain,
                                                     string uncUsername,
                                                     string uncPassword,
                                                     out bool success);

        /// <summary>
        /// Yields a FileLevelRestoreFileStream for one path inside the opened disk.
        /// </summary>
        [OperationContract]
        ServiceReturn ItemLevelRestoreGetFileStream(string sessionToken, string virtualDiskId, string path, out FileLevelRestoreFileStream stream);

        [OperationContract]
        ServiceReturn ItemLevelRestoreDisposeFilesystem(string sessionToken, string virtualDiskId, out bool success);

        [OperationContract]
        ServiceReturn ItemLevelRestoreSkip(string sessionToken, string virtualDiskId, out bool success);
    }
}
