/*
 * Pairs a file's pre-retention entry with the outcome retention recorded for it. The private
 * setters mean only the constructor or the deserializer set the two values. The debugger display
 * shows the file, then the outcome.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers.Retention
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{" + nameof(BackupFile) + ".ToString()} -> {" + nameof(RetentionDeleted) + "}")]
    public class PostRetentionBackupFile
    {
        [DataMember] public PreRetentionBackupFile BackupFile { get; private set; }
        [DataMember] public RetentionMaintained RetentionDeleted { get; private set; }

        public PostRetentionBackupFile(PreRetentionBackupFile backupFile, RetentionMaintained retentionDeleted)
        {
            BackupFile = backupFile;
            RetentionDeleted = retentionDeleted;
        }
    }
}
