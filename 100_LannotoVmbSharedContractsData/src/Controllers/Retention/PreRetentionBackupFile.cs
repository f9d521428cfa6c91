/*
 * Pairs a backup file with the retention operation chosen for it. PostRetentionBackupFile wraps
 * one of these together with its result. The private setters leave the pair fixed after
 * construction.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers.Retention
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{" + nameof(File) + "} -> {" + nameof(Operation) + "}")]
    public class PreRetentionBackupFile
    {
        [DataMember]
        public BackupFile File { get; private set; }
        [DataMember]
        public RetentionOperation Operation { get; private set; }

        public PreRetentionBackupFile(BackupFile backupFile, RetentionOperation operation)
        {
            File = backupFile;
            Operation = operation;
        }
    }
}
