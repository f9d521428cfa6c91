using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Cdp;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Derives from the base directly, unlike the AOS variant, so it has no VM backup fields.
    /// </summary>
    [DataContract]
    public class ConfigBackupParameters : BaseOperationParameters
    {
        #region Properties
        /// <summary>
        /// Used for backup to drive rotation launch jobs
        /// </summary>
        [DataMember]
        public BackupLocation ConfigBackupLocation { get; set; }
        [DataMember]
        public bool ConfigBackupLocationIsDriveRotation { get; set; }

        /// <summary>
        /// Used for a launch job for a file operation
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public byte[] FileChecksum { get; set; }

        [DataMember]
        public string RootFolderName { get; set; }
        #endregion
    }
}
