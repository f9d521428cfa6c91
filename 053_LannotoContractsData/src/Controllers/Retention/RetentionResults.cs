/*
 * Holds the outcome of a retention pass: each file paired with its post-retention result, plus the
 * backup history entries that were maintained.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.Data.Controllers.Retention
{
    [Serializable]
    [DataContract]
    public class RetentionResults
    {
        [DataMember]
        public IEnumerable<PostRetentionBackupFile> MaintainedFiles { get; private set; }

        [DataMember]
        public IEnumerable<BackupHistory> MaintainedBackupHistoryEntries { get; private set; }

        /// <summary>
        /// Both sequences are stored as given, without copying, so a lazily evaluated IEnumerable
        /// is evaluated again each time it is read or serialized.
        /// </summary>
        public RetentionResults(IEnumerable<PostRetentionBackupFile> maintainedFiles, IEnumerable<BackupHistory> maintainedBackupHistoryEntries)
        {
            MaintainedFiles = maintainedFiles;
            MaintainedBackupHistoryEntries = maintainedBackupHistoryEntries;
        }
    }
}
