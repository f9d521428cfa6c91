using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Extends BackupParameters, not the base, so it also carries every VM backup field.
    /// </summary>
    [DataContract]
    public class AOSConfigBackupParameters : BackupParameters
    {
        #region Properties
        /// <summary>
        /// Used for backup to drive rotation launch jobs
        /// </summary>
        [DataMember]
        public BackupLocation AOSConfigBackupLocation { get; set; }
        /// <summary>
        /// Marks AOSConfigBackupLocation as a drive rotation target.
        /// </summary>
        [DataMember]
        public bool AOSConfigBackupLocationIsDriveRotation { get; set; }

        /// <summary>
        /// Used for a launch job for a file operation
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Checksum of FileName, for file operation launch jobs.
        /// </summary>
        [DataMember]
        public byte[] FileChecksum { get; set; }

        [DataMember]
        public string RootFolderName { get; set; }
        #endregion
    }
}
