/*
 * Base input for restore jobs, extended by disk, instant boot and offsite restore parameters. It
 * names the source location and version, the target host, datastore and paths, VM naming,
 * decryption key handling and several switches. No constructor sets values, so strings and
 * references start null and flags false.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class RestoreParameters : BaseOperationParameters
    {
        [DataMember]
        public BackupLocation RestoreFromLocation { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime VersionTime { get; set; }

        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string OldRestoreVmName { get; set; }

        [DataMember]
        public string NewRestoreVmName { get; set; }

        [DataMember]
        public string DecryptionKey { get; set; }

        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }

        [DataMember]
        public bool Overwrite { get; set; }

        [DataMember]
        public bool DisableNicCard { get; set; }

        [DataMember]
        public Host RestoreToHost { get; set; }

        [DataMember]
        public string DataStoreName { get; set; }
        
        [DataMember]
        public string MainRestorePath { get; set; }

        [DataMember]
        public string VhdRestorePath { get; set; }

        [DataMember]
        public bool SandboxRestore { get; set; }

        [DataMember]
        public bool RestoreWithChecksumVerifications { get; set; }

        [DataMember]
        public bool FreeSpaceOverride { get; set; }
    }
}
