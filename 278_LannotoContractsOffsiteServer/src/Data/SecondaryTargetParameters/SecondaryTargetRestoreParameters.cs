/*
 * Data contract for restore job parameters: the backup point to restore, the name and destination
 * host of the restored VM, a sandbox flag and the realm folder path.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters
{
    [DataContract]
    public class SecondaryTargetRestoreParameters : BaseSecondaryTargetParameters
    {
        [DataMember]
        public DateTime RestoreTimestamp { get; set; }

        [DataMember]
        public String RestoredVmName { get; set; }

        [DataMember]
        public String RestoreToHostName { get; set; }

        [DataMember]
        public String RestoreToHostLabel { get; set; }

        [DataMember]
        public bool SandboxRestore { get; set; }

        [DataMember]
        public string RealmFolderPath { get; set; }
    }
}
