/*
 * Links a BackupFile to the RetentionOperation chosen for it before retention runs;
 * PostRetentionBackupFile wraps one of these together with its result.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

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
        /// Neither argument is checked for null; both are stored exactly as passed.
        /// </summary>
        public PreRetentionBackupFile(BackupFile backupFile, RetentionOperation operation)
        {
            File = backupFile;
            Operation = operation;
        }
    }
}
