/*
 * Exposes a virtual disk image for file level restore in two ways: by serving its raw content over
 * a local iSCSI session so the host assigns drive letters, and by opening its partitions through
 * DiscUtils to list, stream and extract files. Opened partitions are kept in a dictionary keyed by
 * zero-based partition number. Every file or directory path passed in starts with that number
 * followed by two backslash characters. A single operationRunning flag, guarded by operationLock,
 * lets only one call work at a time; a busy instance answers with false, null or
 * OperationInProgress instead of waiting. Synchronous calls clear the flag before returning, while
 * the asynchronous list and extract calls and GetFileStream leave it set until EndOperation or
 * DisposeFileStream.
 */
namespace Lannoto.Providers.FileLevelRestore.VirtualDisks {
    using System;
    using Lannoto.Providers.FileLevelRestore.AsyncOperations;
    using Lannoto.Contracts.Data.FileLevelRestore;
    using DiscUtils.Partitions;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Lannoto.Common.Tracing;
    using Vmb.SharedContracts.Data.VirtualDiskRestore;
    using Lannoto.Contracts.Interfaces.Logging;
    using DiscUtils.Vhd;
    using Lannoto.Providers.ISCSI;
    using Vmb.SharedContracts.Data.Config;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Providers.FileLevelRestore.Interfaces;
    using Lannoto.Contracts.Interfaces.DriveManagement;

    public abstract class BaseFileLevelRestoreVirtualDisk : IDisposable {
        /// <summary>
        /// Status record for the iSCSI mount. Mount replaces it with the caller's object and then
        /// updates its Status, ErrorMessage and DriveLetters in place, so the caller's instance
        /// reflects the outcome.
        /// </summary>
        public MountedDriveStatus CurrentDriveStatus { get; set; }

        #region Partitions
        /// <summary>
        ///     Close a partition
        /// </summary>
        /// <param name="partitionId"> The partition number (zero-based) </param>
        public bool ClosePartition(int partitionId) {
            // Returns false only when another operation holds the flag. Otherwise it returns true
            // whether the partition was open or absent, and even when disposing it throws, because
            // the catch also returns true.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return false;
                }

                this.operationRunning = true;
            }

            try {
                FileLevelRestoreFileSystem disposable = null;
                // The file system is taken out of the dictionary under the partitions lock but
                // disposed after that lock is released, so other dictionary readers are not held
                // up by a slow Dispose.
                lock (this.partitions) {
                    if (this.partitions.ContainsKey(partitionId)) {
                        disposable = this.partitions[partitionId];
                        this.partitions.Remove(partitionId);
                    }
                }

                if (disposable != null) {
                    disposable.Dispose();
                }

                return true;
            } catch (Exception e) {
                return true;
            } finally {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Mounts the virtual disk on the given port
        /// </summary>
        /// <param name="port"></param>
        public FileLevelRestoreMountResult Mount(int port, MountedDriveStatus status) {
            // Mount does not take the operation flag. It guards only against a second mount, by
            // checking whether the iSCSI disk or manager already exist; in that case the failure
            // is written to the status from the earlier mount, not to the status passed in.
            Log("--- " + status.PlatformFilename + " START MOUNT ---", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            if (this.disk != null || this.mng != null) {
                Log(status.VirtualDiskIdentifier + " : Disk or ISCSI Manager have already been assigned.",
                                   System.Reflection.MethodInfo.GetCurrentMethod().Name);
                CurrentDriveStatus.ErrorMessage = "ALTERR_DISKMOUNTRESTORE_004";
                CurrentDriveStatus.Status = MountStatus.Failed;
                Log("--- " + status.PlatformFilename + " END MOUNT - FAILED ---", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                return FileLevelRestoreMountResult.AlreadyMounted;
            }

            try {
                Log(status.VirtualDiskIdentifier + " : Switching state to mounting", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                // From here on the caller's status object is CurrentDriveStatus and is updated in
                // place by every later step.
                CurrentDriveStatus = status;
                CurrentDriveStatus.Status = MountStatus.Mounting;
                // The iSCSI disk wraps RawStream, the virtual disk content, in a OnePassImage
                // named after the mounted disk id, and carries this instance's identifier.
                disk = new ISCSIDiskConnection {
                    onePassImage = new Base.Utilities.Disk.OnePassImage("DMR " + status.MountedDiskId, RawStream,
                                                                      null, true),
                    FLRDiskID = identifier
                };
                Log(status.VirtualDiskIdentifier + " : Starting ISCSI Manager", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                // One manager serves exactly this one disk on the given port. The server is
                // started before the client, which connects to it.
                mng = new ISCSIManager(new List<ISCSIDiskConnection>(){ disk }, "iqn.2019-07.com.lannoto", port);
                mng.StartServer();
                mng.StartClient();

                // A failed verification is raised as an exception so that the catch below records
                // its message code as the error and returns Fail.
                if (!mng.VerifyDisks()) {
                    throw new Exception("ALTERR_DISKMOUNTRESTORE_015");
                }
                // The disk is set read-only before SwitchDisks(true) is called.
                mng.SetDisksReadOnly(true);

                mng.SwitchDisks(true);

                string errorMessage;
                // GetDriveLetters reports trouble through errorMessage rather than by throwing; a
                // non-null message leads to the partial-success branch below.
                CurrentDriveStatus.DriveLetters = mng.GetDriveLetters(out errorMessage);

                // Drive letters may be only partly assigned. The status is then Failed, yet
                // the method still returns Success and the iSCSI session stays up.
                if (errorMessage != null) {
                    Log(status.VirtualDiskIdentifier + " : Partial Success Mount",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    CurrentDriveStatus.ErrorMessage = errorMessage;
                    CurrentDriveStatus.Status = MountStatus.Failed;
                } else {
                    Log(status.VirtualDiskIdentifier + " : Successful Mount",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    CurrentDriveStatus.Status = MountStatus.Mounted;
                }
            } catch (Exception e) {
                // Any exception from the steps above ends here with Fail and its message in
                // ErrorMessage. disk and mng keep whatever was assigned before the throw, so a
                // later Mount on the same instance returns AlreadyMounted.
                Log(status.VirtualDiskIdentifier + " : Failed Mount", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                Log("Failed to mount disk", "Mount", e);
                CurrentDriveStatus.ErrorMessage = e.Message;
                CurrentDriveStatus.Status = MountStatus.Failed;
                Log("--- " + status.PlatformFilename + " END MOUNT - FAILED ---",
                            System.Reflection.MethodInfo.GetCurrentMethod().Name);
                return FileLevelRestoreMountResult.Fail;
            }

            Log("--- " + status.PlatformFilename + " END MOUNT - SUCCESS ---", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return FileLevelRestoreMountResult.Success;
        }

        /// <summary>
        ///     Open a single partition for access
        /// </summary>
        /// <param name="partitionId"> The partition number (zero-based) </param>
        public FileLevelRestoreOpenPartitionResult OpenPartition(int partitionId) {
            // Opening is idempotent: an id already in the dictionary returns Success without
            // touching the disk again. The operation flag also keeps two calls from racing between
            // that check and the later Add, which would throw on a duplicate key.
            Log("Entered ", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return FileLevelRestoreOpenPartitionResult.OperationInProgress;
                }

                this.operationRunning = true;
            }

            try {
                FileLevelRestoreFileSystem fileLevelRestoreFileSystem;
                Stream currentFileStream;

                lock (this.partitions) {
                    if (this.partitions.ContainsKey(partitionId)) {
                        return FileLevelRestoreOpenPartitionResult.Success;
                    }
                }

                // Are we really partitioned ?
                Log("Check if disk is partitioned", System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // Without a partition table there is nothing to index, so no partition id can be
                // opened.
                if (!this.virtualDisk.IsPartitioned) {
                    Log("disk is not partitioned, return", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    return FileLevelRestoreOpenPartitionResult.NotPartitioned;
                }

                // Only the upper bound is checked. For a disk with 3 partitions, ids 0 to 2 pass
                // and 3 returns InvalidPartitionId; a negative id reaches the indexer below, and
                // whatever that throws is caught there and returned as OpenPartitionStreamFail.
                if (partitionId >= this.virtualDisk.Partitions.Partitions.Count) {
                    Log("partition ID > disk.Partitions.Partitions.Count. Return", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    return FileLevelRestoreOpenPartitionResult.InvalidPartitionId;
                }

                try {
                    Log(
                        $"Opening partition id {partitionId}",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name
                    );
                    currentFileStream = this.virtualDisk.Partitions.Partitions[partitionId].Open();
                    Log(
                        $"Opened partition id {partitionId}",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name
                    );
                }
                catch (Exception disk) {
                    // This failure is traced through logger, when one is set, rather than through
                    // Log.
                    if (this.logger != null) {
                        this.logger.Trace(
                            $@"FileLevelRestoreVirtualDisk Exception: ID:{this.identifier} - Could not open stream for partition " + partitionId,
                            disk);
                    }

                    return FileLevelRestoreOpenPartitionResult.OpenPartitionStreamFail;
                }

                try {
                    Log(
                        $"Initiating FS. partitionID={partitionId}, identifier={identifier}",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name
                    );
                    fileLevelRestoreFileSystem = new FileLevelRestoreFileSystem(currentFileStream, partitionId,
                                                                               this.identifier);
                    Log(
                        $"Initiated FS",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name
                    );
                } catch (Exception e) {
                    Log("Disposing of stream",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    // The file system could not be built, so the partition stream opened above is
                    // disposed here. On success the stream is instead passed on to the new file
                    // system and not disposed in this method.
                    currentFileStream.Dispose();
                    Log("Stream disposed successfully",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    var disk = FileLevelRestoreOpenPartitionResult.Fail;
                    // The exception message is treated as an error code. Two known codes map to
                    // specific results; any other message, including null, gives Fail.
                    switch (e.Message) {
                        case "ALTERR_FLRFILESYSTEM_001":
                            disk = FileLevelRestoreOpenPartitionResult.UnsupportedFileSystem;
                            break;
                        case "ALTERR_FLRFILESYSTEM_004":
                            disk = FileLevelRestoreOpenPartitionResult.ResilientFileSystemDetected;
                            break;
                        default:
                            disk = FileLevelRestoreOpenPartitionResult.Fail;
                            break;
                    }

                    return disk;
                }

                lock (this.partitions) {
                    Log(
                        $"Locking partitions and adding partitionID={partitionId} to partitions",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name
                    );
                    // From here the file system belongs to the dictionary and is disposed by
                    // ClosePartition or Dispose.
                    this.partitions.Add(partitionId, fileLevelRestoreFileSystem);
                    Log(
                        $"Unlocking partitions. Added successfully",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name
                    );
                }

                return FileLevelRestoreOpenPartitionResult.Success;
            }
            finally {
                // The finally clears the flag on every exit, including the early returns for an
                // already open partition, an unpartitioned disk and an invalid id.
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                Log("Leaving " + System.Reflection.MethodInfo.GetCurrentMethod().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        ///     Gets list of valid partition numbers on this disk
        /// </summary>
        public int[] Partitions {
            get {
                // A getter that takes the operation flag. While another call runs it returns null,
                // which callers have to tell apart from the empty array returned for an
                // unpartitioned disk.
                Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                lock (this.operationLock) {
                    if (this.operationRunning) {
                        return null;
                    }

                    this.operationRunning = true;
                }

                try {
                    Log($"Check whether disk: {virtualDisk} is partitioned",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);

                    if (!this.virtualDisk.IsPartitioned) {
                        Log("disk is not partitioned. returning empty int partitions array",
                            System.Reflection.MethodInfo.GetCurrentMethod().Name);

                        return new int[0];
                    }

                    Log("Calling DiscUtils partitions method",
                        System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    PartitionTable discPartitions = this.virtualDisk.Partitions;
                    Log("DiscUtils partitions method called successfully",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);

                    List<int> foundPartitions = new List<int>();

                    var discFilePartitionsCount = discPartitions.Partitions.Count;
                    Log($"Found {discFilePartitionsCount} partitions",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    // Each partition is probed by opening and immediately disposing its stream, so
                    // ids come out as 0 to Count-1 in order. A partition that fails to open is not
                    // skipped: the exception ends the loop and the whole property returns null
                    // from the catch below.
                    for (int j = 0; j < discFilePartitionsCount; ++j) {
                        using (Stream ignored = discPartitions.Partitions[j].Open()) {
                            foundPartitions.Add(j);
                            Log($"Adding partition {j}",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);
                        }
                    }

                    Log($"Returning foundPartitions with count {foundPartitions.Count}",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    return foundPartitions.ToArray();
                } catch (Exception e) {
                    Log($"FileLevelRestoreVirtualDisk id: {this.identifier}", System.Reflection.MethodInfo.GetCurrentMethod()
                                .Name, e);
                    return null;
                } finally {
                    lock (this.operationLock) {
                        this.operationRunning = false;
                    }
                    Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                }
            }
        }
        #endregion Partitions

        #region PathParser

        /// <summary>
        /// Splits a request path into a partition id and a file system path. The prefix before the
        /// first pair of backslash characters has to parse as an int; a null path, a missing pair
        /// or an unparsable prefix all give partitionId -1 and fsPath null, the sentinel every
        /// caller checks.
        /// </summary>
        private void SplitPath(string path, out int partitionId, out string fsPath) {
            if (path == null) {
                partitionId = -1;
                fsPath = null;
                return;
            }

            int indexOfSlashes = path.IndexOf("\\\\", StringComparison.Ordinal);

            if (indexOfSlashes == -1) {
                partitionId = -1;
                fsPath = null;
                return;
            }

            int parsedId;

            // int.TryParse also accepts a leading sign, so a prefix of -1 gives the same -1 as a
            // failure, and other negative numbers pass through as ids that only match if the
            // dictionary holds them.
            if (!int.TryParse(path.Substring(0, indexOfSlashes), out parsedId)) {
                partitionId = -1;
                fsPath = null;
                return;
            }

            partitionId = parsedId;
            // The result keeps the second backslash of the pair. For the characters 2, backslash,
            // backslash, Users: indexOfSlashes is 1, the prefix "2" gives id 2, and fsPath is the
            // substring from index 2, a single backslash followed by Users.
            fsPath = path.Substring(indexOfSlashes + 1);
        }
        #endregion PathParser

        #region Files and directory checks

        /// <summary>
        /// Lists all the files in the selected partition and folder. If that folder does not exist an error is returned
        /// </summary>
        /// <param name="path"> The partition an path, path syntax: 2\\Users\\Public for example. It has to start with the partition id to make sure no relative path is being queried </param>
        public string[] ListFiles(string path) {
            // Returns null in four cases the caller cannot tell apart: another operation is
            // running, the path has no valid partition prefix, the partition is not open, or the
            // file system throws.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return null;
                }

                this.operationRunning = true;
            }

            try {
                SplitPath(path, out int partitionId, out string fsPath);

                if (partitionId == -1) {
                    return null;
                }

                FileLevelRestoreFileSystem fileLevelRestoreFileSystem = null;
                lock (this.partitions) {
                    if (this.partitions.ContainsKey(partitionId)) {
                        fileLevelRestoreFileSystem = this.partitions[partitionId];
                    }
                }

                return fileLevelRestoreFileSystem == null ? null : fileLevelRestoreFileSystem.ListFiles(fsPath);
            } catch (Exception e) {
                return null;
            }  finally {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        public bool ListFilesAsync(string path) {
            // Hands the listing to a ListFilesOperation and returns true once its Run returns,
            // leaving the flag set. Results are read through GetResults, and EndOperation clears
            // the flag afterwards. Each rejection path clears the flag itself before returning
            // false.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            int partitionId;
            string fsPath;
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return false;
                }

                this.operationRunning = true;
            }
            SplitPath(path, out partitionId, out fsPath);

            if (partitionId == -1) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                return false;
            }

            FileLevelRestoreFileSystem fileLevelRestoreFileSystem = null;
            lock (this.partitions) {
                if (this.partitions.ContainsKey(partitionId)) {
                    fileLevelRestoreFileSystem = this.partitions[partitionId];
                }
            }

            if (fileLevelRestoreFileSystem == null) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                return false;
            }
            operation = new ListFilesOperation(logger, fileLevelRestoreFileSystem, fsPath);

            operation.Run();
            Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return true;
        }

        public bool ListDirectoriesAsync(string path) {
            // Same flow as ListFilesAsync with a ListDirectoriesOperation: false with the flag
            // cleared on any rejection, true with the flag still set once the operation has been
            // run.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            int partitionId;
            string fsPath;
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return false;
                }

                this.operationRunning = true;
            }
            SplitPath(path, out partitionId, out fsPath);

            if (partitionId == -1) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                return false;
            }

            FileLevelRestoreFileSystem fileLevelRestoreFileSystem = null;
            lock (this.partitions) {
                if (this.partitions.ContainsKey(partitionId)) {
                    fileLevelRestoreFileSystem = this.partitions[partitionId];
                }
            }

            if (fileLevelRestoreFileSystem == null) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                return false;
            }
            operation = new ListDirectoriesOperation(logger, fileLevelRestoreFileSystem, fsPath);

            operation.Run();
            Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return true;
        }

        /// <summary>
        ///     Lists all the directories in the selected partition and folder. If that folder does not exists and error is
        ///     returned
        /// </summary>
        /// <param name="path"> The partition an path, path syntax: 2\\Users\\Public for example. It has to start with the partition id to make sure no relative path is being queried </param>
        public string[] ListDirectories(string path) {
            // Mirrors ListFiles: null for a busy instance, a bad prefix, an unopened partition or
            // a thrown exception, and otherwise the result of ListDirectories on that partition's
            // file system.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return null;
                }

                this.operationRunning = true;
            }

            try {
                SplitPath(path, out int partitionId, out string fsPath);

                if (partitionId == -1) {
                    return null;
                }

                FileLevelRestoreFileSystem fileLevelRestoreFileSystem = null;
                lock (this.partitions) {
                    if (this.partitions.ContainsKey(partitionId)) {
                        fileLevelRestoreFileSystem = this.partitions[partitionId];
                    }
                }

                return fileLevelRestoreFileSystem == null ? null : fileLevelRestoreFileSystem.ListDirectories(fsPath);
            } catch (Exception e) {
                return null;
            } finally {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }
                Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }
        #endregion Files and directory checks

        #region Dispose
        public virtual void Dispose() {
            // Releases resources in layers from the top down: the current operation, the iSCSI
            // manager, the partition file systems, the DiscUtils virtual disk, the VHD and VHDX
            // image files and then the raw streams. Closing each layer before the one beneath it
            // means nothing is left reading from an already closed source.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);

            // Taken under operationLock, so an operation that EndOperation has already taken out
            // and set to null is not disposed a second time. The operation is not aborted first,
            // and the flag is not cleared here.
            lock (this.operationLock) {
                if (operation != null) {
                    operation.Dispose();
                }
            }

            if (this.mng != null) {
                this.mng.Dispose();
            }

            // Every open file system is disposed and the dictionary emptied, so no partition
            // counts as open afterwards.
            lock (this.partitions) {
                foreach (KeyValuePair<int, FileLevelRestoreFileSystem> keyPair in this.partitions) {
                    keyPair.Value.Dispose();
                }
                this.partitions.Clear();
            }

            if (this.virtualDisk != null) {
                virtualDisk.Dispose();
            }

            if (this.vhdImageFiles.Count > 0) {
                foreach (DiskImageFile t in this.vhdImageFiles) {
                    t.Dispose();
                }
            }

            if (this.vhdxImageFiles.Count > 0) {
                foreach (DiscUtils.Vhdx.DiskImageFile t in this.vhdxImageFiles) {
                    t.Dispose();
                }
            }

            if (this.streams.Any()) {
                foreach (Stream t in this.streams) {
                    t.Dispose();
                }
            }

            // The restore session is ended only after all disk layers are closed.
            if (flrSessionManager != null) {
                flrSessionManager.EndRestoreSession();
            }

            if (temporaryFolderProvider != null) {
                temporaryFolderProvider.Dispose();
            }

            Log("Leaving",
                System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        #endregion Dispose

        #region Extracting

        public bool ExtractFiles(string[] filenames, string destination) {
            // Every filename has to carry the same partition prefix, because one operation
            // extracts from one file system. The first valid prefix fixes partitionId; with a
            // first path prefixed 1 and a second prefixed 2, the second entry mismatches and the
            // call returns false.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return false;
                }

                this.operationRunning = true;
            }

            // Null arguments are rejected only after the flag was taken, so this path has to clear
            // it again.
            if (filenames == null || destination == null) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }

                return false;
            }

            string[] shortenedFilenames = new string[filenames.Length];
            int partitionId = -1;

            for (int i = 0; i < filenames.Length; i++) {
                int filePartitionId;
                string shortenedFilename;

                SplitPath(filenames[i], out filePartitionId, out shortenedFilename);

                if (filePartitionId == -1) {
                    lock (this.operationLock) {
                        this.operationRunning = false;
                    }
                    return false;
                }

                if (partitionId == -1) {
                    partitionId = filePartitionId;
                }

                if (filePartitionId != partitionId) {
                    lock (this.operationLock) {
                        this.operationRunning = false;
                    }

                    return false;
                }

                shortenedFilenames[i] = shortenedFilename;
            }

            // Reached only with an empty filenames array, where the loop never sets partitionId.
            if (partitionId == -1) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }

                return false;
            }

            FileLevelRestoreFileSystem fileLevelRestoreFileSystem = null;
            lock (this.partitions) {
                if (this.partitions.ContainsKey(partitionId)) {
                    fileLevelRestoreFileSystem = this.partitions[partitionId];
                }
            }

            if (fileLevelRestoreFileSystem == null) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }

                return false;
            }

            // The shortened paths, each starting with the backslash that SplitPath leaves, keep
            // the order of filenames. The flag stays set until EndOperation.
            operation = new ExtractFilesOperation(logger, fileLevelRestoreFileSystem, shortenedFilenames, destination);
            operation.Run();
            Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return true;
        }

        public FileLevelRestoreResult GetResults() {
            // Returns null when no call holds the flag or the operation field is empty, as during
            // a synchronous call or while a file stream is open. The operation is read under the
            // lock, but Progress is called outside it, so a slow progress query does not block
            // other callers.
            Operation result;
            lock (this.operationLock) {
                if (!this.operationRunning) {
                    return null;
                }
                result = operation;
            }
            return result == null ? null : result.Progress();
        }
        public void EndOperation() {
            // Does nothing when the flag is clear. It also returns without clearing the flag when
            // the flag is set but no operation object exists, as while GetFileStream holds it.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            Operation result;
            lock (this.operationLock) {
                if (!this.operationRunning) {
                    return;
                }
                result = operation;
                if (result == null) {
                    return;
                }
                // Setting the field to null inside the lock gives the operation to this call
                // alone, so Dispose, Skip and GetResults no longer reach it while it is aborted
                // and disposed outside the lock.
                operation = null;
            }
            // An unfinished operation is aborted before it is disposed. The flag is cleared only
            // after disposal, so no new operation can start while this one is still shutting down.
            if (!result.IsComplete) {
                result.Abort();
            }
            result.Dispose();
            lock (this.operationLock) {
                this.operationRunning = false;
            }
            Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public bool ExtractDirectory(string path, string destinationPath) {
            // Returns true with the flag still set once the ExtractDirectoryOperation has been
            // run. A bad prefix or an unopened partition falls through to the shared path below,
            // which clears the flag and returns false; destinationPath is not checked for null
            // here.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            int partitionId;
            string shortenedPath;
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return false;
                }

                this.operationRunning = true;
            }
            SplitPath(path, out partitionId, out shortenedPath);

            if (partitionId != -1) {
                FileLevelRestoreFileSystem fileLevelRestoreFileSystem = null;
                lock (this.partitions) {
                    if (this.partitions.ContainsKey(partitionId)) {
                        fileLevelRestoreFileSystem = this.partitions[partitionId];
                    }
                }

                if (fileLevelRestoreFileSystem != null) {
                    operation = new ExtractDirectoryOperation(logger, fileLevelRestoreFileSystem, shortenedPath, destinationPath);
                    operation.Run();
                    Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    return true;
                }
            }

            lock (this.operationLock) {
                this.operationRunning = false;
            }
            return false;
        }

        public bool ExtractRuleset(SortedList<string, bool> ruleset, string dest, string domain, string username, string password) {
            // Unlike the other extract calls this one takes no path prefix. The operation receives
            // the whole partitions dictionary, the ruleset and the destination, rather than a
            // single file system.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            lock (this.operationLock) {
                if (operationRunning) {
                    return false;
                }

                operationRunning = true;
            }

            operation = new ExtractRulesetOperation(logger, partitions, ruleset, dest);
            // A UNC destination is registered with the backup location pool, using the given
            // credentials, before the operation runs. The credential and location ids are fresh
            // GUIDs on every call. A null dest throws here, and the flag is then cleared.
            try {
                if (dest.StartsWith(@"\\")) {
                    IBackupLocationPoolManager poolManager = providerFactory.BackupLocationPoolManager;
                    NetworkBackupLocation backup = new NetworkBackupLocation();
                    backup.ID = Guid.NewGuid().ToString();
                    backup.Credential = new NetworkCredential(Guid.NewGuid().ToString(), username, password, domain);
                    backup.UncPath = dest;
                    poolManager.PrepareBackupLocation(backup);
                }
            } catch {
                lock (this.operationLock) {
                    operation = null;
                    operationRunning = false;
                }
                // The exception is rethrown to the caller, whereas the other calls report failure
                // only through their return value.
                throw;
            }
            // Reached for local destinations, and for UNC ones once prepared. The flag stays set
            // until EndOperation.
            operation.Run();
            Log("Leaving", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return true;
        }
        #endregion Extracting

        #region fileStream

        public Stream GetFileStream(string path) {
            // On success the stream is kept in fileStream and the flag stays set, so no other call
            // can run until DisposeFileStream closes the stream. Each null return clears the flag
            // itself.
            lock (this.operationLock) {
                if (this.operationRunning) {
                    return null;
                }

                this.operationRunning = true;
            }

            try {
                SplitPath(path, out int partitionId, out string fsPath);

                if (partitionId == -1) {
                    lock (this.operationLock) {
                        this.operationRunning = false;
                    }
                    return null;
                }

                FileLevelRestoreFileSystem restoreFileSystemPartition = null;
                lock (this.partitions) {
                    if (this.partitions.ContainsKey(partitionId)) {
                        restoreFileSystemPartition = this.partitions[partitionId];
                    }
                }

                if (restoreFileSystemPartition != null) {
                    return this.fileStream = restoreFileSystemPartition.GetStream(fsPath);
                }

                lock (this.operationLock) {
                    this.operationRunning = false;
                }

                return null;
            } catch (Exception e) {
                lock (this.operationLock) {
                    this.operationRunning = false;
                }

                return null;
            }
        }

        public bool DisposeFileStream() {
            // With no stream held it returns true without touching the flag. Otherwise it disposes
            // the stream and clears the flag, whichever call set it.
            if (fileStream == null) {
                return true;
            }

            fileStream.Dispose();
            fileStream = null;

            lock (this.operationLock) {
                this.operationRunning = false;
            }

            return true;
        }
        #endregion fileStream
        
        public bool Skip() {
            // Forwards SkipThis to the running operation under the lock and returns true. It
            // returns false when nothing is running, or when the flag is held without an operation
            // object.
            Log("Entered", System.Reflection.MethodInfo.GetCurrentMethod().Name);

            lock (this.operationLock) {
                if (this.operationRunning && operation != null) {
                    operation.SkipThis();
                    Log("Leaving with true",
                                System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    return true;
                }

                Log("Leaving with false", System.Reflection.MethodInfo.GetCurrentMethod().Name);
                return false;
            }
        }

        /// <summary>
        /// The whole virtual disk content, partition tables included; Mount serves this stream over
        /// iSCSI.
        /// </summary>
        public Stream RawStream => this.virtualDisk.Content;

        #region ProtectedNonLocking
        /// <summary>
        /// Guards operationRunning and operation. The partitions dictionary has its own lock; in
        /// this class the two are taken separately and never nested.
        /// </summary>
        protected readonly object operationLock = new object();
        /// <summary>
        /// Set by Mount and checked there to refuse a second mount; Dispose releases mng.
        /// </summary>
        ISCSIManager mng;
        ISCSIDiskConnection disk;

        /// <summary>
        /// Not assigned in this class. OpenPartition, the Partitions property, RawStream and
        /// Dispose all read it.
        /// </summary>
        protected DiscUtils.VirtualDisk virtualDisk;
        protected ILogProvider logger;
        protected string identifier;
        /// <summary>
        /// Lists of opened resources that nothing in this class fills. Dispose disposes every
        /// entry, after the virtual disk.
        /// </summary>
        protected readonly List<Stream> streams = new List<Stream>();
        protected readonly List<DiskImageFile> vhdImageFiles = new List<DiskImageFile>();
        protected readonly List<DiscUtils.Vhdx.DiskImageFile> vhdxImageFiles = new List<DiscUtils.Vhdx.DiskImageFile>();
        /// <summary>
        /// Open file systems keyed by zero-based partition number, filled by OpenPartition and
        /// emptied by ClosePartition and Dispose. Accessed through lock(partitions).
        /// </summary>
        protected readonly Dictionary<int, FileLevelRestoreFileSystem> partitions = new Dictionary<int, FileLevelRestoreFileSystem>();
        protected IFileLevelRestoreSessionManager flrSessionManager;
        protected IDisposableTemporaryFolderProvider temporaryFolderProvider;
        /// <summary>
        /// True while one call owns the instance; read and written only under operationLock.
        /// </summary>
        protected bool operationRunning;
        /// <summary>
        /// The current asynchronous operation, read by GetResults and Skip and taken out by
        /// EndOperation.
        /// </summary>
        protected Operation operation;
        /// <summary>
        /// The stream handed out by GetFileStream, kept so that DisposeFileStream can close it and
        /// free the flag.
        /// </summary>
        protected Stream fileStream;
        protected IProviderFactory providerFactory;

        #endregion ProtectedNonLocking

        /// <summary>
        /// Writes to Tracer as Info, or as Warn with the exception when one is given. The text is
        /// echoed to the console only in an interactive session, and the exception itself is not
        /// printed there.
        /// </summary>
        protected void Log(string text, string methodName, Exception ex = null) {
            if (ex == null) {
                Tracer.Info(text, methodName);
            } else {
                Tracer.Warn(text, ex, methodName);
            }

            if (Environment.UserInteractive) {
                Console.WriteLine(text);
            }
        }
    }
}
