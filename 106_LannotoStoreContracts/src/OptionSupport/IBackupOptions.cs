/*
 * Tunable options for backup sessions: sanity check mode, in-memory block bounds, checkpoint
 * triggers by size and interval, realm size and entity limits, and several timeouts.
 */
using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IBackupOptions : IOptions
    {
        SanityCheckMode SanityCheckMode { get; }
        bool MergeInterimsSuppressCheckValidBoundaries { get; }
        int InMemoryBlockUpperbound { get; }
        int InMemoryBlockLowerbound { get; }
        int ShrinkLumpSize { get; }
        UInt64 CheckpointSizeInBytes { get; }
        TimeSpan CheckpointInterval { get; }
        TimeSpan RebuildTimeout { get; }
        long RealmSizeLimit { get; }
        int MaxEntitiesPerFolderRealm { get; }
        int MaxEntitiesPerCloudRealm { get; }
        TimeSpan WaitForConfigTransferTimeout { get; }
        TimeSpan DbQueryTimeout { get; }
        TimeSpan DbCloseTimeout { get; }
        /// <summary>
        /// The two file lock timeouts are the only settable members here; the rest are read-only.
        /// </summary>
        TimeSpan FileLockLongTimeout { get; set; }
        TimeSpan FileLockShortTimeout { get; set; }
    }
}
