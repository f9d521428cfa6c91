/*
 * Describes one backup location for transfer. It holds identity and priority, location type,
 * volume details for local storage, share credentials and server ports for shared storage, cloud
 * and S3 types, and immutability settings. The constructor fills in default port numbers, and
 * ControlPort and DataPort are computed from the V6 ports. CipherText is a second name for
 * Password.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.BackupLocation
{
    [Serializable]
    [DataContract]
    public class BackupLocationBrief : IEncryption
    {
        /// <summary>
        /// Sets default port numbers, so a newly constructed instance has ports without the caller
        /// supplying them. Only the V6 pair is non-nullable; the V7, V9 and replication defaults
        /// fill nullable properties.
        /// </summary>
        public BackupLocationBrief()
        {
            ControlPortV9 = 36001;
            DataPortV9 = 36000;
            ControlPortV7 = 35116;
            DataPortV7 = 35117;
            ControlPortV6 = 35101;
            DataPortV6 = 35109;
            ReplicationDataPort = 35120;
        }

        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public BackupLocationType LocationType { get; set; }
        [DataMember]
        public string ContainerName { get; set; }
        [DataMember]
        public bool SecondaryLocation { get; set; }
        [DataMember]
        public bool IsImmutable { get; set; }
        /// <summary>
        /// ImmutableRetentionDays is nullable, so it can be absent.
        /// </summary>
        [DataMember]
        public int? ImmutableRetentionDays { get; set; }
        [DataMember]
        public string ConnectedToHostId { get; set; }
        [DataMember]
        public string ConnectedToHostLabel { get; set; }

        //Normal Storage
        [DataMember]
        public string Name { get; set; }        
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string VolumeName { get; set; }
        [DataMember]
        public string VolumeSerialNumber { get; set; }
        [DataMember]
        public string FileSystemType { get; set; }
        /// <summary>
        /// Size and FreeSpace are nullable, so an unknown capacity is sent as null rather than 0.
        /// </summary>
        [DataMember]
        public long? Size { get; set; }
        [DataMember]
        public long? FreeSpace { get; set; }
        [DataMember]
        public string LocationPath { get; set; }

        //Shared Storage
        [DataMember]
        public string SharedAsLocationPath { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string Domain { get; set; }
        [DataMember]
        public string ServerAddress { get; set; }
        [DataMember]
        public int FileTransferControlPort { get; set; }
        [DataMember]
        public int FileTransferDataPort { get; set; }
        [DataMember]
        public AosVersion? AosVersion { get; set; }
        [DataMember]
        public ServerBackupLocationType? ServerType { get; set; }

        [DataMember]
        public CloudBackupLocationType CloudType { get; set; }

        [DataMember]
        public S3BackupLocationType S3Type { get; set; }
        /// <summary>
        /// ControlPort is read-only and mirrors ControlPortV6, so with the constructor defaults it
        /// yields 35101. To change it, set ControlPortV6.
        /// </summary>
        [DataMember]
        public int ControlPort => ControlPortV6;


        /// <summary>
        /// DataPort likewise mirrors DataPortV6, giving 35109 by default.
        /// </summary>
        [DataMember]
        public int DataPort => DataPortV6;


        [DataMember]
        public int ControlPortV6 { get; set; }
        [DataMember]
        public int DataPortV6 { get; set; }
        [DataMember]
        public int? ControlPortV7 { get; set; }
        [DataMember]
        public int? DataPortV7 { get; set; }

        [DataMember]
        public int? ControlPortV9 { get; set; }


        [DataMember]
        public int? DataPortV9 { get; set; }

        [DataMember]
        public int? ReplicationDataPort { get; set; }

        //This is to flag an encrypted password
        public string CipherText
        {
            // CipherText has no DataMember attribute and stores nothing itself. Reading or writing
            // it reads or writes Password, so the value is serialized once, under Password.
            get => Password;
            set => Password = value;
        }

        [DataMember]
        public EncryptionMethod EncryptionUsed { get; set; }
    }
}
