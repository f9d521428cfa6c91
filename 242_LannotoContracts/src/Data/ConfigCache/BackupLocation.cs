/*
 * Describes one backup location in the config cache and links it to its pool through
 * BackupLocationPoolFk, ordered by Priority. Its fields cover a local volume (serial number,
 * device ID, filesystem, directory, size), a network path (UNC path, shared path, credential) and
 * a remote server (address, control, data and replication ports, seeding threshold). It also holds
 * immutability settings. The class is marked both Serializable and DataContract, so serializers
 * that rely on either attribute can handle it.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [Serializable]
    [DataContract]
    public class BackupLocation
    {
        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string BackupLocationPoolFk { get; set; }

        [DataMember]
        public int Priority { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public LocationType LocationType { get; set; }

        [DataMember]
        public string VolumeSerialNumber { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Filesystem { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public string LastUsedDeviceId { get; set; }

        [DataMember]
        public string UncPath { get; set; }

        [DataMember]
        public string DefaultRepositoryDisplayName { get; set; }

        [DataMember]
        public string DefaultMultipleRepositoryDisplayNames { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }
        
        /// <summary>
        /// Null means no separate replication port is stored. ControlPort and DataPort, by
        /// contrast, always hold an int and are zero when unset.
        /// </summary>
        [DataMember]
        public int? ReplicationDataPort { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public int DataPort { get; set; }

        [DataMember]
        public int SeedingThreshold { get; set; }

        /// <summary>
        /// Held as a raw int rather than an enum, so the numeric value passes through unchanged.
        /// </summary>
        [DataMember]
        public int ServerType { get; set; }
        
        [DataMember]
        public Credential Credential { get; set; }

        [DataMember]
        public string SharedAsPath { get; set; }
        
        [DataMember]
        public string ConnectedToHostFk { get; set; }

        [DataMember]
        public bool IsImmutable { get; set; }

        /// <summary>
        /// A nullable day count paired with IsImmutable, where null means no value is set.
        /// </summary>
        [DataMember]
        public int? ImmutableRetentionDays { get; set; }
    }
}
