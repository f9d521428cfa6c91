namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    using Lannoto.Contracts.Data;
    using Lannoto.Contracts.Data.Hardware;

    /// <summary>
    /// Data contract for one backup location. It carries fields for local, network and WAN location
    /// types side by side, and only the group matching LocationType is expected to be filled.
    /// </summary>
    [DataContract]
    public class BackupLocationBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        /// <summary>
        /// Lower numbers means a higher priority
        /// </summary>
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

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public string LastUsedDeviceId { get; set; }

        /// <summary>
        /// The attribute sits above the summary, so this doc comment does not bind to the property
        /// as XML documentation; the same holds for the other members written in this order.
        /// </summary>
        [DataMember]
        /// <summary>
        /// For LocationType Remote (old style WANLocation)
        /// </summary>
        public HostBrief ConnectedToHost { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Remote (old style WANLocation)
        /// </summary>
        public string UncPath { get; set; }

        [DataMember]
        public string DefaultRepositoryDisplayName { get; set; }

        [DataMember]
        public List<string> DefaultMultipleRepositoryDisplayNames { get; set; }

        /// <summary>
        /// For LocationType Remote (old style WANLocation)
        /// </summary>
        public BackupLocationBrief WanLocationLocalDriveDetails { get; set; }


        /// <summary>
        /// For LocationType Remote (old style WANLocation)
        /// </summary>
        public List<BackupLocationBrief> WanLocationMultipleLocalDriveDetails { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string ServerAddress { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public int ControlPort { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public int DataPort { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public int FileTransferControlPort { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public int FileTransferDataPort { get; set; }

        /// <summary>
        /// The value is a whole percent, for example 80 for 80%.
        /// </summary>
        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// Not exposed yet
        /// In percent
        /// </summary>
        public int SeedingThreshold { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public int ServerType { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string CredentialId { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string Domain { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// This is sent as a plain string member of the contract, so it is only as protected as the
        /// binding in use.
        /// </summary>
        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string Password { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public SharingOptionsBrief SharingOptions { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public bool Connecting { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public bool ConnectionSuccess { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string ConnectionFailedReason { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public bool ValiditySuccess { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string ValidityFailedReason { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public bool FreeSpaceCheckSuccess { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string FreeSpaceCheckFailedReason { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public long TotalSpace { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public long FreeSpace { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public string FreeSpaceLabel { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public long UsedSpace { get; set; }

        /// <summary>
        /// These are int while TotalSpace and FreeSpace are long, so a computed value must fit in
        /// Int32.
        /// </summary>
        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public int ComputedFreeSpace { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public int ComputedUsedSpace { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public bool Assignable { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Network
        /// </summary>
        public bool CanShare { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType Local
        /// </summary>
        public DriveType DriveTypeId { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType WAN
        /// </summary>
        public bool IsRotationDummy { get; set; }

        /// <summary>
        /// Null means primary or secondary has not been decided, as distinct from false.
        /// </summary>
        [DataMember]
        /// <summary>
        /// For LocationType WAN
        /// </summary>
        public bool? IsPrimary { get; set; }

        [DataMember]
        /// <summary>
        /// For LocationType WAN
        /// Holds the rotation labels
        /// </summary>
        public List<string> RotationSummary { get; set; }

        [DataMember]
        public bool IsScanning { get; set; }

        /// <summary>
        /// Nested objects and lists are created here, so the console can read them without null
        /// checks. DataContractSerializer does not run this constructor when it deserializes, so
        /// received instances keep only what was on the wire.
        /// </summary>
        public BackupLocationBrief()
        {
            // Gives an empty host even for types other than Remote, so ConnectedToHost is never
            // null on a locally constructed instance.
            this.ConnectedToHost = new HostBrief();
            this.SharingOptions = new SharingOptionsBrief();
            // A new network location starts out as connecting and not yet successful until a
            // status check reports back.
            this.Connecting = true;
            this.ConnectionSuccess = false;
            this.ValiditySuccess = false;
            this.DefaultMultipleRepositoryDisplayNames = new List<string>();
            // WanLocationLocalDriveDetails and this list carry no DataMember, so they are never
            // serialized and stay local to the process that fills them.
            this.WanLocationMultipleLocalDriveDetails = new List<BackupLocationBrief>();
            this.SharingOptions = new SharingOptionsBrief();
            this.RotationSummary = new List<string>();
        }
    }
}
