/*
 * Settings for an instant boot: the restore source, backup version details, decryption options,
 * target host, datastore and paths, and the boot mode. It mirrors InstructionParametersBrief with
 * two differences. BackupVersionFormat is typed as an enum here. The target is named through the
 * small RestoreToHost class, which carries only an Id rather than a full HostBrief with
 * credentials.
 */
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    public class InstantBootInstructionParametersBrief
    {
        [DataMember]
        public BackupLocationBrief RestoreFromLocation { get; set; }
        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }
        /// <summary>
        /// Kept as a string; nothing here checks its format.
        /// </summary>
        [DataMember]
        public string UtcTimeStamp { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }
        [DataMember]
        public string RestoreVmName { get; set; }
        [DataMember]
        public string DecryptionKey { get; set; }
        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }
        [DataMember]
        public bool DisableNicCard { get; set; }
        [DataMember]
        public RestoreToHost RestoreToHost { get; set; }
        [DataMember]
        public string DatastoreName { get; set; }
        [DataMember]
        public string MainRestorePath { get; set; }
        [DataMember]
        public string VhdRestorePath { get; set; }
        [DataMember]
        public InstantBootType BootMode { get; set; }
    }

    /// <summary>
    /// Identifies the target host by Id alone.
    /// </summary>
    [DataContract]
    public class RestoreToHost
    {
        [DataMember]
        public string Id { get; set; }
        
        public RestoreToHost()
        {
        }
    }
}
