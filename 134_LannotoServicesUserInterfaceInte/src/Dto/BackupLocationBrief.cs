/*
 * Serializable description of one backup location: its identity and pool membership, and the disk,
 * share or server it points at. It also holds credentials, the results of the connection, validity
 * and free-space checks, space figures, scan and verification state, and immutability settings. It
 * has no logic, and every property is an auto get/set. It nests other records for the host, the
 * sharing options and the verification status, and for WAN locations it holds further instances of
 * itself.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Hardware;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class BackupLocationBrief
    {

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        [DataMember]
        public int Priority { get; set; }

        [DataMember]
        public int LocationType { get; set; }

        [DataMember]
        public string VolumeSerialNumber { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FileSystem { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public string TransientOriginalDirectoryForRestore { get; set; }

        /// <summary>
        /// Size, TotalSpace, FreeSpace and UsedSpace are long, so they can hold values above int's
        /// limit of 2,147,483,647, unlike the int ComputedFreeSpace and ComputedUsedSpace fields
        /// further down.
        /// </summary>
        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public string LastUsedDeviceId { get; set; }

        [DataMember]
        public HostBrief ConnectedToHost { get; set; }

        [DataMember]
        public string UncPath { get; set; }

        [DataMember]
        public string DefaultRepositoryDisplayName { get; set; }

        /// <summary>
        /// The serializer sends whatever list is set, whether null, empty or filled.
        /// </summary>
        [DataMember]
        public List<string> DefaultMultipleRepositoryDisplayNames { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public int DataPort { get; set; }

        /// <summary>
        /// Nullable, unlike ControlPort and DataPort, so an unset replication port travels as null
        /// instead of 0.
        /// </summary>
        [DataMember]
        public int? ReplicationDataPort { get; set; }

        [DataMember]
        public int SeedingThreshold { get; set; }

        [DataMember]
        public int ServerType { get; set; }

        [DataMember]
        public string CredentialId { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public SharingOptionsBrief SharingOptions { get; set; }

        /// <summary>
        /// Connecting and the three success flags are separate bools, each success flag paired with
        /// a reason string, and nothing here keeps them consistent with one another.
        /// </summary>
        [DataMember]
        public bool Connecting { get; set; }

        [DataMember]
        public bool ConnectionSuccess { get; set; }

        [DataMember]
        public string ConnectionFailedReason { get; set; }

        [DataMember]
        public bool ValiditySuccess { get; set; }

        [DataMember]
        public string ValidityFailedReason { get; set; }

        [DataMember]
        public bool FreeSpaceCheckSuccess { get; set; }

        [DataMember]
        public string FreeSpaceCheckFailedReason { get; set; }

        [DataMember]
        public long TotalSpace { get; set; }

        [DataMember]
        public long FreeSpace { get; set; }

        [DataMember]
        public string FreeSpaceLabel { get; set; }

        [DataMember]
        public long UsedSpace { get; set; }

        [DataMember]
        public int ComputedFreeSpace { get; set; }

        [DataMember]
        public int ComputedUsedSpace { get; set; }

        [DataMember]
        public bool Assignable { get; set; }

        [DataMember]
        public bool CanShare { get; set; }

        [DataMember]
        public DriveType DriveTypeId { get; set; }

        [DataMember]
        public bool IsRotationDummy { get; set; }

        //WAN mapped drive
        public BackupLocationBrief WanLocationLocalDriveDetails { get; set; }

        /// <summary>
        /// This property and WanLocationLocalDriveDetails above have no DataMember attribute, so
        /// DataContractSerializer leaves both out of the message. They hold nested records of this
        /// same type and are filled only on the side that sets them.
        /// </summary>
        public List<BackupLocationBrief> WanLocationMultipleLocalDriveDetails { get; set; }


        /// <summary>
        /// Nullable, so unlike the pool's plain bool flags these can be left unknown as null.
        /// </summary>
        [DataMember]
        public bool? IsPrimary { get; set; }

        [DataMember]
        public bool? IsDefault { get; set; }

        [DataMember]
        public List<string> RotationSummary { get; set; }

        [DataMember]
        public bool IsScanning { get; set; }

        [DataMember]
        public string RealmFolderPath { get; set; }

        [DataMember]
        public BackupLocationVerificationStatusBrief BackupLocationVerificationStatus { get; set; }

        [DataMember]
        public bool TargetedScanInProgress { get; set; }

        [DataMember]
        public bool FullScanInProgress { get; set; }

        [DataMember]
        public int CloudType { get; set; }

        [DataMember]
        public bool IsImmutable { get; set; }

        [DataMember]
        public int? ImmutableRetentionDays { get; set; }

        /// <summary>
        /// Nullable like ImmutableRetentionDays, so both can be sent as null, while IsImmutable
        /// itself is a plain bool that is always present.
        /// </summary>
        [DataMember]
        public ImmutableState? ImmutableState { get; set; }
    }
}
