/*
 * Pairs a pre-retention entry with the RetentionMaintained outcome recorded for it. Both values
 * are set once in the constructor, and the private setters still let the data contract serializer
 * fill them when reading a message.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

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

        public PostRetentionBackupFile(PreRetentionBackupFile backupFile, RetentionMaintained retentionDeleted)
        {
            BackupFile = backupFile;
            RetentionDeleted = retentionDeleted;
        }
    }
}
