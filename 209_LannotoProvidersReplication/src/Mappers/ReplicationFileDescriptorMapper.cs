/*
 * Turns a store source descriptor into a ReplicationFileDescriptor. It fills in a whole-file
 * change range when none is recorded and translates the change-range type into FAT and NTFS
 * split-block flags.
 */
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;


namespace Lannoto.Providers.Replication.Mappers
{
    public static class ReplicationFileDescriptorMapper
    {
        public static ReplicationFileDescriptor ToReplicationFileDescriptor(this ExtendedStoreSourceDescriptor desc,
            string originalRootFilePath,
            bool replicationRecoveryNewFile,
            int blockSize,
            int sectorSize,
            Guid vhdDiskIdentifier)

        {
            var changeRange = desc.ChangeRanges;
            // A missing range list becomes a single entry keyed 0 with the full source size, e.g.
            // {0: 4096} for a 4096-byte source. A list that is present is passed on as the same
            // object, not copied.
            if (changeRange == null)
            {
                changeRange = new SortedList<long, long> {{0, desc.SourceSize}};
            }
            // Each split-block flag is set only for its matching FAT or NTFS change-range type.
            // The file counts as new when the descriptor is a first backup or the caller marks it
            // as a new recovery file.
            return new ReplicationFileDescriptor(
                originalRootFilePath,
                desc.OriginalPath,
                desc.SourceSize,
                blockSize,
                sectorSize,
                desc.ChangeRangeType == ChangeRangeTypes.FatSplittedFileBlock,
                desc.ChangeRangeType == ChangeRangeTypes.NtfsSplittedFileBlock,
                desc.FirstBackup || replicationRecoveryNewFile,
                changeRange,
                vhdDiskIdentifier
                );
        }

        /// <summary>
        /// Shorter overload: OriginalPath fills both path arguments, and no block size, sector size
        /// or VHD identifier is passed.
        /// </summary>
        public static ReplicationFileDescriptor ToReplicationFileDescriptor(this ExtendedStoreSourceDescriptor desc, bool replicationRecoveryNewFile)
        {
            var changeRange = desc.ChangeRanges;
            if (changeRange == null)
            {
                changeRange = new SortedList<long, long> { { 0, desc.SourceSize } };
            }
            return new ReplicationFileDescriptor(
                desc.OriginalPath,
                desc.OriginalPath,
                desc.SourceSize,
                desc.ChangeRangeType == ChangeRangeTypes.FatSplittedFileBlock,
                desc.ChangeRangeType == ChangeRangeTypes.NtfsSplittedFileBlock,
                desc.FirstBackup || replicationRecoveryNewFile,
                changeRange
            );
        }
    }
}
