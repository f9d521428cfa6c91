/*
 * Describes a backup location in one flat contract that holds fields for several kinds of location
 * at once: local volume details, a UNC path with domain credentials, and a server address with
 * control and data ports. LocationType and ServerType are the members that tell which of these
 * apply, and the rest may be left at null or zero. The type is nested in AccountBrief,
 * AccountHostLinkBrief and DataVerificationReportBrief.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BackupLocationBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "locationType")]
        public Enums.LocationType LocationType { get; set; }

        [DataMember(Name = "volumeSerialNumber")]
        public string VolumeSerialNumber { get; set; }

        [DataMember(Name = "volumeName")]
        public string VolumeName { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "fileSystem")]
        public string FileSystem { get; set; }

        [DataMember(Name = "directory")]
        public string Directory { get; set; }

        /// <summary>
        /// Size and FreeSpace are longs, so values beyond int's range fit; no unit is fixed by this
        /// code.
        /// </summary>
        [DataMember(Name = "size")]
        public long Size { get; set; }

        [DataMember(Name = "lastUsedDeviceId")]
        public string LastUsedDeviceId { get; set; }

        [DataMember(Name = "uncPath")]
        public string UncPath { get; set; }

        [DataMember(Name = "serverAddress")]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Ports are plain ints with no range check here.
        /// </summary>
        [DataMember(Name = "controlPort")]
        public int ControlPort { get; set; }

        [DataMember(Name = "dataPort")]
        public int DataPort { get; set; }

        [DataMember(Name = "seedingThreshold")]
        public int SeedingThreshold { get; set; }

        [DataMember(Name = "serverType")]
        public Enums.ServerBackupLocationType ServerType { get; set; }

        [DataMember(Name = "credentialId")]
        public string CredentialId { get; set; }

        [DataMember(Name = "domain")]
        public string Domain { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "freeSpace")]
        public long FreeSpace { get; set; }

        [DataMember(Name = "locationPath")]
        public string LocationPath { get; set; }
    }
}
