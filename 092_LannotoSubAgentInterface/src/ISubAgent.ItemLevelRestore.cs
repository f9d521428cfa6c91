/*
 * Defines the WCF contract for restoring single files from virtual disks stored in a backup.
 * ItemLevelRestoreListVirtualDisks lists the disks at a backup path, and
 * ItemLevelRestoreOpenVirtualDisk opens one and returns the id string that every other call takes
 * as virtualDiskId. With that id a caller lists and opens partitions, lists files and directories,
 * extracts files, a directory or a ruleset to a destination, reads results or a file stream, and
 * ends, skips, disposes or closes the disk. Every call takes the session token first.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface
{
    [ServiceContract]
    // ReSharper disable once InconsistentNaming
    public interface ISubAgentItemLevelRestore
    {
        /// <summary>
        /// hostType comes after the out list, so positional callers must pass the out argument
        /// before it.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreListVirtualDisks(
            string sessionToken,
            string path,
            DateTime timestamp,
            string password,
            bool encrypted,
            out List<VirtualDiskInfo> virtualDisks,
            HostType hostType);

        /// <summary>
        /// openedVirtualDiskid is the value the later calls expect as virtualDiskId.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreOpenVirtualDisk(
            string sessionToken,
            string path,
            DateTime timestamp,
            string password,
            string directory,
            bool encrypted,
            out string openedVirtualDiskid,
            HostType hostType);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreCloseVirtualDisk(
            string sessionToken,
            string virtualDiskId,
            out bool isClosed);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreListValidPartitions(
            string sessionToken,
            string virtualDiskId,
            out List<PartitionInfo> partitions);

        /// <summary>
        /// Partitions are chosen by int partitionNumber; ItemLevelRestoreClosePartition takes the
        /// same number to close the one opened here.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreOpenPartition(
            string sessionToken,
            string virtualDiskId,
            int partitionNumber,
            out bool isOpened);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreClosePartition(
            string sessionToken,
            string virtualDiskId,
            int partitionNumber,
            out bool isClosed);

        /// <summary>
        /// FileInfo and DirectoryInfo here are not System.IO types, since this file does not import
        /// System.IO; they resolve through the Lannoto namespaces in scope.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreListFiles(
            string sessionToken,
            string virtualDiskId,
            string directoryPath,
            out List<FileInfo> files);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreListDirectories(
            string sessionToken,
            string virtualDiskId,
            string directoryPath,
            out List<DirectoryInfo> subDirectories);

        /// <summary>
        /// The Async listing variants return only a success flag, unlike the calls above, which
        /// return the lists directly.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreListFilesAsync(
            string sessionToken,
            string virtualDiskId,
            string directoryPath,
            out bool success);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreListDirectoriesAsync(
            string sessionToken,
            string virtualDiskId,
            string directoryPath,
            out bool success);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreExtractFiles(
            string sessionToken,
            string virtualDiskId,
            string[] paths,
            string destinationPath,
            out bool success);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreExtractDirectory(
            string sessionToken,
            string virtualDiskId,
            string path,
            string destinationPath,
            out bool success);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreEndOperation(
            string sessionToken,
            string virtualDiskId,
            out bool success);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreGetResults(
            string sessionToken,
            string virtualDiskId,
            out FileLevelRestoreResult ilrRes);

        /// <summary>
        /// The ruleset is a SortedList keyed by string with a bool per key, so each key appears
        /// once; the UNC domain, user name and password are passed as separate strings next to
        /// dest.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreExtractRuleset(
            string sessionToken,
            string virtualDiskId,
            SortedList<string, bool> ruleset,
            string dest,
            string uncDomain,
            string uncUsername,
            string uncPassword,
            out bool success);

        /// <summary>
        /// Returns a FileLevelRestoreFileStream for one path on the opened disk instead of
        /// extracting it to a destination.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreGetFileStream(
            string sessionToken,
            string virtualDiskId,
            string path,
            out FileLevelRestoreFileStream stream);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreDisposeFilesystem(
            string sessionToken,
            string virtualDiskId,
            out bool success);

        [OperationContract]
        SubAgentServiceReturn ItemLevelRestoreSkip(
            string sessionToken,
            string virtualDiskId,
            out bool success);
    }
}
