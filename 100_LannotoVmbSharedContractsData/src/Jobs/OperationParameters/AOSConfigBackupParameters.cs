namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Parameters for backing up the AOS configuration as a file. FileChecksum is expected to match
    /// the serialized file named by FileName.
    /// </summary>
    [DataContract]
    public class AOSConfigBackupParameters : BackupParameters
    {
        /// <summary>
        /// Responsible for putting AOS Config backup or its pointers.
        /// </summary>
        [DataMember]
        public BackupLocation AOSConfigBackupLocation { get; set; }

        /// <summary>
        /// Name of the serialized AOS Config file.
        /// </summary>
        [DataMember]
        public String FileName { get; set; }

        /// <summary>
        /// Checksum for AOS Config serialized file to match the integrity.
        /// </summary>
        [DataMember]
        public Byte[] FileChecksum { get; set; }

        /// <summary>
        /// Specifying root folder: VmBackups, DonotDelete or DataIntegrity
        /// </summary>
        [DataMember]
        public string RootFolderName { get; set; }
    }
}
