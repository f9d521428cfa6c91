/*
 * Parameters for a restore or copy instruction. They cover the source location and version time,
 * the target name, host, child host, datastore and paths, the decryption key options and the
 * offsite copy settings.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    public class InstructionParametersBrief
    {
        [DataMember]
        public BackupLocationBrief RestoreFromLocation { get; set; }

        [DataMember]
        public string VersionTime { get; set; }

        [DataMember]
        public string RestoreVmName { get; set; }

        [DataMember]
        public string DecryptionKey { get; set; }

        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }

        [DataMember]
        public bool Overwrite { get; set; }

        [DataMember]
        public bool DisableNicCard { get; set; }

        /// <summary>
        /// Both RestoreToHost and RestoreToChildHost are HostBrief objects, so their address and
        /// credential reads depend on each one's own UseManagementServerConnection flag.
        /// </summary>
        [DataMember]
        public HostBrief RestoreToHost { get; set; }

        [DataMember]
        public HostBrief RestoreToChildHost { get; set; }

        [DataMember]
        public string DatastoreName { get; set; }

        [DataMember]
        public string MainRestorePath { get; set; }

        [DataMember]
        public string VhdRestorePath { get; set; }

        [DataMember]
        public OffsiteCopyParametersBrief OffsiteCopyParameters { get; set; }
    }
}
