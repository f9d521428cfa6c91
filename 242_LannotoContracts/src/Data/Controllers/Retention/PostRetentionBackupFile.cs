/*
 * Pairs a pre-retention backup file with the RetentionMaintained value recorded after retention.
 * Both are set once in the constructor, and the class is serialisable by data contract or by the
 * binary formatter.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers.Retention
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{BackupFile.ToString()} -> {RetentionDeleted}")]
    public class PostRetentionBackupFile
    {
        [DataMember]
        public PreRetentionBackupFile BackupFile { get; private set; }
        [DataMember]
        public RetentionMaintained RetentionDeleted { get; private set; }

        /// <summary>
        /// Both arguments are stored as given, with no null check.
        /// </summary>
        public PostRetentionBackupFile(PreRetentionBackupFile backupFile, RetentionMaintained retentionDeleted)
        {
            BackupFile = backupFile;
            RetentionDeleted = retentionDeleted;
        }
    }
}
