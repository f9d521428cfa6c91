/*
 * Parameters for an instruction: the source location, backup version details, decryption options,
 * target host, datastore and paths, offsite copy settings, per-disk restore settings, and the
 * instant-boot session and mode.
 */
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    public class InstructionParametersBrief
    {
        [DataMember]
        public BackupLocationBrief RestoreFromLocation { get; set; }
        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }
        [DataMember]
        public string UtcTimeStamp { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        /// <summary>
        /// An integer code, while InstantBootInstructionParametersBrief holds the same setting as
        /// the BackupVersionFormat enum.
        /// </summary>
        [DataMember]
        public int BackupVersionFormat { get; set; }
        [DataMember]
        public string RestoreVmName { get; set; }
        [DataMember]
        public string DecryptionKey { get; set; }
        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }
        [DataMember]
        public bool DisableNicCard { get; set; }
        /// <summary>
        /// A full HostBrief, so that host's Username and Password data members are serialized along
        /// with these parameters.
        /// </summary>
        [DataMember]
        public HostBrief RestoreToHost { get; set; }
        [DataMember]
        public string DatastoreName { get; set; }
        [DataMember]
        public string MainRestorePath { get; set; }
        [DataMember]
        public string VhdRestorePath { get; set; }
        [DataMember]
        public OffsiteCopyParametersBrief OffsiteCopyParameters { get; set; }
        /// <summary>
        /// No constructor creates this list; it is null unless assigned or deserialized.
        /// </summary>
        [DataMember]
        public List<VirtualDiskRestoreParameterBrief> VirtualDiskRestoreParameters { get; set; }
        [DataMember]
        public string InstantBootSessionId { get; set; }
        [DataMember]
        public InstantBootType BootMode { get; set; }
        [DataMember]
        public bool MountDrives { get; set; }
    }
}
