/*
 * Pairs a backup file with the retention operation chosen for it. Both values are fixed by the
 * constructor, since their setters are private.
 */
using Lannoto.Contracts.Data.BackupData;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers.Retention
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{File} -> {Operation}")]
    public class PreRetentionBackupFile
    {
        [DataMember]
        public BackupFile File { get; private set; }
        [DataMember]
        public RetentionOperation Operation { get; private set; }

        /// <summary>
        /// Stores both arguments unchanged and accepts null for either.
        /// </summary>
        public PreRetentionBackupFile(BackupFile backupFile, RetentionOperation operation)
        {
            File = backupFile;
            Operation = operation;
        }
    }
}
