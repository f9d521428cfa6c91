/*
 * Backup session contract covering the session lifecycle (setup, finishing all files, ending with
 * a status), per-file start and end, per-block lookup, write, consolidation, blacklist checks and
 * healing, and version housekeeping such as deleting versions, reading mapping files and
 * untracking blocks from the dedup service. EndBackupSession takes the final
 * GroundLayerOperationStatus and returns a BackupOperationResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Operations;
using Lannoto.Store.Contracts.Operations.Backup;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// This interface is the basis for all backup logic.
    /// </summary>
    public interface IStoreBackupSession
    {
        void SetupBackupSession();
        BackupOperationSummary FinishAllFilesBackup();
        BackupOperationResult EndBackupSession(GroundLayerOperationStatus status);
        /// <summary>
        /// StartFileBackup returns a long; forceSourceFileId is null unless the caller passes one.
        /// </summary>
        long StartFileBackup(SourceDescriptor sourceDescriptor, long? forceSourceFileId = null);
        void EndFileBackup();

        void LookupBlock(BlockInfo block);
        /// <summary>
        /// The WriteBlockResult separates a block that was Written from one only Processed.
        /// </summary>
        WriteBlockResult WriteBlock(BlockInfo block);
        void ConsolidateBlock(BlockInfo block);

        void HandleCheckpoint();
        bool HealBlock(BlockInfo block);
        void ProcessBlockAgainstBlacklist(BlockInfo block, bool forceCheck = false);
        IEnumerable<BlockInfo> GetBlocksThatCanBeHealed(IEnumerable<SourceDescriptor> sourceDescriptors);
        void DeleteBackupVersions(IList<DateTime> keepVersionList);
        IMappingDatabase GetPreviousMappingFile();
        /// <summary>
        /// encryptionKey is optional and is null when omitted.
        /// </summary>
        void SaveVmConfigFileToBackupLocation(Stream fileStream, string cfgId, bool suppressCompression, EncryptionKey encryptionKey = null);
        void UntrackBackupVersionBlocksFromDedupService();
        Stream GetBackupVersionMappingFile();
        /// <summary>
        /// Takes the block with its payload and any blocks sharing its checksum, returning a
        /// BlockInfo.
        /// </summary>
        BlockInfo OnboardBlockWithPayload(BlockWithPayload blockWithPayload, IEnumerable<BlockInfo> sameChecksumBlocks);

        /// <summary>
        /// This is used for logging purposes.
        /// </summary>
        void SetStage(BackupStages stage);
        void SecondaryTransferredMappingBlock();
    }
}
