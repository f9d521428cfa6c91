/*
 * Outcome of a retention pass, holding the maintained files and the maintained backup history
 * entries, both set once by the constructor.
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
        /// Keeps the given sequences by reference without enumerating them, so a lazy query passed
        /// in runs again each time a consumer enumerates it.
        /// </summary>
        public RetentionResults(IEnumerable<PostRetentionBackupFile> maintainedFiles, IEnumerable<BackupHistory> maintainedBackupHistoryEntries)
        {
            MaintainedFiles = maintainedFiles;
            MaintainedBackupHistoryEntries = maintainedBackupHistoryEntries;
        }
    }
}
