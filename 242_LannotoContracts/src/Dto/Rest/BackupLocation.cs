/*
 * Serializable description of one backup destination. Every property is a data member. One record
 * covers several kinds of location at once: path and file-system fields, an offsite server address
 * with ports, an S3 bucket and region, and a cloud type with a container name. Fields that a given
 * kind does not use keep their defaults. The class has no constructor logic, so strings start null
 * and numbers start at zero.
 */
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class BackupLocation
    {
        #region Members

        [DataMember]
        public string BackupLocationId { get; set; }
        [DataMember]
        public string LocationPath { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public string LocationType { get; set; }
        [DataMember]
        public string FileSystem { get; set; }
        [DataMember]
        public string VolumeSerialNumber { get; set; }
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public string ConnectedToHostName { get; set; }
        /// <summary>
        /// Control and data ports are held separately, and each is zero until it is set.
        /// </summary>
        [DataMember]
        public string LannotoOffsiteServerAddress { get; set; }
        [DataMember]
        public int LannotoOffsiteServerControlPort { get; set; }
        [DataMember]
        public int LannotoOffsiteServerDataPort { get; set; }
        [DataMember]
        public bool IsOffsiteBackupLocation { get; set; }
        [DataMember]
        public string S3BucketName { get; set; }
        [DataMember]
        public string S3Region { get; set; }
        [DataMember]
        public S3BackupLocationType S3BackupLocationType { get; set; }
        [DataMember]
        public CloudBackupLocation.CloudBackupLocationType CloudType { get; set; }
        [DataMember]
        public string ContainerName { get; set; }

        #endregion

        #region Constructor(s)
        #endregion
    }
}
