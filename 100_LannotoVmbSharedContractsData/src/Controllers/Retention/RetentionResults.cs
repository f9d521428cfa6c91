/*
 * Result of a retention pass: the files with their outcomes, plus the backup history entries it
 * kept. The constructor stores both sequences as given, with no copy, so a lazy sequence is
 * enumerated again each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers.Retention
{
    [Serializable]
    [DataContract]
    public class RetentionResults
    {
        [DataMember]
        public IEnumerable<PostRetentionBackupFile> MaintainedFiles { get; private set; }
        [DataMember]
        public IEnumerable<BackupHistory> MaintainedBackupHistoryEntries { get; private set; }

        public RetentionResults(IEnumerable<PostRetentionBackupFile> maintainedFiles, IEnumerable<BackupHistory> maintainedBackupHistoryEntries)
        {
            MaintainedFiles = maintainedFiles;
            MaintainedBackupHistoryEntries = maintainedBackupHistoryEntries;
        }
    }
}
