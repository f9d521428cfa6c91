using System.Collections.Generic;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.CBT
{
    /// <summary>
    /// The values other than Initializing and Available are reported through
    /// IsCbtAvailableForDrive's reason when tracked changes cannot be used for a drive.
    /// </summary>
    public enum CbtState
    {
        /// <summary>
        /// Initializing is the first value and therefore the default of an unset CbtState.
        /// </summary>
        Initializing,
        Available,
        /// <summary>
        /// VhdShrink, Migrated and SystemTimeChange are separate values so a caller can tell which
        /// event made the tracked data unusable.
        /// </summary>
        VhdShrink,
        Migrated,
        Error,
        /// <summary>
        /// A change of system time is listed alongside driver errors as a cause of unavailable
        /// tracking.
        /// </summary>
        SystemTimeChange,
        CbtDriverError
    }

    /// <summary>
    /// Change set ids are opaque strings issued by StartSnapshot and StopSnapshot, and every range
    /// query takes a from id and a to id, each with its own inclusive flag.
    /// </summary>
    public interface ICbtChangeSetProvider
    {

        /// <summary>
        /// Gets the change set between the two points in time (returning yield pair)
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="fromChangeSetId">From change set id.</param>
        /// <param name="inclusiveFrom">if set to <c>true</c> [inclusive from].</param>
        /// <param name="toChangeSetId">To change set id.</param>
        /// <param name="inclusiveTo">if set to <c>true</c> [inclusive to].</param>
        IEnumerable<KeyValuePair<long,long>> GetChangeSetForDrive_YieldPair(
            string vmId,
            string drivePath,
            string fromChangeSetId,
            bool inclusiveFrom,
            string toChangeSetId,
            bool inclusiveTo);


        /// <summary>
        /// Gets the change set between the two points in time (but unspecified time if inclusive is false).
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="fromChangeSetId">From change set id.</param>
        /// <param name="inclusiveFrom">if set to <c>true</c> [inclusive from].</param>
        /// <param name="toChangeSetId">To change set id.</param>
        /// <param name="inclusiveTo">if set to <c>true</c> [inclusive to].</param>
        IEnumerable<KeyValuePair<long, long>> GetChangeSetForDrive(string vmId, string drivePath, string fromChangeSetId,
            bool inclusiveFrom, string toChangeSetId, bool inclusiveTo);


        /// <summary>
        /// Deletes the change data up to the given change set id for the given drive.
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="toChangeSetId">To change set id.</param>
        /// <param name="inclusiveTo">if set to <c>true</c> [inclusive to].</param>
        bool DeleteOldChangeSets(string vmId, string drivePath, string toChangeSetId, bool inclusiveTo);

        /// <summary>
        /// Starts the snapshot.
        /// </summary>
        /// <param name="vmDiskPaths">The vm disk paths. Disks in format vmId, diskPath</param>
        /// <param name="snapshotId">The snapshot id.</param>
        /// <param name="openedChangeSets">Dictionary containing disk paths and their opened changeset ids and relative file paths</param>
        /// <returns>Returns true if the snapshot is opened</returns>
        bool StartSnapshot(Dictionary<string, List<string>> vmDiskPaths, out string snapshotId,
            out Dictionary<string, KeyValuePair<string, string>> openedChangeSets);


        /// <summary>
        /// Stops the given snapshot
        /// </summary>
        /// <param name="snapshotId">The snapshot id.</param>
        /// <param name="closedChangeSets">Dictionary containing disk paths and their closed changeset ids and relative file paths</param>
        bool StopSnapshot(string snapshotId, out Dictionary<string, KeyValuePair<string, string>> closedChangeSets);

        /// <summary>
        /// Gets the changed blocks with offsets for the given change set id. Note that the changed block with offset can
        /// become VERY large. avoid using this method for big usedBlocksIndicators.
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="changeSetId">The change set id.</param>
        /// <param name="blockSizeInBytes">Block size inbytes.</param>
        /// <param name="changedBlocks">The changed blocks.</param>        
        void GetChangedBlocks(string vmId, string drivePath, string changeSetId, int blockSizeInBytes, out List<long> changedBlocks);

        /// <summary>
        /// Saves the changed blocks to database directly. This is faster than GetChangedBlocksX since it will not
        /// keep anything in memory.
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="changeSetId">The change set id.</param>
        /// <param name="blockSizeInBytes">Block size inbytes.</param>
        /// <param name="databaseFullPath">The database full path.</param>
        /// <returns>number of changed blocks</returns>
        long SaveChangedBlocksToDatabase(string vmId, string drivePath,
            string changeSetId, int blockSizeInBytes, string databaseFullPath);

        /// <summary>
        /// Same inputs as SaveChangedBlocksToDatabase, but this member carries no documentation of
        /// its own, so any difference between the two rests on the implementation.
        /// </summary>
        long SaveChangedBlocksOffsetsToDatabase(string vmId, string drivePath,
            string changeSetId, int blockSizeInBytes, string databaseFullPath);

        /// <summary>
        /// Compares the with scanned changes.
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="previousChangeSetId">The previous (older) change set id.</param>
        /// <param name="changeSetId">The latest change set id.</param>
        /// <param name="stealthModeFileName">Signature of the stealth mode backup maker</param>
        /// <param name="tempFolder">The stealth mode temporary folder.</param>
        /// <param name="dtCount">Number of DT Changed blocks.</param>
        /// <param name="cbtCount">Number of CBT Changed blocks.</param>
        /// <param name="mismatchedOffsets">The mismatched offsets.</param>
        bool CompareWithScannedChanges(string vmId, string drivePath,
            string previousChangeSetId, string changeSetId, 
            string stealthModeFileName, string tempFolder,
            out long dtCount, out long cbtCount, 
            ref List<long> mismatchedOffsets);





        /// <summary>
        /// Determines whether [is CBT available for drive] [the specified drive path from revert path].
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="fromChangeSetId">From change set id.</param>
        /// <param name="toChangeSetId">To change set id.</param>
        /// <param name="reason">The reason.</param>
        bool IsCbtAvailableForDrive(string vmId, string drivePath, string fromChangeSetId, string toChangeSetId, out CbtState reason);
        
        /// <summary>
        /// Starts the snapshot for the given jobGroup's CBT enabled drives only (retuns the snapshotId)
        /// This method calls "StartSnapshot" internally so it doesn't need any logic to determine cbt
        /// capabilities of the vms.
        /// and it will update JG's ChangeSet status.
        /// </summary>
        /// <param name="jobGroup">The job group.</param>
        /// <param name="cbtDrives">The CBT drives.</param>
        /// <param name="logger">The log provider.</param>
        /// <param name="snapShotId">The snap shot id.</param>
        void StartSnapshotWork(JobGroup jobGroup, Dictionary<string, List<string>> cbtDrives, ILogProvider logger, out string snapShotId);

        /// <summary>
        /// Stops the snapshot work.
        /// </summary>
        /// <param name="snapShotId">The snapShotId.</param>
        /// <param name="logger">The logger.</param>
        void StopSnapshotWork(string snapShotId, ILogProvider logger);

        /// <summary>
        /// Takes the job, backup file and data transfer provider together with a destination
        /// folder; the contract itself states nothing about what is written or returned.
        /// </summary>
        void CbtDtCompare(Job Job, BackupFile backupFile, IDataTransferProvider dtProvider, string destinationFolder);
    }
}
