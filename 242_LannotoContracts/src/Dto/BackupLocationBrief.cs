/*
 * Describes one backup location for data-contract transport: its pool, device and volume identity,
 * server connection settings, credentials, space figures, connection and validity check results,
 * scan state and immutability settings. Two port properties serialize as plain ints but fall back
 * to fixed defaults through private nullable backing properties when never set. The constructor
 * fills every reference member it touches with empty objects and sets the connection flags to a
 * pending state. The data-contract serializer does not run constructors, so deserialized instances
 * skip those initial values. Members lacking a data-member attribute exist only in memory.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Hardware;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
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
        public string FileSystem { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public string TransientOriginalDirectoryForRestore { get; set; }

        /// <summary>
        /// Sizes here are long values, while ComputedFreeSpace and ComputedUsedSpace below are
        /// ints.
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

        [DataMember]
        public List<string> DefaultMultipleRepositoryDisplayNames { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Returns the stored value or 36001 when none was set. A fresh instance reads 36001, and
        /// after setting 5000 it reads 5000. A payload that omits this member never calls the
        /// setter, so the default still applies.
        /// </summary>
        [DataMember]
        public int ControlPort
        {
            get
            {
                return this.ControlPortV9 ?? 36001;
            }

            set
            {
                this.ControlPortV9 = value;
            }
        }

        /// <summary>
        /// Works like ControlPort with a fallback of 36000. Once any value is set, including 0, the
        /// fallback no longer applies.
        /// </summary>
        [DataMember]
        public int DataPort
        {
            get
            {
                return this.DataPortV9 ?? 36000;
            }

            set
            {
                this.DataPortV9 = value;
            }
        }

        /// <summary>
        /// The nullable backing values let the getters tell "never set" apart from a real number.
        /// They are ignored during serialization, so only the int wrappers appear in the contract.
        /// </summary>
        [IgnoreDataMember]
        private int? ControlPortV9 { get; set; }

        [IgnoreDataMember]
        private int? DataPortV9 { get; set; }


        /// <summary>
        /// Unlike the control and data ports, this one has no fallback; null is passed through as
        /// it is.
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

        /// <summary>
        /// The password is a plain string member, so it is serialized like any other field.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public SharingOptionsBrief SharingOptions { get; set; }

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

        /// <summary>
        /// These computed values are ints, separate from the long byte counts above. This type does
        /// not derive them.
        /// </summary>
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

        /// <summary>
        /// These are nullable, so unlike the pool brief's bools they can mean "not stated".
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

        /// <summary>
        /// These two lack the data-member attribute, so the data-contract serializer leaves them
        /// out, and they carry nested details only in process.
        /// </summary>
        public BackupLocationBrief WanLocationLocalDriveDetails { get; set; }

        public List<BackupLocationBrief> WanLocationMultipleLocalDriveDetails { get; set; }

        [DataMember]
        public int CloudType { get; set; }

        [DataMember]
        public bool IsImmutable { get; set; }

        [DataMember]
        public int? ImmutableRetentionDays { get; set; }

        [DataMember]
        public string RetentionPolicyId { get; set; }

        [DataMember]
        public Lannoto.Contracts.Data.Config.ImmutableState? ImmutableState { get; set; }

        [DataMember]
        public bool CanDoPartialValidation { get; set; }

        /// <summary>
        /// Created with new, an instance is not yet connected and has not passed validation, with
        /// Connecting true and both success flags false. Its host, sharing options and lists are
        /// empty objects, so callers can read or add without null checks.
        /// </summary>
        public BackupLocationBrief()
        {
            this.ConnectedToHost = new HostBrief();
            this.SharingOptions = new SharingOptionsBrief();
            this.Connecting = true;
            this.ConnectionSuccess = false;
            this.ValiditySuccess = false;
            this.DefaultMultipleRepositoryDisplayNames = new List<string>();
            this.WanLocationMultipleLocalDriveDetails = new List<BackupLocationBrief>();
            // Assigns a fresh SharingOptionsBrief a second time, replacing the one set above. The
            // end state is one empty instance.
            this.SharingOptions = new SharingOptionsBrief();
            this.RotationSummary = new List<string>();
        }
    }
}
