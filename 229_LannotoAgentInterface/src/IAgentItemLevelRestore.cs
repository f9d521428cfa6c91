/*
 * Declares the WCF contract for restoring files from virtual disks inside a backup. A caller lists
 * the disks and opens one to get a virtual disk id. With that id it lists and opens partitions,
 * browses files and directories, extracts by path or by ruleset, or reads a file stream, and
 * finally closes the partitions and the disk.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentItemLevelRestore
    {
        [OperationContract]
        AgentServiceReturn ItemLevelRestoreListVirtualDisks(string sessionToken, Host host, BackupLocation restoreFromLocation, string path, System.DateTime timestamp, string password, bool encrypted, out List<VirtualDiskInfo> virtualDisks, HostType hostType);

        /// <summary>
        /// The out openedVirtualDiskId is the handle that every later call in this contract takes
        /// as virtualDiskId.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ItemLevelRestoreOpenVirtualDisk(string sessionToken, Host host, string path, System.DateTime timestamp, string password, string directory, bool encrypted, out string openedVirtualDiskId, HostType hostType);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, Host host, string virtualDiskId, out bool isClosed);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken, Host host, string virtualDiskId, out List<PartitionInfo> partitions);

        /// <summary>
        /// Partitions are addressed by partitionNumber within an opened disk, as listed by
        /// ItemLevelRestoreListValidPartitions.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ItemLevelRestoreOpenPartition(string sessionToken, Host host, string virtualDiskId, int partitionNumber, out bool isOpened);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreClosePartition(string sessionToken, Host host, string virtualDiskId, int partitionNumber, out bool isClosed);

        /// <summary>
        /// FileInfo and DirectoryInfo cannot be the System.IO types, because that namespace is not
        /// imported here.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ItemLevelRestoreListFiles(string sessionToken, Host host, string virtualDiskId, string directoryPath, out List<FileInfo> files);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreListDirectories(string sessionToken, Host host, string virtualDiskId, string directoryPath, out List<DirectoryInfo> subDirectories);

        /// <summary>
        /// Returns only a success flag; no listing comes back from this call.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, Host host, string virtualDiskId, string directoryPath, out bool success);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, Host host, string virtualDiskId, string directoryPath, out bool success);

        /// <summary>
        /// paths may name several files, and all of them go to one destinationPath.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ItemLevelRestoreExtractFiles(string sessionToken, Host host, string virtualDiskId, string[] paths, string destinationPath, out bool success);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreExtractDirectory(string sessionToken, Host host, string virtualDiskId, string path, string destinationPath, out bool success);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreEndOperation(string sessionToken, Host host, string virtualDiskId, out bool success);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreGetResults(string sessionToken, Host host, string virtualDiskId, out FileLevelRestoreResult ilrRes);

        /// <summary>
        /// The ruleset maps string keys to bool flags, kept in key order by SortedList. The UNC
        /// domain, user name and password travel as plain strings in the message.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ItemLevelRestoreExtractRuleset(string sessionToken, Host host, string virtualDiskId, SortedList<string, bool> ruleset, string dest, string uncDomain, string uncUsername, string uncPassword, out bool success);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreGetFileStream(string sessionToken, Host host, string virtualDiskId, string path, out FileLevelRestoreFileStream stream);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreDisposeFilesystem(string sessionToken, Host host, string virtualDiskId, out bool success);

        [OperationContract]
        AgentServiceReturn ItemLevelRestoreSkip(string sessionToken, Host host, string virtualDiskId, out bool success);
    }
}
