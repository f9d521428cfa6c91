namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Parameters for a configuration backup. For an optimization backup, FileName and FileChecksum
    /// are both required.
    /// </summary>
    [DataContract]
    public class ConfigBackupParameters : BaseOperationParameters
    {
        /// <summary>
        /// Responsible for putting CONFIG backup or its pointers.
        /// </summary>
        [DataMember]
        public BackupLocation ConfigBackupLocation { get; set; }

        /// <summary>
        /// Specifying the file name for specific config type.
        /// It is mandatory for optimization backup
        /// </summary>
        [DataMember]
        public String FileName { get; set; }

        /// <summary>
        /// Mandatory for optimization backup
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
